/*
 * Checks the fishing-log tooltip rewrite and the bait tooltip. "fishinglog ZONE SPOT" opens a log
 * spot and the host prints each slot's text; the plug-in replaces it with weather, time, special
 * conditions and bait from its catalog. "hover ID" prints the line the plug-in adds to that item's
 * tooltip, then the window height. Settings can turn both features off. "/carpart debug" writes
 * the hook's state to debug.txt.
 */
namespace CarbunclePartner.Tests;

public class FishingLogTooltipTests
{
    [Fact]
    public void RewritesTheOpenSpotsSlotsWithConditionsAndBait()
    {
        using var run = new HostRun();
        var printed = run.Run("fishinglog 500 1");

        Assert.Contains("slot 0: Silver Minnow\nWeather Restrictions: None\nTime Restrictions: None\n", printed);
        // Weather transitions read "A then B", and time windows are given in ET.
        Assert.Contains("slot 1: Dusk Carp\nWeather Restrictions: Clear Skies then Fog\nTime Restrictions: 18:00 - 4:30 ET\n"
                        + "Special Conditions: Fish Eyes\nBait: Glowworm\nRequired Knowledge: None", printed);
        // A big fish is marked in its name line; an intuition requirement names its count and
        // fish, and a mooch chain follows the starting bait.
        Assert.Contains("slot 2: Kingscale (big fish)\nWeather Restrictions: Rain\nTime Restrictions: None\n"
                        + "Special Conditions: Intuition: 3x Reed Perch\nBait: Glowworm then mooch Silver Minnow", printed);
    }

    [Fact]
    public void GuideOnlyAndUncataloguedFishAndRepeatedRefreshes()
    {
        using var run = new HostRun();
        // Uncaught guide-only fish hide their conditions; the .dat chain gives its bait.
        Assert.Contains("slot 2: Tidewhisper\nWeather Restrictions: ???\nTime Restrictions: ???\nSpecial Conditions: None\n"
                        + "Bait: Stone Fly\nRequired Knowledge: None", run.Run("fishinglog 500 0"));

        run.Run("caught 40008");
        var printed = run.Run("fishinglog 501 0");
        // A .dat mooch chain; a caught guide-only fish and an in-log fish outside the catalog keep the game's text.
        Assert.Contains("Bait: Sand Shrimp then mooch Reed Perch", printed);
        Assert.Contains("slot 1: Ember Loach\nCaught.\nRequired Knowledge: None\nBait: not recorded", printed);
        Assert.Contains("slot 2: Cinder Pike\nNot yet caught.\nRequired Knowledge: None\nBait: not recorded", printed);
        // Opening the same spot again gives identical text, so a refresh does not stack the added
        // lines.
        Assert.Equal(printed, run.Run("fishinglog 501 0"));
    }

    [Fact]
    public void DisabledLeavesTheGamesText()
    {
        using var run = new HostRun(HostRun.NewConfig("\"FishingLogTooltipEnabled\":false,\"BaitTooltipEnabled\":false"));

        // With both settings false, the game's own slot text stays and a hovered bait gets no
        // line.
        Assert.Contains("slot 0: Not yet caught.\nRequired Knowledge: None\nslot 1:", run.Run("fishinglog 500 1"));
        Assert.Contains("tooltip line: none", run.Run("hover 30001"));
    }

    [Fact]
    public void DebugWritesTheHookCountAndALinePerSlot()
    {
        using var run = new HostRun();
        run.Run("fishinglog 500 1", "/carpart debug");

        var lines = File.ReadAllLines(Path.Combine(run.PluginDir, "debug.txt"));
        // One fishinglog command fires the hook once, and each of the spot's 3 slots gets one
        // "kept:" line.
        Assert.Equal("hook fired 1x since load", lines[0]);
        Assert.Contains("zone=500 spot=1 of 2 slots=3", lines);
        Assert.Equal(3, lines.Count(l => l.StartsWith("slot ") && l.Contains(" kept: ")));
    }
}

public class BaitTooltipTests
{
    [Fact]
    public void HoveredBaitShowsHowManyUncaughtFishNeedIt()
    {
        using var run = new HostRun();
        var printed = run.Run("caught 40001", "hover 30001");

        // With one of the three fish caught, both lines count only uncaught fish; the added text
        // raises the window height from 300 to 340.
        Assert.Contains("tooltip line: Needed for 2 of 3 uncaught fish.\nOf those, 1 of 1 are mooch chains.\nwindow height: 340", printed);
    }

    [Fact]
    public void BaitLineRules()
    {
        using var run = new HostRun();
        var first = run.Run("hover 30002");
        Assert.Contains("Needed for 2 of 2 uncaught fish.\nNeeded for intuition on 1 of 1 fish.", first);
        // A second hover prints the same text, so the lines are not added twice.
        Assert.Equal(first, run.Run("hover 30002"));
        // Before any catch, this second id form of the first bait counts all three of its fish.
        Assert.Contains("Needed for 3 of 3 uncaught fish.", run.Run("hover 1030001"));
        Assert.Contains("tooltip line: Ocean Fishing bait, not tracked here.", run.Run("hover 30003"));
        Assert.Contains("tooltip line: No tracked fish use this bait.", run.Run("hover 30004"));
        // An item that is not a bait gets no line and keeps the height of 300.
        Assert.Contains("tooltip line: none\nwindow height: 300", run.Run("hover 40001"));
        // Once every fish using a bait is caught, the count gives way to a completion line.
        Assert.Contains("You've caught all 3 possible fish with this bait!", run.Run("caught 40001 40002 40003", "hover 30001"));

        // After the host is disposed, hovering adds no line.
        run.Host.Dispose();
        Assert.Contains("tooltip line: none", run.Run("hover 30001"));
    }
}
