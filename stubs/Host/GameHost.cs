// Stand-in host: plays the game client's and Dalamud's part for the plug-in. It loads the plug-in as Dalamud does
// (a load context of its own, the services, the plug-in interface over a config folder, the character logged in),
// builds the game's addons as native structs, fills the UI's arrays, fires the addon events, and prints what the
// game would show. One command a line; see README.md.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text;
using Dalamud;
using Dalamud.Bindings.ImGui;
using Dalamud.Game.Addon.Lifecycle;
using Dalamud.Memory;
using Dalamud.Plugin;
using Dalamud.Plugin.Internal;
using Dalamud.Plugin.Internal.Types;
using Dalamud.StandIn;
using FFXIVClientStructs.FFXIV.Client.Game.UI;
using FFXIVClientStructs.FFXIV.Client.System.Memory;
using FFXIVClientStructs.FFXIV.Component.GUI;
using Lumina.Excel.Sheets;
using Newtonsoft.Json.Linq;

namespace CarbunclePartner.Host;

public sealed unsafe class GameHost : IDisposable
{
    // The Fishing Log's arrays, as the game lays them out.
    private const int NumberArrayIndex = 66, StringArrayIndex = 61, TooltipStringBase = 300, SlotCount = 10;
    private const int HeaderSpotIndex = 795, HeaderCountIndex = 797, SlotBlockStart = 799, SlotStride = 3;
    private const uint FirstSlotNodeId = 27, BaitLineNodeId = 32710;

    private readonly TextWriter output;
    private readonly string configRoot;
    private readonly DataManager data;
    private readonly GameGui gameGui = new();
    private readonly AddonLifecycle lifecycle = new();
    private readonly CommandManager commands = new();
    private readonly PluginManager pluginManager = new();
    private readonly DalamudPluginInterface pluginInterface;
    private readonly IDalamudPlugin plugin;
    private GatherBuddy.GatherBuddy? gatherBuddy;
    private (uint Zone, int Spot)? openPage;

    public GameHost(string configRoot, TextWriter output)
    {
        this.output = output;
        this.configRoot = Directory.CreateDirectory(configRoot).FullName;
        data = new DataManager(Path.Combine(AppContext.BaseDirectory, "gamedata.json"));

        // The game: a character logged in, and the UI's shared arrays.
        PlayerState.Current = Alloc<PlayerState>();
        AtkStage.Current = Alloc<AtkStage>();
        AtkStage.Current->NumberArrays = (NumberArrayData**)NativeMemory.AllocZeroed(100, (nuint)sizeof(nint));
        AtkStage.Current->StringArrays = (StringArrayData**)NativeMemory.AllocZeroed(100, (nuint)sizeof(nint));
        var numbers = Alloc<NumberArrayData>();
        numbers->AtkArrayData.Size = SlotBlockStart + SlotCount * SlotStride;
        numbers->IntArray = (int*)NativeMemory.AllocZeroed((nuint)numbers->AtkArrayData.Size, sizeof(int));
        AtkStage.Current->NumberArrays[NumberArrayIndex] = numbers;
        AtkStage.Current->StringArrays[StringArrayIndex] = StringArrayData.Create(TooltipStringBase + SlotCount);
        ImGui.CreateContext();
        Service<PluginManager>.Provide(pluginManager);

        // Dalamud: the plug-in in a load context of its own, so each start begins with fresh statics.
        var assembly = new AssemblyLoadContext("CarbunclePartner")
            .LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "CarbunclePartner.dll"));
        pluginInterface = new DalamudPluginInterface(assembly, this.configRoot,
            [new PluginLog(output), new ChatGui(output), data, lifecycle, gameGui, commands]);
        var type = assembly.GetTypes().Single(t => typeof(IDalamudPlugin).IsAssignableFrom(t));
        // Only a constructor that takes the plug-in interface alone can be used here, whereas
        // Dalamud can also inject its services into the plug-in's constructor.
        plugin = (IDalamudPlugin)Activator.CreateInstance(type, pluginInterface)!;
        pluginManager.InstalledPlugins.Add(new LocalPlugin(assembly.GetName().Name!, plugin));
    }

    public void Execute(string line)
    {
        var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return;
        var rest = parts.Length > 1 ? parts[1].Trim() : string.Empty;
        var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (parts[0])
            {
                case "draw":
                    Draw();
                    break;
                case "click":
                    ImGui.QueueClick(rest);
                    Draw();
                    break;
                case "input":
                    ImGui.QueueInput(words[0], rest[words[0].Length..].Trim());
                    Draw();
                    break;
                case "caught":
                    foreach (var word in words)
                        SetCaught(uint.Parse(word));
                    break;
                case "hover":
                    Hover(ulong.Parse(rest));
                    break;
                case "fishinglog":
                    OpenFishingLog(uint.Parse(words[0]), int.Parse(words[1]));
                    break;
                case "mouse":
                    Mouse(uint.Parse(rest));
                    break;
                case "autohook":
                    InstallAutoHook(words);
                    break;
                case "gbr":
                    InstallGatherBuddy();
                    break;
                case "clipboard":
                    output.WriteLine(ImGui.GetClipboardText());
                    break;
                case "sleep":
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest, CultureInfo.InvariantCulture)));
                    break;
                default:
                    if (!line.TrimStart().StartsWith('/') || !commands.ProcessCommand(line.Trim()))
                        output.WriteLine($"unknown command: {line}");
                    break;
            }
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException or OverflowException)
        {
            output.WriteLine($"bad arguments: {line}");
        }
    }

    public void Dispose()
    {
        plugin.Dispose();
        gatherBuddy?.Dispose();
    }

    private void Draw()
    {
        foreach (var drawn in pluginInterface.UiBuilder.DrawFrame())
            output.WriteLine(drawn);
    }

    private void SetCaught(uint itemId)
    {
        foreach (var row in data.GetExcelSheet<FishParameter>().Where(r => r.Item.RowId == itemId))
            PlayerState.Current->CaughtFishBitmask[row.RowId / 8] |= (byte)(1 << (int)(row.RowId % 8));
        foreach (var row in data.GetExcelSheet<SpearfishingItem>().Where(r => r.Item.RowId == itemId))
            PlayerState.Current->CaughtSpearfishBitmask[(row.RowId - 20000) / 8] |= (byte)(1 << (int)((row.RowId - 20000) % 8));
    }

    private bool IsCaught(uint itemId)
        => data.GetExcelSheet<FishParameter>().Any(r => r.Item.RowId == itemId && PlayerState.Current->IsFishCaught(r.RowId));

    /// <summary>The item tooltip shows the item and updates, as the game's ItemDetail does on hover.</summary>
    private void Hover(ulong itemId)
    {
        var addon = Open("ItemDetail", BuildItemDetail);
        gameGui.HoveredItem = itemId;
        var description = data.GetExcelSheet<Item>().TryGetRow((uint)(itemId % 500_000), out var item) ? item.Description.ExtractText() : string.Empty;
        addon->GetTextNodeById(44)->SetText(description);
        lifecycle.Fire(AddonEvent.PreRequestedUpdate, "ItemDetail", (nint)addon);
        lifecycle.Fire(AddonEvent.PostRequestedUpdate, "ItemDetail", (nint)addon);

        var added = addon->GetNodeById(BaitLineNodeId);
        output.WriteLine(added != null && added->IsVisible()
            ? $"tooltip line: {ReadText(((AtkTextNode*)added)->NodeText.StringPtr)}"
            : "tooltip line: none");
        output.WriteLine($"window height: {addon->WindowNode->AtkResNode.Height}");
    }

    /// <summary>The Fishing Log opens on a zone's SPOT-th log spot, fills its arrays and updates.</summary>
    private void OpenFishingLog(uint zone, int spotIndex)
    {
        var spots = LogSpots(zone);
        if (spotIndex < 0 || spotIndex >= spots.Count)
        {
            output.WriteLine($"zone {zone} has {spots.Count} log spots");
            return;
        }

        var addon = Open("FishingNote", BuildFishingNote);
        var (spot, fish) = spots[spotIndex];
        var count = Math.Min(fish.Length, SlotCount);
        var numbers = AtkStage.Current->NumberArrays[NumberArrayIndex]->IntArray;
        var strings = AtkStage.Current->StringArrays[StringArrayIndex];
        // The game writes the page only when it changes; a refresh of the same page keeps the strings.
        if (openPage != (zone, spotIndex))
        {
            openPage = (zone, spotIndex);
            numbers[HeaderSpotIndex] = (int)zone;
            numbers[HeaderSpotIndex + 1] = spotIndex;
            numbers[HeaderCountIndex] = count;
            for (var i = 0; i < SlotCount; i++)
            {
                var caught = i < count && IsCaught(fish[i]);
                numbers[SlotBlockStart + i * SlotStride] = caught ? 1 : 0;
                numbers[SlotBlockStart + i * SlotStride + 1] = i < count ? data.GetExcelSheet<Item>().GetRow(fish[i]).Icon : 0;
                numbers[SlotBlockStart + i * SlotStride + 2] = 0;
                var text = i >= count ? string.Empty : (caught ? "Caught" : "Not yet caught") + ".\nRequired Knowledge: None";
                strings->SetValue(TooltipStringBase + i, Encoding.UTF8.GetBytes(text), false, true, false);
            }

            var place = spot.PlaceName.Value.Name.ExtractText();
            addon->GetTextNodeById(23)->SetText(place);
            SetValues(addon, zone, spot.RowId, count, place);
        }

        lifecycle.Fire(AddonEvent.PreRequestedUpdate, "FishingNote", (nint)addon);
        for (var i = 0; i < count; i++)
            output.WriteLine($"slot {i}: {ReadText(strings->StringArray[TooltipStringBase + i])}");
    }

    /// <summary>The zone's log spots in the game's order: its territories in sheet order, each one's spots by
    /// Order then row, those with in-log fish only.</summary>
    private List<(FishingSpot Spot, uint[] Fish)> LogSpots(uint zone)
    {
        var inLog = data.GetExcelSheet<FishParameter>().Where(r => r.IsInLog).Select(r => r.Item.RowId).ToHashSet();
        return data.GetExcelSheet<TerritoryType>()
            .Where(t => t.PlaceName.RowId == zone)
            .SelectMany(t => data.GetExcelSheet<FishingSpot>()
                .Where(s => s.TerritoryType.RowId == t.RowId)
                .OrderBy(s => s.Order).ThenBy(s => s.RowId))
            .Select(s => (s, s.Item.Select(i => i.RowId).Where(inLog.Contains).ToArray()))
            .Where(s => s.Item2.Length > 0)
            .ToList();
    }

    /// <summary>The mouse rests on a slot of the open Fishing Log, and the game's Tooltip addon updates.</summary>
    private void Mouse(uint slot)
    {
        var note = (AtkUnitBase*)gameGui.GetAddonByName("FishingNote").Address;
        var node = note == null || slot >= SlotCount ? null : note->GetNodeById(FirstSlotNodeId + slot);
        if (node == null)
        {
            output.WriteLine("no such Fishing Log slot open");
            return;
        }
        // The host sets ImGui's mouse position to the slot's centre instead of moving a pointer.
        // For example, slot 2 is node 29 at ScreenX 236 and ScreenY 220 and is 40 by 40, so the
        // mouse rests at (256, 240).
        ImGui.MousePosition = new(node->ScreenX + node->Width / 2f, node->ScreenY + node->Height / 2f);
        // A bare 200 by 60 addon with no child nodes stands for the game's Tooltip, and only its
        // PostRequestedUpdate is fired.
        var tooltip = Open("Tooltip", () => NewAddon(200, 60));
        lifecycle.Fire(AddonEvent.PostRequestedUpdate, "Tooltip", (nint)tooltip);
    }

    private void InstallAutoHook(string[] presets)
    {
        pluginInterface.GetIpcProvider<bool>("AutoHook.GetPluginState").RegisterFunc(() => true);
        var config = new JObject
        {
            ["HookPresets"] = new JObject
            {
                ["CustomPresets"] = new JArray(presets.Select(p => new JObject { ["PresetName"] = p })),
            },
        };
        File.WriteAllText(Path.Combine(configRoot, "AutoHook.json"), config.ToString());
        output.WriteLine($"AutoHook installed with {presets.Length} presets");
    }

    private void InstallGatherBuddy()
    {
        if (gatherBuddy == null)
        {
            gatherBuddy = new GatherBuddy.GatherBuddy(pluginInterface, data);
            pluginManager.InstalledPlugins.Add(new LocalPlugin("GatherBuddyReborn", gatherBuddy));
        }
        var lists = gatherBuddy.AutoGatherListsManager.Lists;
        output.WriteLine($"GatherBuddyReborn: {lists.Count} auto-gather lists");
        foreach (var list in lists)
            output.WriteLine($"list \"{list.Name}\": {string.Join(", ", list.Items.Select(i => $"{i.Item.Name} x{i.Quantity}"))}");
    }

    private AtkUnitBase* Open(string name, Func<nint> build)
    {
        // Addons built here stay in OpenAddons for the rest of the run and are never closed or
        // freed, so each later call reuses the same nodes and text.
        if (!gameGui.OpenAddons.TryGetValue(name, out var address))
        {
            address = build();
            ((AtkUnitBase*)address)->UldManager.UpdateDrawNodeList();
            gameGui.OpenAddons[name] = address;
        }
        return (AtkUnitBase*)address;
    }

    /// <summary>ItemDetail: the description (text node 44) and the separator (node 2) in a body node, a window
    /// component whose own root node has a previous sibling, all as tall as the window.</summary>
    private static nint BuildItemDetail()
    {
        var addon = (AtkUnitBase*)NewAddon(320, 300);
        var window = Alloc<AtkComponentNode>();
        Link(addon->RootNode, &window->AtkResNode, 3, NodeType.Component, 320, 300, 0, 0);
        window->Component = Alloc<AtkComponentBase>();
        var frame = Link(null, Alloc<AtkResNode>(), 100, NodeType.Res, 320, 300, 0, 0);
        var frameRoot = Link(null, Alloc<AtkResNode>(), 101, NodeType.Res, 320, 300, 0, 0);
        frameRoot->PrevSiblingNode = frame;
        frame->NextSiblingNode = frameRoot;
        window->Component->UldManager.RootNode = frameRoot;
        window->Component->UldManager.UpdateDrawNodeList();
        addon->WindowNode = window;

        var body = Link(addon->RootNode, Alloc<AtkResNode>(), 10, NodeType.Res, 320, 280, 0, 20);
        var description = Alloc<AtkTextNode>();
        Link(body, &description->AtkResNode, 44, NodeType.Text, 290, 36, 16, 200);
        description->LineSpacing = 18;
        description->FontSize = 12;
        description->TextColor = new ByteColor { R = 238, G = 225, B = 197, A = 255 };
        description->TextFlags = TextFlags.WordWrap;
        Link(body, Alloc<AtkResNode>(), 2, NodeType.Image, 290, 2, 16, 250);
        return (nint)addon;
    }

    /// <summary>FishingNote: the spot's name (text node 23) and the ten fish slots (image nodes 27-36).</summary>
    private static nint BuildFishingNote()
    {
        var addon = (AtkUnitBase*)NewAddon(640, 480);
        Link(addon->RootNode, &Alloc<AtkTextNode>()->AtkResNode, 23, NodeType.Text, 300, 24, 24, 40);
        for (uint i = 0; i < SlotCount; i++)
            Link(addon->RootNode, Alloc<AtkResNode>(), FirstSlotNodeId + i, NodeType.Image, 40, 40, 24 + i * 56, 120);
        addon->AtkValues = (AtkValue*)NativeMemory.AllocZeroed(5, (nuint)sizeof(AtkValue));
        addon->AtkValuesCount = 5;
        return (nint)addon;
    }

    private static void SetValues(AtkUnitBase* addon, uint zone, uint spot, int count, string place)
    {
        var values = addon->AtkValues;
        values[0] = new AtkValue { Type = AtkValueType.Int, Int = (int)zone };
        values[1] = new AtkValue { Type = AtkValueType.UInt, UInt = spot };
        values[2] = new AtkValue { Type = AtkValueType.Bool, Bool = count > 0 };
        values[3] = new AtkValue { Type = AtkValueType.Float, Float = count / (float)SlotCount };
        if (values[4].String != null) NativeMemory.Free(values[4].String);
        var bytes = Encoding.UTF8.GetBytes(place + "\0");
        values[4] = new AtkValue { Type = AtkValueType.String, String = (byte*)NativeMemory.Alloc((nuint)bytes.Length) };
        bytes.CopyTo(new Span<byte>(values[4].String, bytes.Length));
    }

    private static nint NewAddon(ushort width, ushort height)
    {
        var addon = Alloc<AtkUnitBase>();
        addon->RootNode = Link(null, Alloc<AtkResNode>(), 1, NodeType.Res, width, height, 100, 100);
        addon->UldManager.RootNode = addon->RootNode;
        addon->IsVisible = true;
        return (nint)addon;
    }

    /// <summary>Sets a node up and makes it its parent's last child.</summary>
    private static AtkResNode* Link(AtkResNode* parent, AtkResNode* node, uint id, NodeType type, ushort width, ushort height, float x, float y)
    {
        node->NodeId = id;
        node->Type = type;
        node->Width = width;
        node->Height = height;
        node->X = x;
        node->Y = y;
        node->ScaleX = node->ScaleY = 1;
        node->ScreenX = (parent == null ? 0 : parent->ScreenX) + x;
        node->ScreenY = (parent == null ? 0 : parent->ScreenY) + y;
        node->NodeFlags = NodeFlags.Visible | NodeFlags.AnchorLeft | NodeFlags.AnchorTop;
        if (parent != null)
        {
            node->ParentNode = parent;
            node->PrevSiblingNode = parent->ChildNode;
            if (parent->ChildNode != null) parent->ChildNode->NextSiblingNode = node;
            parent->ChildNode = node;
        }
        return node;
    }

    private static T* Alloc<T>() where T : unmanaged => IMemorySpace.GetUISpace()->Create<T>();

    private static string ReadText(byte* text) => text == null ? string.Empty : MemoryHelper.ReadSeStringNullTerminated((nint)text).TextValue;
}
