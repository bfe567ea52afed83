// Stand-in for GatherBuddyReborn, the gathering plug-in that CarbunclePartner's "Export to GBR" reaches by reflection:
// its plug-in class, the fish it knows, and its auto-gather lists. It knows the rod fish of the game data (the
// FishParameter rows), not spearfish.
using Dalamud.Plugin;
using Dalamud.Plugin.Services;
using GatherBuddy.AutoGather.Lists;
using Lumina.Excel.Sheets;

namespace GatherBuddy
{
    public sealed class GatherBuddy : IDalamudPlugin
    {
        public const int IpcVersion = 1;

        public static GameData GameData { get; private set; } = new();

        public AutoGatherListsManager AutoGatherListsManager { get; } = new();

        private readonly IDalamudPluginInterface pluginInterface;

        public GatherBuddy(IDalamudPluginInterface pluginInterface, IDataManager data)
        {
            this.pluginInterface = pluginInterface;
            GameData = new GameData(data);
            pluginInterface.GetIpcProvider<int>("GatherBuddyReborn.Version").RegisterFunc(() => IpcVersion);
        }

        public void Dispose() => pluginInterface.GetIpcProvider<int>("GatherBuddyReborn.Version").UnregisterFunc();
    }

    public sealed class GameData
    {
        public Dictionary<uint, Fish> Fishes { get; } = new();

        public GameData() { }

        public GameData(IDataManager data)
        {
            var items = data.GetExcelSheet<Item>();
            foreach (var row in data.GetExcelSheet<FishParameter>())
                if (items.TryGetRow(row.Item.RowId, out var item))
                    Fishes.TryAdd(item.RowId, new Fish(item.RowId, item.Name.ExtractText()));
        }
    }

    public sealed record Fish(uint ItemId, string Name);
}

namespace GatherBuddy.AutoGather.Lists
{
    public sealed class AutoGatherList
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public List<(Fish Item, uint Quantity)> Items { get; } = new();

        public void Add(Fish item, uint quantity) => Items.Add((item, quantity));
    }

    public sealed class AutoGatherListsManager
    {
        public List<AutoGatherList> Lists { get; } = new();

        /// <summary>Inserts the list at index, or appends it when index is null.</summary>
        public void AddList(AutoGatherList list, int? index) => Lists.Insert(index ?? Lists.Count, list);
    }
}
