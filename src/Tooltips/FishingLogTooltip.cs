/*
 * Hooks the game's fishing log addon before each requested update and, while the feature is
 * enabled, calls Apply to refresh its fish tooltips. BuildTooltip composes each tooltip as an
 * SeString: a coloured fish name, weather, time and special-condition lines, a bait line from
 * BaitText, and the game's own "Required Knowledge" line carried over. BuildZoneIndex fills two
 * lookups from the excel sheets: territories by place name, and the in-log fishing spots of each
 * territory. DebugApply runs the same refresh in verbose mode, gathering lines into debugLines and
 * writing them to a file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CarbunclePartner.Data;
using Dalamud.Game.Addon.Lifecycle;
using Dalamud.Game.Addon.Lifecycle.AddonArgTypes;
using Dalamud.Game.Text.SeStringHandling;
using Dalamud.Game.Text.SeStringHandling.Payloads;
using Lumina.Excel;
using Lumina.Excel.Sheets;
using FFXCS = FFXIVClientStructs.FFXIV.Component.GUI;

namespace CarbunclePartner.Tooltips;

/// <summary>
/// Injects catch conditions and a bait line into the fishing log's fish tooltips.
/// </summary>
public sealed partial class FishingLogTooltip : IDisposable
{
    private const int NumberArrayIndex = 66;
    private const int StringArrayIndex = 61;

    private const int HeaderSpotIndex = 795;
    private const int HeaderCountIndex = 797;
    private const int SlotBlockStart = 799;
    private const int SlotStride = 3;

    private const int MaxSlots = 10;
    private const int TooltipStringBase = 300;

    private readonly Plugin plugin;
    /// <summary>
    /// Counted before the try and before the enabled check, so it also includes updates where the
    /// feature is off or Apply throws.
    /// </summary>
    private int hookFires;

    // PlaceName -> territories, built from excel.
    private Dictionary<uint, List<uint>>? territoriesByZonePlace;

    // territory -> the log spots in it: (spot row, header place name, in-log fish ids).
    private Dictionary<uint, List<(uint Spot, string Place, uint[] Fish)>>? spotsByTerritory;

    // Collects debug lines during DebugApply; null otherwise so the steady-state path allocates nothing.
    private List<string>? debugLines;

    public FishingLogTooltip(Plugin plugin)
    {
        this.plugin = plugin;

        // The handler is registered for the "FishingNote" addon only; Dispose must remove the same
        // delegate.
        Service.AddonLifecycle.RegisterListener(AddonEvent.PreRequestedUpdate, "FishingNote", OnUpdate);
    }

    public void Dispose()
    {
        // Without this the listener would keep firing into a disposed instance after unload.
        Service.AddonLifecycle.UnregisterListener(OnUpdate);
    }

    /// <summary>Runs a verbose refresh and writes its debug lines to debug.txt in the plugin config directory.</summary>
    public void DebugApply()
    {
        // Must be assigned before Apply runs so that verbose output has a list to land in.
        debugLines = [];
        Service.ChatGui.Print($"[CarbunclePartner] debug: hook fired {hookFires}x since load");
        debugLines.Add($"hook fired {hookFires}x since load");

        Apply(verbose: true);

        try
        {
            var path = System.IO.Path.Combine(Service.PluginInterface.GetPluginConfigDirectory(), "debug.txt");
            // WriteAllLines replaces any earlier debug.txt rather than appending to it.
            System.IO.File.WriteAllLines(path, debugLines);
            Service.ChatGui.Print($"[CarbunclePartner] Wrote {path}");
        }
        catch (Exception e)
        {
            Service.ChatGui.PrintError($"[CarbunclePartner] debug write failed: {e.Message}");
        }

        // Also reached when the write fails, because the catch only reports the error.
        debugLines = null;
    }

    private void OnUpdate(AddonEvent type, AddonArgs args)
    {
        hookFires++;

        try
        {
            // The setting is read on every update, so toggling it takes effect without
            // re-registering the listener.
            if (!plugin.Configuration.FishingLogTooltipEnabled) return;

            Apply(verbose: false);
        }
        catch (Exception e)
        {
            // Errors are logged and swallowed so that a bad tooltip never escapes into the addon
            // lifecycle callback.
            Service.Log.Error(e, "FishingLogTooltip update failed");
        }
    }

    /// <summary>
    /// Returns null when no name can be found or when the game text already carries the name. The
    /// marker output is the header text. The replacement output is true for catalog fish and
    /// guide-flag tooltips, and false when the result wraps the game's existing text.
    /// </summary>
    private SeString? BuildTooltip(CatalogFish? fish, uint itemId,
        ExcelSheet<Item> itemSheet, SeString? current, bool isCaught,
        out string marker, out bool replacement)
    {
        var header = fish?.Name;
        if (header is null)
        {
            // An unknown item id leaves the header empty, so the check two lines below returns
            // null.
            if (!itemSheet.TryGetRow(itemId, out var itemRow)) header = string.Empty;
            else header = itemRow.Name.ExtractText();
        }

        marker = header;
        replacement = true;
        if (header.Length == 0) return null;

        // No catalog entry: guide flags while uncaught, otherwise the name in front of the game's own text.
        if (fish == null)
        {
            var caption = new SeString(
                new UIForegroundPayload(506),
                new TextPayload(header),
                new UIForegroundPayload(0));

            // The guide flags only say whether a restriction exists: any nonzero flag prints
            // "???", and zero prints "None".
            if(!isCaught && plugin.Catalog.GuideInfo.TryGetValue(itemId, out var flags)) {
                caption.Payloads.Add(new TextPayload(
                    $"\nWeather Restrictions: {(flags.Weather == 0 ? "None" : "???")}" +
                    $"\nTime Restrictions: {(flags.Time == 0 ? "None" : "???")}" +
                    $"\nSpecial Conditions: {(flags.Special == 0 ? "None" : "???")}"));
                
                AppendBaitLine(caption, BaitText(null, itemId, itemSheet));
                
                var requiredKnowledgeLine = current?.TextValue.Split('\n')
                    .FirstOrDefault(l => l.StartsWith("Required Knowledge", StringComparison.Ordinal));
                if (requiredKnowledgeLine != null)
                    caption.Payloads.Add(new TextPayload($"\n{requiredKnowledgeLine}"));
                
                return caption;
            }
            replacement = false;
            // If the game text already contains the name, it was prefixed on an earlier pass, so
            // returning null avoids stacking the name twice.
            if (current != null && current.TextValue.Contains(header)) return null;
            
            var combined = new SeString();
            combined.Payloads.AddRange(caption.Payloads);
            // An empty game text gets no separator, leaving just the caption followed by the bait
            // line.
            if (current != null && current.TextValue.Length > 0)
            {
                combined.Payloads.Add(new TextPayload("\n"));
                combined.Payloads.AddRange(current.Payloads);
            }
            
            AppendBaitLine(combined, BaitText(null, itemId, itemSheet));
            
            return combined;
        }

        var extras = new List<string>();
        if (fish.FishEyes) extras.Add("Fish Eyes");
        if (fish.Snagging) extras.Add("Snagging");
        // Each predator prints as count and name; a predator with Count 3 whose row is missing
        // from the item sheet prints "3x #42" style text using its id.
        if (fish.Predators.Count > 0)
            extras.Add("Intuition: " + string.Join(", ", fish.Predators.Select(p =>
                $"{p.Count}x {(itemSheet.TryGetRow(p.ItemId, out var pr) ? pr.Name.ExtractText() : $"#{p.ItemId}")}")));

        var conditions =
            $"\nWeather Restrictions: {DescribeWeather(fish)}" +
            $"\nTime Restrictions: {DescribeTime(fish)}" +
            $"\nSpecial Conditions: {(extras.Count > 0 ? string.Join("; ", extras) : "None")}";

        var target = new SeString(
            new UIForegroundPayload(506),
            new TextPayload(fish.BigFish ? $"{header} (big fish)" : header),
            new UIForegroundPayload(0),
            new TextPayload(conditions));

        AppendBaitLine(target, BaitText(fish, itemId, itemSheet));
        
        // The game's Required Knowledge line is copied to the very end, after the bait line.
        var requiredKnowledgeLine2 = current?.TextValue.Split('\n')
            .FirstOrDefault(l => l.StartsWith("Required Knowledge", StringComparison.Ordinal));
        if (requiredKnowledgeLine2 != null)
            target.Payloads.Add(new TextPayload($"\n{requiredKnowledgeLine2}"));
        
        return target;
    }

    private static void AppendBaitLine(SeString target, string? baitText)
    {
        // The bait line is wrapped in the same foreground pair as the header; the trailing 0
        // resets the colour so later text is unaffected.
        target.Payloads.Add(new UIForegroundPayload(506));
        target.Payloads.Add(new TextPayload("\nBait: " + (baitText ?? "not recorded")));
        target.Payloads.Add(new UIForegroundPayload(0));
    }

    /// <summary>The bait line: a recorded chain if there is one, else the primary baits followed by the mooch path.</summary>
    private string? BaitText(CatalogFish? fish, uint itemId, ExcelSheet<Item> itemSheet)
    {
        // Names are looked up in order: catalog bait names first, then the item sheet, and finally
        // "#" plus the id.
        string name(uint id) => plugin.Catalog.BaitNames.TryGetValue(id, out var n)
            ? n
            : itemSheet.TryGetRow(id, out var row)
                ? row.Name.ExtractText()
                : $"#{id}";

        // A recorded chain takes precedence; the chain [A, B, C] renders as "A then mooch B > C",
        // and a one-element chain renders as just its name.
        if (plugin.Catalog.GbrChains.TryGetValue(itemId, out var chain) && chain.Length > 0)
        {
            if (chain.Length == 1) return name(chain[0]);
            return name(chain[0]) + " then mooch " + string.Join(" > ", chain[1..].Select(name));
        }

        // Without a catalog fish passed in, the catalog is searched linearly by item id.
        var f = fish ?? plugin.Catalog.Fishes.FirstOrDefault(x => x.ItemId == itemId);

        if (f?.PrimaryBaits is { Count: > 0 })
        {
            var baits = string.Join(" or ", f.PrimaryBaits.Select(name));

            // As many leading entries of BestCatchPath as there are primary baits are dropped.
            // With 2 primary baits and a 4-entry path, the last 2 entries become the mooch list.
            var moochPath = f.BestCatchPath.Skip(f.PrimaryBaits.Count).ToList();
            if (moochPath.Count <= 0) return baits;

            return baits + " then mooch " + string.Join(" > ", moochPath.Select(name));
        }

        return null;
    }

    private string DescribeWeather(CatalogFish fish)
    {
        // Previous weather {X} with current {Y, Z} renders as "X then Y/Z"; with no previous
        // weather, only "Y/Z" is shown.
        if (fish.WeatherSet.Count == 0 && fish.PreviousWeatherSet.Count == 0) return "None";
        var now = string.Join("/", fish.WeatherSet.Select(WeatherName));
        return fish.PreviousWeatherSet.Count == 0
            ? now
            : string.Join("/", fish.PreviousWeatherSet.Select(WeatherName)) + " then " + now;
    }

    private static string DescribeTime(CatalogFish fish)
    {
        // A 0 to 24 window covers the whole Eorzean day, so it is reported as no restriction.
        if (fish.StartHour == 0 && fish.EndHour == 24) return "None";
        return $"{FormatHour(fish.StartHour)} - {FormatHour(fish.EndHour)} ET";
    }

    private static string FormatHour(double h)
    {
        // The fractional hour becomes minutes: 17.5 gives "17:30" and 8.25 gives "8:15".
        var hours = (int)h;
        var minutes = (int)Math.Round((h - hours) * 60);
        return $"{hours}:{minutes:00}";
    }

    private static string WeatherName(int weatherId)
    {
        // The Weather sheet is fetched on each call; ids missing from it print as "#" plus the id.
        return Service.DataManager.GetExcelSheet<Weather>().TryGetRow((uint)weatherId, out var row)
            ? row.Name.ExtractText()
            : $"#{weatherId}";
    }

    private void BuildZoneIndex()
    {
        // The fish that appear in the log, from FishParameter.
        var inLog = new HashSet<uint>();
        foreach (var fp in Service.DataManager.GetExcelSheet<FishParameter>())
        {
            if (!fp.IsInLog) continue;
            var fid = fp.Item.RowId;
            if (fid != 0 && fid < 1000000) inLog.Add(fid);
        }

        // Territories keyed by their PlaceName.
        territoriesByZonePlace = new Dictionary<uint, List<uint>>();
        foreach (var tt in Service.DataManager.GetExcelSheet<TerritoryType>())
        {
            if (tt.PlaceName.RowId == 0) continue;
            if (!territoriesByZonePlace.TryGetValue(tt.PlaceName.RowId, out var list))
                territoriesByZonePlace[tt.PlaceName.RowId] = list = [];
            list.Add(tt.RowId);
        }

        // Fishing spots that hold in-log fish, grouped by their territory.
        var byTerritory = new Dictionary<uint, List<(ushort Order, uint Spot, string Place, uint[] Fish)>>();
        foreach (var spot in Service.DataManager.GetExcelSheet<FishingSpot>())
        {
            if (spot.TerritoryType.RowId == 0) continue;

            // A spot keeps only its in-log fish, and a spot left with none is skipped entirely.
            var spotFish = spot.Item.Select(i => i.RowId).Where(id => id != 0 && inLog.Contains(id)).ToArray();
            if (spotFish.Length == 0) continue;

            if (!byTerritory.TryGetValue(spot.TerritoryType.RowId, out var list))
                byTerritory[spot.TerritoryType.RowId] = list = [];

            // A spot without a place name gets "?" as its header text.
            list.Add((spot.Order, spot.RowId, spot.PlaceName.RowId == 0 ? "?" : spot.PlaceName.Value.Name.ExtractText(),
                spotFish));
        }

        // Spots within each territory are ordered by their Order column, with the spot row id
        // breaking ties. The Order field is then dropped from the stored tuples.
        spotsByTerritory = byTerritory.ToDictionary(
            kv => kv.Key,
            kv => kv.Value.OrderBy(x => x.Order).ThenBy(x => x.Spot)
                .Select(x => (x.Spot, x.Place, x.Fish)).ToList());

        Service.Log.Information($"Fishing log zone index: {spotsByTerritory.Count} territories, " +
                                 $"{spotsByTerritory.Values.Sum(v => v.Count)} log spots, {inLog.Count} in-log fish.");
    }

    /// <summary>
    /// A null string gives "(null)"; a string longer than 40 characters is cut to 40 characters and
    /// followed by "...".
    /// </summary>
    private static string Truncate(string? s) => s == null ? "(null)" : s.Length > 40 ? s[..40] + "..." : s;

    private static unsafe SeString? ReadString(FFXCS.StringArrayData* str, int index)
    {
        // A null slot in the string array yields null, and so does any failure while reading the
        // string.
        var ptr = (byte*)str->StringArray[index];
        if (ptr == null) return null;
        try
        {
            return Dalamud.Memory.MemoryHelper.ReadSeStringNullTerminated((nint)ptr);
        }
        catch
        {
            return null;
        }
    }
}
