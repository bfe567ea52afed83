using System.Text;
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace CarbunclePartner.Diagnostics;

public static unsafe partial class FishingLogDump
{
    /// <summary>
    /// Writes the named addon's AtkValues and text nodes to &lt;addon&gt;-dump.txt; says so in chat when it is not open.
    /// </summary>
    static void DumpAddon(string addonName)
    {
        var addon = (AtkUnitBase*)Service.GameGui.GetAddonByName(addonName).Address;
        if (addon == null)
        {
            Service.ChatGui.PrintError($"[CarbunclePartner] {addonName} is not open.");
            return;
        }

        var sb = new StringBuilder();
        sb.AppendLine($"{addonName}: {addon->AtkValuesCount} AtkValues");
        for (var i = 0; i < addon->AtkValuesCount; i++)
            sb.AppendLine($"  [{i}] {Describe(addon->AtkValues + i)}");

        sb.AppendLine("Text nodes:");
        for (var i = 0; i < addon->UldManager.NodeListCount; i++)
        {
            var node = addon->UldManager.NodeList[i];
            if (node != null && node->Type == NodeType.Text)
                sb.AppendLine($"  #{node->NodeId} \"{((AtkTextNode*)node)->NodeText}\"");
        }

        Write($"{addonName}-dump.txt", sb.ToString());
    }
}
