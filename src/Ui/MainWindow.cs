/*
 * Draws the plugin's main fish-tracking window with ImGui, redrawn each frame through Draw.
 * DrawFilters edits the plugin Configuration, calling Save after each change. DrawTable then reads
 * the catalog and the caught tracker, filters every fish through Passes and MatchesSearch, and
 * sorts the rows. It draws the summary line, the clipboard and data-update controls, and the
 * GatherBuddyReborn export row from DrawGbrExport. The table follows last. The search text is the
 * only filter held in the window instead of the configuration, so it is lost when the window
 * object is recreated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CarbunclePartner.Data;
using CarbunclePartner.Export;
using Dalamud.Bindings.ImGui;
using Dalamud.Interface.Utility.Raii;
using Dalamud.Interface.Windowing;
using Dalamud.Interface;
using System.Numerics;

namespace CarbunclePartner.Ui;

public sealed class MainWindow : Window, IDisposable
{
    private readonly Plugin plugin;
    /// <summary>
    /// RGBA colours shared by the status cells, the icons and the tags: green for caught or found,
    /// red for missing or absent, gold for big fish.
    /// </summary>
    private static readonly Vector4 CaughtColor = new(0.45f, 0.85f, 0.45f, 1.0f);
    private static readonly Vector4 MissingColor = new(0.95f, 0.50f, 0.45f, 1.0f);
    private static readonly Vector4 BigColor = new(1.0f, 0.82f, 0.40f, 1.0f);

    /// <summary>
    /// Keys are expansion numbers, matched both against fish.Expansion in Passes and against the
    /// whole-number part of each patch in the Patches header.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, string> ShortExpansion = new Dictionary<int, string>
    {
        { 2, "ARR" }, { 3, "HW" }, { 4, "SB" }, { 5, "ShB" }, { 6, "EW" }, { 7, "DT" },
    };

    /// <summary>
    /// Backing buffer for the search box, capped at 64 characters by InputTextWithHint; an empty
    /// string disables text matching entirely.
    /// </summary>
    private string search = string.Empty;

    /// <summary>
    /// The "##main" suffix is an ImGui ID part that is not shown in the title bar. The size applies
    /// only when no saved window size exists. The maximum of float.MaxValue leaves the window
    /// unbounded above the 620x380 minimum.
    /// </summary>
    public MainWindow(Plugin plugin) : base("CarbunclePartner##main")
    {
        this.plugin = plugin;
        this.Size = new Vector2(780, 580);
        this.SizeCondition = ImGuiCond.FirstUseEver;
        this.SizeConstraints = new WindowSizeConstraints
        {
            MinimumSize = new Vector2(620, 380),
            MaximumSize = new Vector2(float.MaxValue, float.MaxValue),
        };
    }

    public void Dispose()
    {
    }

    private Configuration Cfg => plugin.Configuration;

    public override void Draw()
    {
        var catalog = plugin.Catalog;
        // An empty catalog is treated as a load failure, and no filters or table are drawn for it.
        if (catalog.Fishes.Count == 0)
        {
            ImGui.TextColored(MissingColor, "Fish catalog failed to load. See /xllog for details.");
            return;
        }

        this.DrawFilters(catalog);
        ImGui.Separator();
        this.DrawTable(catalog);
    }

    private void DrawFilters(FishCatalog catalog)
    {
        // The radio buttons need an int by reference, so this is a per-frame copy. The persisted
        // value changes only through SetCompletion when a button reports a click.
        var completion = (int)Cfg.Completion;
        if (ImGui.RadioButton("All", ref completion, (int)CompletionFilter.All))
            this.SetCompletion(CompletionFilter.All);
        ImGui.SameLine();
        if (ImGui.RadioButton("Caught", ref completion, (int)CompletionFilter.Caught))
            this.SetCompletion(CompletionFilter.Caught);
        ImGui.SameLine();
        if (ImGui.RadioButton("Uncaught", ref completion, (int)CompletionFilter.Uncaught))
            this.SetCompletion(CompletionFilter.Uncaught);

        ImGui.SameLine();
        ImGui.TextDisabled("|");
        ImGui.SameLine();

        ImGui.SetNextItemWidth(130);
        // The combo label shows the current enum name. The body runs only while the popup is open,
        // and the using block ends the combo in either case.
        using (var combo = ImRaii.Combo("Type", Cfg.TypeFilter.ToString()))
        {
            if (combo)
            {
                foreach (var value in Enum.GetValues<FishTypeFilter>())
                {
                    if (ImGui.Selectable(value.ToString(), Cfg.TypeFilter == value))
                    {
                        Cfg.TypeFilter = value;
                        Cfg.Save();
                    }
                }
            }
        }

        ImGui.SameLine();
        var hideAlways = Cfg.HideAlwaysAvailable;
        if (ImGui.Checkbox("Hide always-available", ref hideAlways))
        {
            Cfg.HideAlwaysAvailable = hideAlways;
            Cfg.Save();
        }

        ImGui.SameLine();
        ImGui.SetNextItemWidth(80);
        // The "##" label keeps the combo unlabelled while giving it an ID distinct from the Type
        // combo.
        using (var combo = ImRaii.Combo("##searchmode", Cfg.SearchBy.ToString()))
        {
            if (combo)
            {
                foreach (var value in Enum.GetValues<SearchMode>())
                {
                    if (ImGui.Selectable(value.ToString(), Cfg.SearchBy == value))
                    {
                        Cfg.SearchBy = value;
                        Cfg.Save();
                    }
                }
            }
        }

        ImGui.SameLine();
        ImGui.SetNextItemWidth(200);
        var hint = Cfg.SearchBy == SearchMode.Bait ? "Search bait..." : "Search name...";
        ImGui.InputTextWithHint("##search", hint, ref search, 64);

        ImGui.TextUnformatted("Expansions:");
        // A checked box means the expansion is not in DisabledExpansions, so the set stores
        // exclusions and a new expansion key is shown by default.
        foreach (var expac in ShortExpansion.Keys)
        {
            ImGui.SameLine();
            var enabled = !Cfg.DisabledExpansions.Contains(expac);
            // The "##exp" suffix plus the key gives each checkbox a unique ID even though the
            // visible labels are short.
            if (ImGui.Checkbox(ShortExpansion[expac] + "##exp" + expac, ref enabled))
            {
                if (enabled) Cfg.DisabledExpansions.Remove(expac);
                else Cfg.DisabledExpansions.Add(expac);
                Cfg.Save();
            }
        }

        ImGui.SameLine();
        var showOcean = Cfg.ShowOceanFish;
        if (ImGui.Checkbox("Ocean##showocean", ref showOcean))
        {
            Cfg.ShowOceanFish = showOcean;
            Cfg.Save();
        }

        ImGui.SameLine();
        var showSpear = Cfg.ShowSpearfish;
        if (ImGui.Checkbox("Spear##showspear", ref showSpear))
        {
            Cfg.ShowSpearfish = showSpear;
            Cfg.Save();
        }

        ImGui.SameLine();
        var showCollect = Cfg.ShowCollectable;
        if (ImGui.Checkbox("Collect##showcollect", ref showCollect))
        {
            Cfg.ShowCollectable = showCollect;
            Cfg.Save();
        }

        if (ImGui.CollapsingHeader("Patches"))
        {
            foreach (var expac in ShortExpansion.Keys)
            {
                ImGui.TextDisabled(ShortExpansion[expac]);
                ImGui.SameLine();
                var first = true;
                // Each patch is listed under the expansion equal to its floor; for example, 6.45
                // floors to 6 and appears under EW. Patches whose floor is not a key in
                // ShortExpansion never get a checkbox.
                foreach (var patch in catalog.Patches)
                {
                    if ((int)Math.Floor(patch) != expac) continue;
                    // The first checkbox of a row stays on the same line as the expansion label,
                    // and each later one is chained after it.
                    if (!first) ImGui.SameLine();
                    first = false;
                    // "0.##" with the invariant culture drops trailing zeros, so 6.0 becomes "6"
                    // and 6.45 stays "6.45". This string is what DisabledPatches stores and what
                    // Passes compares against fish.PatchLabel.
                    var label = patch.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                    var enabled = !Cfg.DisabledPatches.Contains(label);
                    if (ImGui.Checkbox(label + "##patch" + label, ref enabled))
                    {
                        if (enabled) Cfg.DisabledPatches.Remove(label);
                        else Cfg.DisabledPatches.Add(label);
                        Cfg.Save();
                    }
                }
            }
        }
    }

    private void SetCompletion(CompletionFilter value)
    {
        Cfg.Completion = value;
        Cfg.Save();
    }

    private void DrawTable(FishCatalog catalog)
    {
        var tracker = plugin.Tracker;
        // Each row pairs a fish with its caught state, so the tracker is queried once per fish per
        // frame.
        var rows = new List<(CatalogFish Fish, bool Caught)>(catalog.Fishes.Count);
        var caught = 0;
        var inLog = 0;
        foreach (var fish in catalog.Fishes)
        {
            var isCaught = tracker.IsCaught(fish);
            // The caught / in-log tally counts every fish with InLog set, before any filter, so
            // the header total does not change with the filters.
            if (fish.InLog)
            {
                inLog++;
                if (isCaught) caught++;
            }

            if (!this.Passes(fish, isCaught)) continue;
            rows.Add((fish, isCaught));
        }

        // Orders rows by patch, then by ordinal name. Ordinal comparison is case-sensitive by code
        // point, so in the same patch "Bass" sorts before "apple" because 'B' (66) is less than
        // 'a' (97).
        rows.Sort((a, b) =>
        {
            var byPatch = a.Fish.Patch.CompareTo(b.Fish.Patch);
            return byPatch != 0 ? byPatch : string.CompareOrdinal(a.Fish.Name, b.Fish.Name);
        });

        ImGui.Text($"{caught} / {inLog} caught");
        ImGui.SameLine();
        ImGui.TextDisabled($"({rows.Count} shown)");
        ImGui.SameLine();
        if (ImGui.Button("Copy JSON to clipboard"))
        {
            ImGui.SetClipboardText(CarbyExporter.BuildCaughtArray(catalog, tracker));
            // The count in this message is the in-log caught tally from above, not a count taken
            // from the exported text.
            Service.ChatGui.Print($"[CarbunclePartner] Copied {caught} caught fish to the clipboard.");
        }

        if (ImGui.IsItemHovered())
        {
            ImGui.SetTooltip("Copies your caught fish to the clipboard.\nPaste it into the Carbuncle Plushy fish tracker website\n(Import Settings) to sync your caught list there.");
        }

        ImGui.SameLine();
        // While an update is running the button is replaced by a notice, so a second run cannot be
        // started from here.
        if (plugin.Updater.Running)
        {
            ImGui.TextDisabled("Updating data...");
        }
        else
        {
            if (ImGui.Button("Update data"))
                plugin.Updater.Run(plugin);
            if (ImGui.IsItemHovered())
                ImGui.SetTooltip("Downloads the latest fish data and reloads the catalog.\nExisting data is kept if the download fails.");

            ImGui.SameLine();
            // A non-empty updater status takes precedence. Otherwise the label shows the date of
            // the last update, or "bundled data" if no update date was ever stored.
            var dataInfo = plugin.Updater.Status.Length > 0
                ? plugin.Updater.Status
                : plugin.Configuration.LastDataUpdate.HasValue
                    ? $"data from {plugin.Configuration.LastDataUpdate.Value:yyyy-MM-dd}"
                    : "bundled data";
            ImGui.TextDisabled(dataInfo);
        }

        // Receives the already filtered rows, so the export only covers fish currently shown. It
        // starts with SameLine and continues the same control row.
        this.DrawGbrExport(rows);

        using var table = ImRaii.Table("fishtable", 5,
            ImGuiTableFlags.RowBg | ImGuiTableFlags.Resizable | ImGuiTableFlags.BordersInnerV |
            ImGuiTableFlags.SizingStretchProp | ImGuiTableFlags.ScrollY);
        // When the table is clipped or not begun, the using disposal still ends it correctly, so
        // returning early is enough.
        if (!table)
            return;

        // Freezes no columns and one row, keeping the header visible while the body scrolls.
        ImGui.TableSetupScrollFreeze(0, 1);
        ImGui.TableSetupColumn("Fish", ImGuiTableColumnFlags.DefaultSort, 0.5f);
        ImGui.TableSetupColumn("Patch", ImGuiTableColumnFlags.WidthFixed, 50);
        ImGui.TableSetupColumn("Type", ImGuiTableColumnFlags.DefaultSort, 0.3f);
        ImGui.TableSetupColumn("Caught", ImGuiTableColumnFlags.WidthFixed, 70);
        ImGui.TableSetupColumn("AH Preset", ImGuiTableColumnFlags.WidthFixed, 90);
        ImGui.TableHeadersRow();

        foreach (var (fish, isCaught) in rows)
        {
            // Each TableNextColumn advances one cell. After the fifth cell it wraps to a new row,
            // so the five calls per fish must stay in step with the five columns set up above.
            ImGui.TableNextColumn();
            ImGui.TextUnformatted(fish.Name);

            ImGui.TableNextColumn();
            ImGui.TextUnformatted(fish.PatchLabel);

            ImGui.TableNextColumn();
            if (fish.BigFish)
                ImGui.TextColored(BigColor, "Big");
            else
                ImGui.TextDisabled("Common");

            var tags = BuildTags(fish);
            if (tags.Length > 0)
            {
                ImGui.SameLine();
                ImGui.TextDisabled(tags);
            }

            ImGui.TableNextColumn();
            ImGui.TextColored(isCaught ? CaughtColor : MissingColor, isCaught ? "Caught" : "Missing");

            ImGui.TableNextColumn();
            // With no AutoHook configuration present, a dash replaces the per-fish preset lookup.
            // The lookup also receives whether the fish has any predators.
            if (!Integration.AutoHookPresets.ConfigPresent())
            {
                ImGui.TextDisabled("-");
            }
            else if (Integration.AutoHookPresets.HasPresetFor(fish.ItemId, fish.Predators.Count > 0))
            {
                ImGui.TextColored(CaughtColor, "Preset Found");
            }
            else
            {
                ImGui.TextDisabled("No Preset");
            }
        }
    }

    private void DrawGbrExport(List<(CatalogFish Fish, bool Caught)> rows)
    {
        var gbrAvailable = Integration.GbrExport.IsAvailable();
        // Collects only uncaught fish among the shown rows, as (item id, name) pairs handed to the
        // export.
        var uncaught = rows
            .Where(r => !r.Caught)
            .Select(r => (r.Fish.ItemId, r.Fish.Name))
            .ToList();

        ImGui.SameLine();
        // The button is greyed out when GatherBuddyReborn is unavailable or there is nothing
        // uncaught to export.
        using (ImRaii.Disabled(!gbrAvailable || uncaught.Count == 0))
        {
            if (ImGui.Button("Export to GBR"))
            {
                var result = Integration.GbrExport.Export(uncaught, "CarbunclePartner Export");
                // A null result is reported as a failure. Otherwise the added count is shown, and
                // a skipped count with a pointer to the log is added only when it is above zero.
                if (result is { } info)
                {
                    Service.ChatGui.Print(
                        $"[CarbunclePartner] Added {info.Added} fish to GBR auto-gather list " +
                        "\"CarbunclePartner Export\"" +
                        $"{(info.Skipped > 0 ? $" ({info.Skipped} skipped, see gbr-export.log)." : ".")}");
                }
                else
                    Service.ChatGui.PrintError("[CarbunclePartner] GBR export failed, see gbr-export.log.");
            }
        }

        // AllowWhenDisabled is needed so the tooltip still appears over the disabled button, which
        // is the case where explaining the missing integration matters.
        if (ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled))
        {
            ImGui.SetTooltip(gbrAvailable
                ? $"Adds the {uncaught.Count} uncaught fish currently shown to a new\nGatherBuddyReborn auto-gather list, 1 of each."
                : "GatherBuddyReborn is not installed or not enabled.");
        }

        ImGui.SameLine();
        ImGui.TextDisabled("GBR");
        ImGui.SameLine();

        // The icon font is pushed only for the glyph and popped by the using, so the following
        // text returns to the normal font.
        using (ImRaii.PushFont(UiBuilder.IconFont))
        { ImGui.TextColored(gbrAvailable ? CaughtColor : MissingColor, gbrAvailable ? FontAwesomeIcon.Check.ToIconString() : FontAwesomeIcon.Times.ToIconString()); }

        if (ImGui.IsItemHovered())
        {
            ImGui.SetTooltip(gbrAvailable
                ? "GatherBuddyReborn detected."
                : "GatherBuddyReborn not detected.");
        }

        var ahAvailable = Integration.AutoHookPresets.IsAvailable();
        ImGui.SameLine();
        ImGui.TextDisabled("AH");
        ImGui.SameLine();

        using (ImRaii.PushFont(UiBuilder.IconFont))
        { ImGui.TextColored(ahAvailable ? CaughtColor : MissingColor, ahAvailable ? FontAwesomeIcon.Check.ToIconString() : FontAwesomeIcon.Times.ToIconString()); }

        if (ImGui.IsItemHovered())
        {
            ImGui.SetTooltip(ahAvailable
                ? "AutoHook detected."
                : "AutoHook not detected. GBR needs it to fish with your presets.");
        }
    }

    /// <summary>
    /// Builds a parenthesised, comma-joined suffix from up to three flags, for example "(Spear,
    /// Collectable)" for a collectable spearfish, or an empty string when no flag is set.
    /// </summary>
    private static string BuildTags(CatalogFish fish)
    {
        var tags = new List<string>(3);
        if (fish.IsSpearfish) tags.Add("Spear");
        if (fish.Collectable) tags.Add("Collectable");
        if (fish.Aquarium) tags.Add("Aquarium");
        return tags.Count > 0 ? $"({string.Join(", ", tags)})" : string.Empty;
    }

    private bool Passes(CatalogFish fish, bool caught)
    {
        // Case labels with when guards reject a fish only when it conflicts with the chosen
        // filter. All, and any non-conflicting case, fall past the switch.
        switch (Cfg.Completion)
        {
            case CompletionFilter.Caught when !caught:
            case CompletionFilter.Uncaught when caught:
                return false;
        }

        switch (Cfg.TypeFilter)
        {
            case FishTypeFilter.Big when !fish.BigFish:
            case FishTypeFilter.Common when fish.BigFish:
            case FishTypeFilter.Collectable when !fish.Collectable:
            case FishTypeFilter.Aquarium when !fish.Aquarium:
                return false;
        }

        // Each visibility toggle and exclusion set can reject the fish independently. The first
        // one that applies ends the check.
        if (Cfg.HideAlwaysAvailable && fish.AlwaysAvailable) return false;
        if (!Cfg.ShowOceanFish && fish.Ocean) return false;
        if (!Cfg.ShowSpearfish && fish.IsSpearfish) return false;
        if (!Cfg.ShowCollectable && fish.Collectable) return false;
        if (Cfg.DisabledExpansions.Contains(fish.Expansion)) return false;
        if (Cfg.DisabledPatches.Contains(fish.PatchLabel)) return false;

        // Search runs last and is skipped for an empty query, so every fish that passes the other
        // filters is shown.
        if (search.Length > 0 && !this.MatchesSearch(fish)) return false;
        return true;
    }

    private bool MatchesSearch(CatalogFish fish)
    {
        // In bait mode only the fish's primary bait ids are checked. Ids missing from BaitNames
        // are skipped, and any one bait name containing the query, ignoring case, is enough to
        // match.
        if (Cfg.SearchBy == SearchMode.Bait)
        {
            foreach (var bait in fish.PrimaryBaits)
            {
                if (plugin.Catalog.BaitNames.TryGetValue(bait, out var name) &&
                    name.Contains(search, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        // Name mode is a case-insensitive substring test, so "bass" matches "Largemouth Bass".
        return fish.Name.Contains(search, StringComparison.OrdinalIgnoreCase);
    }
}
