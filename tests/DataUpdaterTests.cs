namespace CarbunclePartner.Tests;

public class DataUpdaterTests
{
    /// <summary>
    /// The url goes into the JSON property unescaped, so it must hold no quotes or backslashes.
    /// </summary>
    private static HostRun StartWithDataUrl(string url) => new(HostRun.NewConfig($"\"DataBaseUrl\":\"{url}\""));

    private static string UpdateAndWait(HostRun run)
    {
        run.Run("/carpart", "click Update data");
        // Draws up to 100 times, 100 ms apart (about ten seconds), then returns the last draw
        // whether or not the update finished, so a stuck update fails the assertions instead of
        // hanging the test.
        for (var i = 0; i < 100 && run.Run("draw").Contains("Updating data..."); i++)
            Thread.Sleep(100);
        return run.Run("draw");
    }

    [Fact]
    public void UpdateFromTheDataServerReplacesTheCatalogAndIsCached()
    {
        using var server = new DataServer();
        string config;
        using (var run = StartWithDataUrl(server.Url))
        {
            config = run.Config;
            var printed = UpdateAndWait(run);

            Assert.Contains("Cinder Pike", HostRun.Rows(printed));
            Assert.Contains($"data from {DateTime.Now:yyyy-MM-dd}", printed);
            // The updater marks the cache with schema "2"; MainWindowTests writes the same value
            // to make a cache count as current.
            Assert.Equal("2", File.ReadAllText(Path.Combine(run.PluginDir, "datacache", "schema.txt")));
            Assert.True(File.Exists(Path.Combine(run.PluginDir, "datacache", "gbr", "Fish.dat")));
        }

        // A second host on the same config folder, with no update clicked, must list a fish from
        // the downloaded data, so its catalog comes from the cache.
        using var again = new HostRun(config);
        Assert.Contains("Frost Smelt", HostRun.Rows(again.Run("/carpart", "draw")));
    }

    [Fact]
    public void FailedUpdateKeepsTheCacheAndTheCatalog()
    {
        string deadUrl;
        // Disposing the server at once frees its loopback port, so requests to deadUrl fail.
        using (var server = new DataServer())
            deadUrl = server.Url;
        using var run = StartWithDataUrl(deadUrl);
        // The cache holds only a fishData.json of "{}" and no schema.txt; afterwards the folder
        // must still hold just that file.
        var cache = Directory.CreateDirectory(Path.Combine(run.PluginDir, "datacache")).FullName;
        File.WriteAllText(Path.Combine(cache, "fishData.json"), "{}");

        var printed = UpdateAndWait(run);

        Assert.Contains("Update failed:", printed);
        Assert.Contains("Silver Minnow", HostRun.Rows(printed));
        Assert.Equal(["fishData.json"], Directory.GetFiles(cache).Select(Path.GetFileName));
    }

    [Fact]
    public void WithoutAnAddressNothingIsDownloaded()
    {
        using var run = new HostRun();
        var printed = run.Run("/carpart", "click Update data", "draw");

        Assert.Contains("No data address set", printed);
        // Reporting the missing address must not even create the datacache folder.
        Assert.False(Directory.Exists(Path.Combine(run.PluginDir, "datacache")));
    }
}
