using FFXIVClientStructs.FFXIV.Client.Game.UI;

namespace CarbunclePartner.Data;

/// <summary>
/// Wraps the game's PlayerState caught-fish bitfields. This is the same data the in-game
/// Fishing Log reads, so it updates the instant a fish is caught.
/// </summary>
public sealed class CaughtTracker
{
    // PlayerState stores one bit per FishParameter row for caught fish (1516 rows) and a
    // separate 304-bit field for spearfish.
    internal const uint RodBitCount = 1516;
    internal const uint SpearIdOffset = 20_000;
    internal const long SpearBitCount = 304;

    /// <summary>
    /// True when the player has caught this fish. Only fish known to the log (InLog) can
    /// be caught; others always return false.
    /// </summary>
    public unsafe bool IsCaught(CatalogFish fish)
    {
        if (!fish.InLog)
            return false;
        // Null while no character is logged in, in which case every fish reads as uncaught.
        var player = PlayerState.Instance();
        if (player == null)
            return false;

        if (fish.IsSpearfish)
        {
            // Spearfish ids are offset by 20000; e.g. id 20010 is bit 10, and anything outside 0
            // to 303 returns false before reaching PlayerState.
            var index = fish.FishParamId - (long)SpearIdOffset;
            if (index < 0 || index >= SpearBitCount)
                return false;
            return player->IsSpearfishCaught(fish.FishParamId);
        }

        // Rod fish ids index the bitfield directly; ids at or past 1516 would read past it.
        if (fish.FishParamId >= RodBitCount)
            return false;
        return player->IsFishCaught(fish.FishParamId);
    }
}
