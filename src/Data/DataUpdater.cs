using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace CarbunclePartner.Data;

/// <summary>
/// Downloads newer fish data into the datacache folder that FishCatalog.Load reads, then reloads the catalog.
/// </summary>
public sealed class DataUpdater
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private volatile bool running;

    public bool Running => running;

    /// <summary>Empty when there is nothing to say; the main window then shows the last update's date.</summary>
    public string Status { get; private set; } = string.Empty;

    public void Run(Plugin plugin)
    {
        if (running)
            return;
        var baseUrl = plugin.Configuration.DataBaseUrl.TrimEnd('/');
        if (baseUrl.Length == 0)
        {
            Status = "No data address set (DataBaseUrl).";
            return;
        }

        running = true;
        Status = "Downloading fish data...";
        Task.Run(async () =>
        {
            try
            {
                await Update(plugin, baseUrl);
                Status = string.Empty;
            }
            catch (Exception e)
            {
                Service.Log.Error(e, "Data update failed");
                Status = $"Update failed: {e.Message}";
            }
            finally
            {
                running = false;
            }
        });
    }

    private static async Task Update(Plugin plugin, string baseUrl)
    {
        // Everything lands in a staging folder first, so a failed download leaves datacache/ as it was.
        var cache = Path.Combine(Service.PluginInterface.GetPluginConfigDirectory(), "datacache");
        var staging = cache + ".new";
        if (Directory.Exists(staging))
            Directory.Delete(staging, true);
        Directory.CreateDirectory(Path.Combine(staging, "gbr"));

        var bundledGbr = Path.Combine(Service.PluginInterface.AssemblyLocation.Directory!.FullName, "Data", "gbr");
        var files = new List<string> { "fishData.json", "fishInfo.json" };
        files.AddRange(Directory.GetFiles(bundledGbr, "*.dat").Select(f => "gbr/" + Path.GetFileName(f)));
        foreach (var file in files)
            await File.WriteAllBytesAsync(Path.Combine(staging, file), await Http.GetByteArrayAsync($"{baseUrl}/{file}"));
        await File.WriteAllTextAsync(Path.Combine(staging, "schema.txt"), FishCatalog.CacheSchema.ToString());

        if (Directory.Exists(cache))
            Directory.Delete(cache, true);
        Directory.Move(staging, cache);

        plugin.Configuration.LastDataUpdate = DateTime.Now;
        plugin.Configuration.Save();
        plugin.Catalog = FishCatalog.Load();
    }
}
