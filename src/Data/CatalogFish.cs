using System.Collections.Generic;

namespace CarbunclePartner.Data;

/// <summary>
/// One fish of the catalog: game identity, patch, and scheduling/bait data
/// (start/end time, weather, baits, predators).
/// </summary>
public sealed class CatalogFish
{
    public required uint ItemId { get; init; }

    /// <summary>FishParameter row id (rod fish) or SpearfishingItem row id (spearfish).</summary>
    public required uint FishParamId { get; init; }

    public required bool IsSpearfish { get; init; }
    public required bool InLog { get; init; }
    public required string Name { get; init; }
    public required uint IconId { get; init; }

    /// <summary>Patch version as X.Y (4.1, 4.3, ...).</summary>
    public required double Patch { get; init; }

    /// <summary>
    /// Flags used to classify and filter fish.
    /// </summary>
    public required bool BigFish { get; init; }

    public required bool Collectable { get; init; }

    public required bool Aquarium { get; init; }

    /// <summary>No weather/time restrictions.</summary>
    public required bool AlwaysAvailable { get; init; }

    /// <summary>Bait item ids.</summary>
    public required IReadOnlyList<uint> PrimaryBaits { get; init; }

    /// <summary>BestCatchPath — the bait chain.</summary>
    public required IReadOnlyList<uint> BestCatchPath { get; init; }

    /// <summary>
    /// Hour window of availability for the fish.
    /// </summary>
    public required double StartHour { get; init; }
    public required double EndHour { get; init; }
    /// <summary>
    /// WeatherSet and PreviousWeatherSet are lists of weather ids.
    /// </summary>
    public required IReadOnlyList<int> WeatherSet { get; init; }
    public required IReadOnlyList<int> PreviousWeatherSet { get; init; }
    /// <summary>
    /// Each predator is an item id and the count that must be caught first.
    /// </summary>
    public required IReadOnlyList<(uint ItemId, int Count)> Predators { get; init; }

    public required bool Snagging { get; init; }
    public required bool FishEyes { get; init; }

    /// <summary>Ocean Fishing catch.</summary>
    public bool Ocean { get; init; }

    /// <summary>Known only from the guide (fishInfo.json), so its conditions and baits are not recorded here.</summary>
    public bool GuideOnly { get; init; }

    /// <summary>First digit of the patch (4.3 → 4, 6.55 → 6).</summary>
    public int Expansion => (int)System.Math.Floor(Patch);

    /// <summary>Patch without a trailing ".0" (4 → "4", 4.15 → "4.15", 6.0 → "6").</summary>
    public string PatchLabel => Patch.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
}
