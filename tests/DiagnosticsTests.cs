/*
 * Checks the plug-in's diagnostic commands through the host. The first "/carpart probe" turns on a
 * mode that names each hovered fishing-log slot in chat and writes it to fishingnote-events.txt;
 * the second turns it off. "/carpart dump" writes the open FishingNote's values and text nodes to
 * a file. IntegrationTests cover the GatherBuddy export and the AutoHook preset column. There the
 * host's gbr and autohook commands play the part of those plug-ins.
 */
namespace CarbunclePartner.Tests;

public class DiagnosticsTests
{
    [Fact]
    public void ProbeNamesTheHoveredSlotsFishAndWritesItsLines()
    {
        using var run = new HostRun();
        // One fish is marked caught before the log opens, so the two hovered slots show both
        // states; the closing probe reports 2 lines, matching the file.
        var printed = run.Run("caught 40008", "fishinglog 501 0", "/carpart probe", "mouse 0", "mouse 1", "/carpart probe");

        Assert.Contains("[chat] [CarbunclePartner] slot=0 hole=\"Sunken Jetty\": Moon Gar (uncaught, patch 4)", printed);
        Assert.Contains("[chat] [CarbunclePartner] slot=1 hole=\"Sunken Jetty\": Ember Loach (caught, patch 2)", printed);
        Assert.Contains("Probe OFF. 2 lines written", printed);
        Assert.Equal(2, File.ReadAllLines(Path.Combine(run.PluginDir, "fishingnote-events.txt")).Length);
    }

    [Fact]
    public void ProbeSaysASlotPastTheSpotsFishIsOutOfRange()
    {
        using var run = new HostRun();
        var printed = run.Run("fishinglog 500 0", "/carpart probe", "mouse 5");

        // The spot holds 3 fish, so slot 5 lies past its end and is reported instead of looked up.
        Assert.Contains("slot=5 hole=\"Eastern Reeds\": out of range (3 fish in sheet)", printed);
    }

    [Fact]
    public void DumpWritesTheOpenLogsValuesAndTextNodes()
    {
        using var run = new HostRun();
        // With no log open, dump only prints a chat error and writes nothing.
        Assert.Contains("[chat error] [CarbunclePartner] FishingNote is not open.", run.Run("/carpart dump"));

        var printed = run.Run("fishinglog 501 0", "/carpart dump");

        var dump = File.ReadAllText(Path.Combine(run.PluginDir, "FishingNote-dump.txt"));
        Assert.Contains("Wrote " + Path.Combine(run.PluginDir, "FishingNote-dump.txt"), printed);
        // Values are listed by index and type; index 0 holds the zone given to fishinglog, and
        // text nodes are listed by their # number.
        Assert.Contains("[0] Int 501", dump);
        Assert.Contains("[4] Str \"Sunken Jetty\"", dump);
        Assert.Contains("#23 \"Sunken Jetty\"", dump);
    }
}

public class IntegrationTests
{
    [Fact]
    public void ExportsTheShownUncaughtFishToGatherBuddy()
    {
        using var run = new HostRun();
        // Without the gbr command GatherBuddy counts as absent, so the export button is drawn
        // disabled.
        Assert.Contains("[Export to GBR] (disabled) GBR Times", run.Run("/carpart", "draw"));

        using var withGbr = new HostRun();
        // The first gbr makes GatherBuddy present and the last prints its lists; export takes the
        // rows left by the Uncaught filter, adds 8 and logs the 1 skipped fish by name and id.
        var printed = withGbr.Run("gbr", "caught 40001", "/carpart", "click Uncaught", "click Export to GBR", "gbr");

        Assert.Contains("GBR Check", printed);
        Assert.Contains("Added 8 fish to GBR auto-gather list \"CarbunclePartner Export\" (1 skipped, see gbr-export.log).", printed);
        Assert.Contains("list \"CarbunclePartner Export\": Ember Loach x1, Dusk Carp x1,", printed);
        Assert.Contains("Harbor Dart (50001)", File.ReadAllText(Path.Combine(withGbr.PluginDir, "gbr-export.log")));
    }

    [Fact]
    public void ExportOfFishGatherBuddyLacksFailsWithoutAList()
    {
        using var run = new HostRun();
        // The search leaves only rows GatherBuddy cannot take, so export fails and no list is
        // created.
        var printed = run.Run("gbr", "/carpart", "input ##search Harbor", "click Export to GBR", "gbr");

        Assert.Contains("[chat error] [CarbunclePartner] GBR export failed, see gbr-export.log.", printed);
        Assert.Contains("GatherBuddyReborn: 0 auto-gather lists", printed);
    }

    [Fact]
    public void PresetColumnShowsAutoHooksPresets()
    {
        using var run = new HostRun();
        var printed = run.Run("autohook 40002 40003_Predators 40006_Predators", "/carpart", "draw");

        Assert.Contains("AH Check", printed);
        // Preset Found shows for a row whose fish has an AutoHook preset among those given to the
        // autohook command; Moon Gar has none.
        Assert.Contains("Dusk Carp | 2.2 | Common | Missing | Preset Found", printed);
        Assert.Contains("Kingscale | 3 | Big | Missing | Preset Found", printed);
        Assert.Contains("Moon Gar | 4 | Big | Missing | No Preset", printed);
    }
}
