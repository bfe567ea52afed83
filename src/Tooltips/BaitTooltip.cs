/*
 * Adds a coloured line to the game's ItemDetail tooltip telling how many uncaught fish the hovered
 * bait is still needed for. Before each requested update, any line added earlier is hidden and the
 * tooltip is shrunk back. After the update, if the option is enabled, the text is built from the
 * plugin's catalog and catch tracker. It goes into a text node that is created on first use and
 * reused after that. That node sits just before separator node 2, and the window and separator are
 * then grown or moved to make room for it. The pre step undoes the post step, which stops the
 * tooltip from growing taller on every refresh.
 */
using Dalamud.Game.Addon.Lifecycle;
using Dalamud.Game.Addon.Lifecycle.AddonArgTypes;
using Dalamud.Game.Text.SeStringHandling;
using Dalamud.Game.Text.SeStringHandling.Payloads;
using FFXIVClientStructs.FFXIV.Client.System.Memory;
using FFXIVClientStructs.FFXIV.Component.GUI;
using Lumina.Excel.Sheets;
using CarbunclePartner.Data;

namespace CarbunclePartner.Tooltips;

/// <summary>
/// Adds a line to the bait tooltip showing how many uncaught fish the hovered bait can pull,
/// and how many of those are mooch chains.
/// </summary>
public sealed class BaitTooltip : IDisposable {
    /// <summary>
    /// The injected text node is tagged with this id so later updates, RestoreToNormal and Cleanup
    /// can find it again among the tooltip's nodes.
    /// </summary>
    private const uint NodeId = 32710;
    private readonly Plugin plugin;

    public BaitTooltip(Plugin plugin) {
        this.plugin = plugin;
        // Pre runs before the game refills the tooltip and removes the last added height; post
        // runs after it and adds the line again.
        Service.AddonLifecycle.RegisterListener(AddonEvent.PreRequestedUpdate, "ItemDetail", this.OnPreUpdate);
        Service.AddonLifecycle.RegisterListener(AddonEvent.PostRequestedUpdate, "ItemDetail", this.OnPostUpdate);
    }

    private unsafe void OnPreUpdate(AddonEvent type, AddonArgs args)
        => this.RestoreToNormal((AtkUnitBase*)args.Addon.Address);

    private unsafe void OnPostUpdate(AddonEvent type, AddonArgs args) {
        if (!this.plugin.Configuration.BaitTooltipEnabled) return;
        var payloads = this.BuildBaitLine();
        if (payloads != null) this.UpdateItemTooltip((AtkUnitBase*)args.Addon.Address, payloads);
    }

    private List<Payload>? BuildBaitLine() {
        var hoveredItem = Service.GameGui.HoveredItem;
        // The modulo folds larger ids onto a base id, so 500123 and 1000123 both become 123 before
        // the catalog lookups.
        if (hoveredItem is 0 or >= 2_000_000) return null; // nothing hovered, or an event item
        var itemId = (uint)(hoveredItem % 500_000);

        var hasFish = this.plugin.Catalog.BaitToFish.TryGetValue(itemId, out var fish);
        var hasIntuition = this.plugin.Catalog.BaitToIntuition.TryGetValue(itemId, out var intuiting);

        if (hasFish || hasIntuition) {
            var lines = new List<string>();

            if (hasFish) {
                var total = fish!.Count;
                var needed = fish.Count(f => !this.plugin.Tracker.IsCaught(f));
                lines.Add(needed == 0
                    ? $"You've caught all {total} possible fish with this bait!"
                    : $"Needed for {needed} of {total} uncaught fish.");

                // A fish counts as gated when its best catch path has more entries than its
                // primary bait list; only these are reported as mooch chains.
                var gated = fish.Where(f => f.BestCatchPath.Count > f.PrimaryBaits.Count).ToList();
                // The chain sentence is skipped when every fish is already caught, because the
                // congratulation line already covers that case.
                if (needed > 0 && gated.Count > 0)
                    lines.Add($"Of those, {gated.Count(f => !this.plugin.Tracker.IsCaught(f))} of {gated.Count} are mooch chains.");
            }

            if (hasIntuition) {
                var total = intuiting!.Count;
                var needed = intuiting.Count(f => !this.plugin.Tracker.IsCaught(f));
                // Unlike the fish branch, a fully caught intuition list adds no text at all.
                if (needed > 0)
                    lines.Add($"Needed for intuition on {needed} of {total} fish.");
            }

            // The list stays empty only when intuition data alone exists and all of it is caught;
            // the code then falls through to the generic item checks below.
            if (lines.Count > 0)
                return Line(506, string.Join("\n", lines));
        }

        // These fallbacks apply to baits with no usable catalog data: items whose description
        // mentions ocean fishing, or items in search category 30.
        if (Service.DataManager.GetExcelSheet<Item>().TryGetRow(itemId, out var item)) {
            if (item.Description.ExtractText().Contains("ocean fishing", StringComparison.OrdinalIgnoreCase))
                return Line(20, "Ocean Fishing bait, not tracked here.");
            if (item.ItemSearchCategory.RowId == 30)
                return Line(20, "No tracked fish use this bait.");
        }
        return null;
    }

    /// <summary>
    /// The closing payload with key 0 resets the colour so it does not spill into text that
    /// follows.
    /// </summary>
    private static List<Payload> Line(ushort colorKey, string text) => new() {
        new UIForegroundPayload(colorKey),
        new TextPayload(text),
        new UIForegroundPayload(0),
    };

    /// <summary>
    /// Only a visible injected node is handled, so a node that is already hidden never has its
    /// height removed twice. The window, both component root nodes and the separator each lose the
    /// node height plus the 4-pixel gap.
    /// </summary>
    private unsafe void RestoreToNormal(AtkUnitBase* itemTooltip) {
        for (var i = 0; i < itemTooltip->UldManager.NodeListCount; i++) {
            var node = itemTooltip->UldManager.NodeList[i];
            if (node->NodeId != NodeId || !node->IsVisible()) continue;

            node->ToggleVisibility(false);

            var separator = itemTooltip->GetNodeById(2);
            if (separator == null) return;
            itemTooltip->WindowNode->AtkResNode.SetHeight((ushort)(itemTooltip->WindowNode->AtkResNode.Height - node->Height - 4));
            itemTooltip->WindowNode->Component->UldManager.RootNode->SetHeight(itemTooltip->WindowNode->AtkResNode.Height);
            itemTooltip->WindowNode->Component->UldManager.RootNode->PrevSiblingNode->SetHeight(itemTooltip->WindowNode->AtkResNode.Height);
            separator->SetYFloat(separator->Y - node->Height - 4);
            return;
        }
    }

    /// <summary>
    /// Clones the ItemDetail tooltip's description node and stuffs more text into it, producing
    /// the illusion of one tooltip with an extra line.
    /// </summary>
    private unsafe void UpdateItemTooltip(AtkUnitBase* itemTooltip, List<Payload> payloads) {
        // An empty payload list leaves the tooltip untouched, and no height is added.
        if (payloads.Count == 0) return;

        AtkTextNode* newTextNode = null;
        for (var i = 0; i < itemTooltip->UldManager.NodeListCount; i++) {
            var node = itemTooltip->UldManager.NodeList[i];
            if (node != null && node->NodeId == NodeId) {
                newTextNode = (AtkTextNode*)node;
                break;
            }
        }

        var separator = itemTooltip->GetNodeById(2);
        if (separator == null) return;

        // On first use the new node copies its colours and flags from text node 44, adding
        // MultiLine and AutoAdjustNodeSize so the joined lines wrap and set the node's height.
        if (newTextNode == null) {
            var originalTextNode = itemTooltip->GetTextNodeById(44);
            if (originalTextNode == null) return;

            newTextNode = IMemorySpace.GetUISpace()->Create<AtkTextNode>();
            newTextNode->AtkResNode.Type = NodeType.Text;
            newTextNode->AtkResNode.NodeId = NodeId;
            newTextNode->AtkResNode.NodeFlags = NodeFlags.AnchorLeft | NodeFlags.AnchorTop;
            newTextNode->AtkResNode.X = 16;
            newTextNode->AtkResNode.Width = 50;
            newTextNode->AtkResNode.Color = originalTextNode->AtkResNode.Color;

            newTextNode->TextColor = originalTextNode->TextColor;
            newTextNode->EdgeColor = originalTextNode->EdgeColor;
            newTextNode->LineSpacing = 18;
            newTextNode->FontSize = 12;
            newTextNode->TextFlags = originalTextNode->TextFlags | TextFlags.MultiLine | TextFlags.AutoAdjustNodeSize;

            // These steps splice the node into the sibling chain directly before the separator.
            // UpdateDrawNodeList then adds it to NodeList, which is how later lookups find it.
            var prevNode = separator->PrevSiblingNode;
            newTextNode->AtkResNode.ParentNode = separator->ParentNode;
            separator->PrevSiblingNode = (AtkResNode*)newTextNode;
            if (prevNode != null) prevNode->NextSiblingNode = (AtkResNode*)newTextNode;
            newTextNode->AtkResNode.PrevSiblingNode = prevNode;
            newTextNode->AtkResNode.NextSiblingNode = separator;
            itemTooltip->UldManager.UpdateDrawNodeList();
        }

        newTextNode->AtkResNode.ToggleVisibility(true);
        newTextNode->SetText(new SeString(payloads).Encode());
        newTextNode->ResizeNodeForCurrentText();
        // The line is placed 8 pixels above the window's current bottom edge, before the window
        // grows.
        newTextNode->AtkResNode.SetYFloat((float)(itemTooltip->WindowNode->AtkResNode.Height - 8));

        // Example: a window 300 high with a 36-high node becomes 340, and the separator moves down
        // 40. RestoreToNormal takes away the same 40 on the next update, as long as the node's
        // height has not changed.
        itemTooltip->WindowNode->SetHeight((ushort)(itemTooltip->WindowNode->AtkResNode.Height + newTextNode->AtkResNode.Height + 4));
        itemTooltip->WindowNode->AtkResNode.SetHeight(itemTooltip->WindowNode->Height);
        itemTooltip->WindowNode->Component->UldManager.RootNode->SetHeight(itemTooltip->WindowNode->Height);
        itemTooltip->WindowNode->Component->UldManager.RootNode->PrevSiblingNode->SetHeight(itemTooltip->WindowNode->Height);
        itemTooltip->RootNode->SetHeight(itemTooltip->WindowNode->Height);

        separator->SetYFloat(separator->Y + newTextNode->AtkResNode.Height + 4);
    }

    /// <summary>
    /// The node is unlinked from the parent and sibling chains, and the draw list is rebuilt before
    /// Destroy, so the tooltip no longer refers to the node.
    /// </summary>
    private unsafe void Cleanup() {
        var itemTooltip = (AtkUnitBase*)Service.GameGui.GetAddonByName("ItemDetail").Address;
        if (itemTooltip == null) return;
        for (var i = 0; i < itemTooltip->UldManager.NodeListCount; i++) {
            var node = itemTooltip->UldManager.NodeList[i];
            if (node != null && node->NodeId == NodeId) {
                // If the parent's ChildNode points at this node, the parent is handed the previous
                // sibling instead.
                if (node->ParentNode != null && node->ParentNode->ChildNode == (AtkResNode*)node)
                    node->ParentNode->ChildNode = node->PrevSiblingNode;
                if (node->PrevSiblingNode != null) node->PrevSiblingNode->NextSiblingNode = node->NextSiblingNode;
                if (node->NextSiblingNode != null) node->NextSiblingNode->PrevSiblingNode = node->PrevSiblingNode;
                itemTooltip->UldManager.UpdateDrawNodeList();
                node->Destroy(true);
                break;
            }
        }
    }

    public void Dispose() {
        // The listeners are removed first, so no later update searches for the node once it has
        // been destroyed.
        Service.AddonLifecycle.UnregisterListener(this.OnPreUpdate, this.OnPostUpdate);
        this.Cleanup();
    }
}
