using System;
using System.Linq;
using Lumina.Excel.Sheets;
using FFXCS = FFXIVClientStructs.FFXIV.Component.GUI;

namespace CarbunclePartner.Tooltips;

public sealed partial class FishingLogTooltip
{
    /// <summary>
    /// Rewrites the tooltip strings of the open log spot's fish slots with their catch conditions and bait.
    /// </summary>
    private unsafe void Apply(bool verbose)
    {
        void Debug(string line)
        {
            if (verbose) debugLines?.Add(line);
        }

        if (territoriesByZonePlace == null || spotsByTerritory == null)
            BuildZoneIndex();

        var stage = FFXCS.AtkStage.Instance();
        var numberArrays = stage == null ? null : stage->GetNumberArrayData();
        var stringArrays = stage == null ? null : stage->GetStringArrayData();
        var numbers = numberArrays == null ? null : numberArrays[NumberArrayIndex];
        var strings = stringArrays == null ? null : stringArrays[StringArrayIndex];
        if (numbers == null || strings == null)
        {
            Debug("fishing log arrays not found");
            return;
        }

        // The header holds the zone's PlaceName and the open spot's position among that zone's log spots.
        var zone = (uint)numbers->IntArray[HeaderSpotIndex];
        var spotIndex = numbers->IntArray[HeaderSpotIndex + 1];
        var count = Math.Min(numbers->IntArray[HeaderCountIndex], MaxSlots);
        var spots = territoriesByZonePlace!.TryGetValue(zone, out var territories)
            ? territories.SelectMany(t => spotsByTerritory!.TryGetValue(t, out var s) ? s : []).ToList()
            : [];
        Debug($"zone={zone} spot={spotIndex} of {spots.Count} slots={count}");
        if (spotIndex < 0 || spotIndex >= spots.Count)
            return;
        var spot = spots[spotIndex];
        Debug($"spot {spot.Spot} \"{spot.Place}\": {spot.Fish.Length} in-log fish");

        var itemSheet = Service.DataManager.GetExcelSheet<Item>();
        for (var i = 0; i < count && i < spot.Fish.Length; i++)
        {
            var itemId = spot.Fish[i];
            var caught = numbers->IntArray[SlotBlockStart + i * SlotStride] != 0;
            var current = ReadString(strings, TooltipStringBase + i);
            // Guide-only entries carry no conditions of their own, so they take BuildTooltip's guide path.
            var fish = plugin.Catalog.Fishes.FirstOrDefault(f => f.ItemId == itemId && !f.GuideOnly);
            var tooltip = BuildTooltip(fish, itemId, itemSheet, current, caught, out var marker, out var replacement);

            // A tooltip that already begins with the marker was written on an earlier refresh.
            var keep = tooltip == null || (current != null && current.TextValue.StartsWith(marker, StringComparison.Ordinal));
            Debug($"slot {i}: item {itemId} caught={caught} {(keep ? "kept" : replacement ? "replaced" : "prepended")}: "
                  + Truncate((keep ? current : tooltip)?.TextValue.Replace('\n', ' ')));
            if (!keep)
                strings->SetValue(TooltipStringBase + i, tooltip!.Encode(), false, true, false);
        }
    }
}
