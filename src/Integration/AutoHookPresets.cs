using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CarbunclePartner.Data;
using Dalamud.Plugin.Services;
using Newtonsoft.Json.Linq;

namespace CarbunclePartner.Integration;

/// <summary>The preset names AutoHook will cast against, read from its config file.</summary>
public static class AutoHookPresets
{
    private static HashSet<string> names = new(StringComparer.Ordinal);
    /// <summary>
    /// Negative starting values make the first call to each check run at once, since the tick count
    /// is well past them.
    /// </summary>
    private static long lastCheck = -3000, availCheck = -5000;
    private static DateTime lastWrite;
    private static bool hasConfig, available;

    /// <summary>AutoHook is installed and answering - cached five seconds.</summary>
    public static bool IsAvailable()
    {
        // Any exception from the call, including when no such IPC provider is registered, counts
        // as unavailable; the result is reused for five seconds.
        if (Environment.TickCount64 - availCheck < 5000) return available;
        availCheck = Environment.TickCount64;
        try
        {
            Service.PluginInterface.GetIpcSubscriber<bool>("AutoHook.GetPluginState").InvokeFunc();
            available = true;
        }
        catch
        {
            available = false;
        }
        return available;
    }

    /// <summary>True when AutoHook's config file exists.</summary>
    public static bool ConfigPresent()
    {
        Refresh();
        return hasConfig;
    }

    /// <summary>Whether AutoHook holds a preset this fish would cast with - the plain name, or the <c>_Predators</c> half when it eats.</summary>
    public static bool HasPresetFor(uint itemId, bool hasPredators)
    {
        Refresh();
        // Presets are named by the fish's item id as a decimal string, optionally with the
        // "_Predators" suffix.
        if (names.Contains(itemId.ToString())) return true;
        return hasPredators && names.Contains(itemId + "_Predators");
    }

    private static void Refresh()
    {
        // Rescan at most every three seconds, and only when the file has changed.
        if (Environment.TickCount64 - lastCheck < 3000) return;
        lastCheck = Environment.TickCount64;

        try
        {
            // AutoHook.json sits in the parent of our config directory.
            var path = Path.Combine(Service.PluginInterface.ConfigDirectory.Parent!.FullName, "AutoHook.json");
            var info = new FileInfo(path);

            hasConfig = info.Exists;
            // A missing file clears the names, so stale presets are not reported after the config
            // is removed.
            if (!info.Exists) { names = new HashSet<string>(StringComparer.Ordinal); return; }
            // Same write time as the last scan means the cached names still hold; lastWrite only
            // advances after the file exists.
            if (info.LastWriteTimeUtc == lastWrite) return;
            lastWrite = info.LastWriteTimeUtc;

            // Each preset under HookPresets.CustomPresets carries its "PresetName".
            names = (JObject.Parse(File.ReadAllText(path))["HookPresets"]?["CustomPresets"] as JArray)
                ?.Select(p => p?["PresetName"]?.Value<string>())
                .Where(n => !string.IsNullOrEmpty(n)).Select(n => n!)
                .ToHashSet(StringComparer.Ordinal) ?? new HashSet<string>(StringComparer.Ordinal);

            Service.Log.Information($"AutoHook presets scanned: {names.Count} names.");
        }
        catch (Exception e)
        {
            // On a parse failure the previous names are kept, and lastWrite was already advanced,
            // so the same file is not reparsed until it changes.
            Service.Log.Warning("AutoHook preset scan failed: " + e.Message);
        }
    }
}
