/*
 * Maps hovered Fishing Log slots to fish for debugging. While the probe is active, each tooltip
 * update checks where the mouse sits over the visible FishingNote addon. The slot index found by
 * hit-testing is combined with the hole name to pick an item from that hole's FishingSpot rows,
 * and the plugin's catalog and tracker then describe that item. Each line goes to chat and is kept
 * in memory until Stop writes the lines to fishingnote-events.txt. Toggle must run first, because
 * it stores the plugin used to reach the catalog and tracker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using CarbunclePartner.Data;
using Dalamud.Bindings.ImGui;
using Dalamud.Game.Addon.Lifecycle;
using Dalamud.Game.Addon.Lifecycle.AddonArgTypes;
using FFXIVClientStructs.FFXIV.Component.GUI;
using Lumina.Excel.Sheets;

namespace CarbunclePartner.Diagnostics;

/// <summary>
/// Fishing Log probe: hover a slot in the Fishing Log and record which fish it is.
///
/// On each "Tooltip" lifecycle event the hovered slot is found by node hit-testing
/// (mouse position vs GetScreenX/Y + size). The hole name is read from the addon and
/// matched against Lumina's FishingSpot sheet, which gives the slot→itemid mapping
/// directly. The lines are printed to chat and written to fishingnote-events.txt.
/// </summary>
public static class FishingLogProbe
{
    /// <summary>
    /// Slot nodes are ids 27 to 36 inclusive, so slots are numbered 0 to 9. Each hit box is widened
    /// by HitMargin pixels on every side.
    /// </summary>
    const uint FirstSlotNodeId = 27;
    const uint LastSlotNodeId = 36;
    const uint HoleNameNodeId = 23;
    const float HitMargin = 6;

    /// <summary>
    /// This state is shared by Toggle, Stop and OnTooltip. The plugin field is set on activation
    /// and is not cleared by Stop.
    /// </summary>
    static bool active;
    static Plugin? plugin;
    static readonly List<string> log = new();

    /// <summary>
    /// Flips the probe. When it is on, this stops it and reports the line count. When it is off,
    /// this resets the log and the hole cache, subscribes to Tooltip post-update events and marks
    /// the probe active.
    /// </summary>
    public static void Toggle(Plugin owner)
    {
        if (active)
        {
            Stop();
            Service.ChatGui.Print($"[CarbunclePartner] Probe OFF. {log.Count} lines written to fishingnote-events.txt");
            return;
        }
        plugin = owner;
        log.Clear();
        cachedHole = string.Empty;
        Service.AddonLifecycle.RegisterListener(AddonEvent.PostRequestedUpdate, "Tooltip", OnTooltip);
        active = true;
        Service.ChatGui.Print("[CarbunclePartner] Probe ON. Hover each fish sprite; compare the chat line against the sprite. /carpart probe to stop.");
    }

    /// <summary>
    /// Does nothing unless the probe is active. The listener is unregistered before the file is
    /// written, and a file error is swallowed.
    /// </summary>
    public static void Stop()
    {
        if (!active)
            return;
        Service.AddonLifecycle.UnregisterListener(OnTooltip);
        active = false;
        try
        {
            var path = Path.Combine(Service.PluginInterface.GetPluginConfigDirectory(), "fishingnote-events.txt");
            File.WriteAllText(path, string.Join(Environment.NewLine, log));
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>
    /// Returns early while the Fishing Log is closed or hidden, or when the mouse is over none of
    /// the slot nodes.
    /// </summary>
    static unsafe void OnTooltip(AddonEvent type, AddonArgs args)
    {
        var fishing = (AtkUnitBase*)Service.GameGui.GetAddonByName("FishingNote").Address;
        if (fishing == null || !fishing->IsVisible)
            return;

        var slot = DetectSlot(fishing, ImGui.GetMousePos());
        if (slot < 0)
            return;

        var line = Resolve(ReadHoleName(fishing), slot);
        Service.ChatGui.Print("[CarbunclePartner] " + line);
        // A line is stored only when it differs from the previous one, so repeated updates over
        // the same slot add one entry. Chat still receives every line.
        if (log.Count == 0 || log[^1] != line)
            log.Add(line);
    }

    /// <summary>
    /// Returns the first visible slot node whose widened, scaled box contains the mouse, as an
    /// offset from node 27, or -1 if none does. For example, a node at (100,200) sized 40x40 at
    /// scale 1 spans x from 94 up to 146 exclusive, so a mouse at x 144 hits it. Where margins make
    /// neighbouring boxes overlap, the lower node id wins.
    /// </summary>
    static unsafe int DetectSlot(AtkUnitBase* fishing, Vector2 m)
    {
        for (uint id = FirstSlotNodeId; id <= LastSlotNodeId; id++)
        {
            var node = fishing->GetNodeById(id);
            if (node == null || !node->IsVisible())
                continue;
            var x = node->ScreenX - HitMargin;
            var y = node->ScreenY - HitMargin;
            var w = node->Width * node->GetScaleX() + HitMargin * 2;
            var h = node->Height * node->GetScaleY() + HitMargin * 2;
            if (m.X >= x && m.X < x + w && m.Y >= y && m.Y < y + h)
                return (int)id - (int)FirstSlotNodeId;
        }
        return -1;
    }

    /// <summary>
    /// Reads the hole name from text node 23. It returns empty when the node is missing or its text
    /// cannot be read, and Resolve reports an empty name as unreadable.
    /// </summary>
    static unsafe string ReadHoleName(AtkUnitBase* fishing)
    {
        var node = fishing->GetTextNodeById(HoleNameNodeId);
        if (node == null)
            return string.Empty;
        try
        {
            return node->NodeText.ToString();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Holds the item list of the last resolved hole, so the FishingSpot sheet is scanned again
    /// only when the hovered hole name changes.
    /// </summary>
    static string cachedHole = string.Empty;
    static List<uint> cachedItems = new();

    static string Resolve(string hole, int slot)
    {
        if (hole.Length == 0)
            return $"slot={slot}: hole name not readable";

        if (hole != cachedHole)
        {
            cachedHole = hole;
            // Collects, in sheet order, the non-zero item ids of every FishingSpot whose place
            // name matches the hole case-insensitively. The slot index is used directly as a
            // position in this list, so the items of several matching spots are concatenated.
            cachedItems = Service.DataManager.GetExcelSheet<FishingSpot>()
                .Where(s => s.PlaceName.RowId != 0 && string.Equals(s.PlaceName.Value.Name.ExtractText(), hole, StringComparison.OrdinalIgnoreCase))
                .SelectMany(s => s.Item)
                .Select(i => i.RowId)
                .Where(id => id != 0)
                .ToList();
        }

        // An empty list means no FishingSpot row matched that name. A slot past the end of the
        // list is reported instead of being indexed.
        if (cachedItems.Count == 0)
            return $"slot={slot} hole=\"{hole}\": no FishingSpot match (spearfishing hole?)";
        if (slot >= cachedItems.Count)
            return $"slot={slot} hole=\"{hole}\": out of range ({cachedItems.Count} fish in sheet)";

        var itemId = cachedItems[slot];
        // An item missing from the catalog falls back to its Item sheet name, or to "?" when that
        // row does not exist.
        var fish = plugin?.Catalog.Fishes.FirstOrDefault(f => f.ItemId == itemId);
        if (fish == null)
        {
            var name = Service.DataManager.GetExcelSheet<Item>().TryGetRow(itemId, out var item)
                ? item.Name.ExtractText() : "?";
            return $"slot={slot} hole=\"{hole}\": item {itemId} \"{name}\" (not in catalog)";
        }
        // The plugin field is non-null here, because the catalog fish was found through it.
        var caught = plugin!.Tracker.IsCaught(fish) ? "caught" : "uncaught";
        return $"slot={slot} hole=\"{hole}\": {fish.Name} ({caught}, patch {fish.PatchLabel})";
    }
}
