/*
 * Drives the main window opened by /carpart. The window holds a fish table (patch, size, kind,
 * caught state), a counts line, filters and a search box. Filter choices survive a restart, and
 * the caught ids can be copied to the clipboard. The tests also check the side files written when
 * the catalog loads, and what the window says when cached data cannot be parsed.
 */
namespace CarbunclePartner.Tests;

public class MainWindowTests
{
    [Fact]
    public void LoadsBundledCatalogAndListsItInPatchThenNameOrder()
    {
        using var run = new HostRun();
        var printed = run.Run("caught 40001 40004", "/carpart", "draw");

        // Rows sort by patch and then by name within a patch, and the counts line gives caught
        // over total plus the rows shown.
        Assert.Contains("2 / 9 caught (10 shown)", printed);
        Assert.Equal(
            ["Ember Loach", "Silver Minnow", "Dusk Carp", "Kingscale", "Glass Eel", "Reed Perch", "Harbor Dart", "Moon Gar", "Tidewhisper", "Brine Skipper"],
            HostRun.Rows(printed));
        Assert.Contains("Kingscale | 3 | Big | Missing", printed);
        Assert.Contains("Reed Perch | 3.1 | Common (Collectable) | Caught", printed);
        Assert.Contains("Harbor Dart | 4 | Common (Spear) | Missing", printed);
        Assert.True(File.Exists(Path.Combine(run.PluginDir, "load-diagnostics.txt")));
        // skipped-fish.txt holds one tab-separated line per fish left out of the catalog: its id,
        // its name and the reason.
        Assert.Contains("40010\tPhantom Sprat\tno FishParameter/SpearfishingItem match",
            File.ReadAllText(Path.Combine(run.PluginDir, "skipped-fish.txt")));
    }

    [Fact]
    public void UnparsableCachedDataLeavesTheWindowSayingTheCatalogFailed()
    {
        var config = HostRun.NewConfig();
        var cache = Directory.CreateDirectory(Path.Combine(config, "CarbunclePartner", "datacache")).FullName;
        // A schema of "2" marks the cache as current, so its broken JSON reaches the parser; the
        // window then shows the failure text and draws no table.
        File.WriteAllText(Path.Combine(cache, "schema.txt"), "2");
        File.WriteAllText(Path.Combine(cache, "fishData.json"), "{ not json");
        using var run = new HostRun(config);

        var printed = run.Run("/carpart", "draw");

        Assert.Contains("Fish catalog failed to load.", printed);
        Assert.DoesNotContain("Fish | Patch", printed);
    }

    [Fact]
    public void FiltersNarrowTheRowsAndAreKeptForTheNextStart()
    {
        var config = HostRun.NewConfig();
        using (var run = new HostRun(config))
        {
            run.Run("caught 40003", "/carpart");
            // Each click toggles a filter, and the rows must change as listed.
            Assert.Equal(["Kingscale", "Moon Gar"], HostRun.Rows(run.Run("click Big")));
            Assert.Equal(["Moon Gar"], HostRun.Rows(run.Run("click Uncaught")));
            run.Run("click Common");
            Assert.Equal(["Dusk Carp", "Glass Eel", "Tidewhisper"], HostRun.Rows(run.Run("click Hide always-available")));
            Assert.Empty(HostRun.Rows(run.Run("input ##search Sand")));
            // "Sand" matches no fish name, but once Bait is chosen the same text matches Glass Eel
            // through its bait.
            Assert.Equal(["Glass Eel"], HostRun.Rows(run.Run("click Bait")));
            // Clearing the search brings back every row the other filters allow.
            run.Run("input ##search ");
            Assert.Equal(["Glass Eel", "Tidewhisper"], HostRun.Rows(run.Run("click ARR")));
            Assert.Equal(["Tidewhisper"], HostRun.Rows(run.Run("click Patches", "click 3.1")));
        }

        // A new host on the same folder draws the same single row and "Bait v", so filters and the
        // search mode are kept in settings.
        using var again = new HostRun(config);
        var printed = again.Run("/carpart", "draw");
        Assert.Equal(["Tidewhisper"], HostRun.Rows(printed));
        Assert.Contains("Bait v", printed);
    }

    [Fact]
    public void CopiesTheCaughtIdsToTheClipboard()
    {
        using var run = new HostRun();
        var printed = run.Run("caught 40004 40001 50001", "/carpart", "click Copy JSON to clipboard", "clipboard");

        Assert.Contains("[chat] [CarbunclePartner] Copied 3 caught fish to the clipboard.", printed);
        // The ids come out sorted: 40004 40001 50001 is copied as [40001,40004,50001]; it ends the
        // output because clipboard is the last command.
        Assert.EndsWith("[40001,40004,50001]\n", printed);
    }
}
