using CarbunclePartner.Data;
using CarbunclePartner.Diagnostics;
using CarbunclePartner.Tooltips;
using CarbunclePartner.Ui;
using Dalamud.Game.Command;
using Dalamud.Interface.Windowing;
using Dalamud.Plugin;

namespace CarbunclePartner;

public sealed class Plugin : IDalamudPlugin
{
    private const string CommandName = "/carpart";

    private readonly IDalamudPluginInterface pluginInterface;
    private readonly WindowSystem windowSystem = new("CarbunclePartner");
    private readonly MainWindow mainWindow;
    private readonly BaitTooltip baitTooltip;
    private readonly FishingLogTooltip fishingLogTooltip;

    public Configuration Configuration { get; }

    /// <summary>Replaced by the data updater once newer data has been downloaded.</summary>
    public FishCatalog Catalog { get; set; }

    public CaughtTracker Tracker { get; } = new();
    public DataUpdater Updater { get; } = new();

    public Plugin(IDalamudPluginInterface pluginInterface)
    {
        this.pluginInterface = pluginInterface;
        pluginInterface.Create<Service>();

        Configuration = pluginInterface.GetPluginConfig() as Configuration ?? new Configuration();
        Catalog = FishCatalog.Load();

        mainWindow = new MainWindow(this);
        windowSystem.AddWindow(mainWindow);
        pluginInterface.UiBuilder.Draw += windowSystem.Draw;
        pluginInterface.UiBuilder.OpenMainUi += mainWindow.Toggle;

        baitTooltip = new BaitTooltip(this);
        fishingLogTooltip = new FishingLogTooltip(this);

        Service.CommandManager.AddHandler(CommandName, new CommandInfo(OnCommand)
        {
            HelpMessage = "Toggles the fish list. probe: Fishing Log slot probe; dump: Fishing Log dump; debug: tooltip debug.",
        });
    }

    private void OnCommand(string command, string arguments)
    {
        switch (arguments.Trim())
        {
            case "probe":
                FishingLogProbe.Toggle(this);
                break;
            case "dump":
                FishingLogDump.Dump();
                break;
            case "debug":
                fishingLogTooltip.DebugApply();
                break;
            default:
                mainWindow.Toggle();
                break;
        }
    }

    public void Dispose()
    {
        Service.CommandManager.RemoveHandler(CommandName);
        FishingLogProbe.Stop();
        fishingLogTooltip.Dispose();
        baitTooltip.Dispose();
        pluginInterface.UiBuilder.Draw -= windowSystem.Draw;
        pluginInterface.UiBuilder.OpenMainUi -= mainWindow.Toggle;
        windowSystem.RemoveAllWindows();
        mainWindow.Dispose();
    }
}
