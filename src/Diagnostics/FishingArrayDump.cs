/*
 * Reads an addon text node's string by node id, giving "?" when the node is absent or reading its
 * text throws.
 */
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace CarbunclePartner.Diagnostics;

public static class FishingArrayDump
{
    static unsafe string ReadText(AtkUnitBase* unit, uint nodeId)
    {
        var node = unit->GetTextNodeById(nodeId);
        if (node == null)
            return "?";
        try
        {
            return node->NodeText.ToString();
        }
        catch
        {
            return "?";
        }
    }
}
