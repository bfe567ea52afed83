/*
 * Detects the GatherBuddy Reborn plugin and exports fish into it as a new auto-gather list, using
 * only IPC and reflection. IsAvailable polls a version IPC function and caches the answer for five
 * seconds. Export finds the live GatherBuddy instance through FindGbrInstance and resolves each
 * item id through GatherBuddy's fish dictionary. It then builds an AutoGatherList by reflection
 * and hands it to the lists manager. Each lookup that fails throws, and Export turns any such
 * error into a null result after logging it to gbr-export.log and the plugin log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Dalamud.Plugin;

namespace CarbunclePartner.Integration;

/// <summary>
/// Detects and talks to GatherBuddy Reborn (soft dependency).
///
/// The GatherBuddy.GatherBuddy instance is located by reflection over Dalamud's
/// PluginManager installed plugins, matched by internal name.
/// </summary>
public static class GbrExport
{
    /// <summary>
    /// All covers public and non-public, instance and static members, so the same flags reach
    /// private fields and static properties.
    /// </summary>
    const string GbrInternalName = "GatherBuddyReborn";
    const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    /// <summary>
    /// lastCheck starts at -5000, so the first call always polls: TickCount64 minus -5000 is at
    /// least 5000.
    /// </summary>
    static bool lastAvailable;
    static long lastCheck = -5000;

    /// <summary>True when the GBR IPC provider is registered. Cached for 5 seconds.</summary>
    public static bool IsAvailable()
    {
        // Within 5000 ms of the last poll the cached answer is returned. For example, a call at
        // tick 12000 after a poll at tick 9000 reuses it.
        if (Environment.TickCount64 - lastCheck < 5000)
            return lastAvailable;
        lastCheck = Environment.TickCount64;
        var wasAvailable = lastAvailable;
        try
        {
            // Any version of 1 or higher counts as available. A call that throws, such as when the
            // provider is not registered, counts as unavailable.
            lastAvailable = Service.PluginInterface
                .GetIpcSubscriber<int>("GatherBuddyReborn.Version").InvokeFunc() >= 1;
        }
        catch (Exception e)
        {
            lastAvailable = false;
            // The exception is logged only when availability was just lost. The transition line
            // below is logged on every change in either direction.
            if (wasAvailable)
                Log($"detection lost: {e.GetType().Name}: {e.Message}");
        }
        if (lastAvailable != wasAvailable)
            Log(lastAvailable ? "GatherBuddyReborn detected" : "GatherBuddyReborn not detected");
        return lastAvailable;
    }

    /// <summary>
    /// Creates an AutoGather list (visible in GBR's auto-gather window) containing the
    /// given fish. Returns (added, skippedUnknownToGbr), or null on failure.
    /// </summary>
    public static (int Added, int Skipped)? Export(IReadOnlyList<(uint ItemId, string Name)> fish, string listName)
    {
        try
        {
            var instance = FindGbrInstance()
                ?? throw new Exception("GatherBuddyReborn plugin instance not found");
            var t = instance.GetType();

            var mgr = GetFieldOrProperty(instance, t, "AutoGatherListsManager")
                ?? throw new Exception("AutoGatherListsManager not found on the GatherBuddy instance");

            // GatherBuddy.GameData.Fishes is a dictionary of every fish GBR knows.
            var gameData = t.GetProperty("GameData", All)?.GetValue(null)
                ?? throw new Exception("GatherBuddy.GameData not readable");
            // Fishes is looked up on GameData's runtime type, and only its TryGetValue method is
            // used afterwards.
            var fishes = GetFieldOrProperty(gameData, gameData.GetType(), "Fishes")
                ?? throw new Exception("GameData.Fishes not readable");
            var tryGetValue = fishes.GetType().GetMethod("TryGetValue", All)
                ?? throw new Exception("Fishes.TryGetValue not found");

            // The list type is resolved by full name from the same assembly that defines the lists
            // manager.
            var listType = mgr.GetType().Assembly.GetType("GatherBuddy.AutoGather.Lists.AutoGatherList")
                ?? throw new Exception("AutoGatherList type not found");
            var newList = Activator.CreateInstance(listType)
                ?? throw new Exception("AutoGatherList construction failed");
            // If either property is absent, the null-forgiving call throws, and Export returns
            // null through the catch.
            listType.GetProperty("Name", All)!.SetValue(newList, listName);
            listType.GetProperty("Description", All)!.SetValue(newList,
                "Uncaught fish exported from CarbunclePartner");
            var listAdd = listType.GetMethod("Add", All)
                ?? throw new Exception("AutoGatherList.Add not found");

            var added = 0;
            var skipped = new List<(uint ItemId, string Name)>();
            foreach (var (itemId, name) in fish)
            {
                // After Invoke, the out parameter of TryGetValue is read back from args[1].
                var args = new object?[] { itemId, null };
                var found = (bool)tryGetValue.Invoke(fishes, args)!;
                if (found && args[1] is { } gbrFish)
                {
                    // Each fish known to GBR is added once, with the unsigned value 1 as the
                    // second argument.
                    listAdd.Invoke(newList, new object[] { gbrFish, 1u });
                    added++;
                }
                else
                {
                    skipped.Add((itemId, name));
                }
            }
            // When no fish matched, the list is never handed to the manager, and Export returns
            // null through the catch.
            if (added == 0)
                throw new Exception("none of the fish were known to GatherBuddyReborn");

            var addList = mgr.GetType().GetMethod("AddList", All)
                ?? throw new Exception("AutoGatherListsManager.AddList not found");
            // The list is registered with the manager only here, after all fish have been added,
            // and null is passed as the second argument.
            addList.Invoke(mgr, new object?[] { newList, null });

            // Skipped fish are listed by name and id in the log line, and only their count is
            // returned with the added count.
            Log($"exported {added} fish to list \"{listName}\"" +
                (skipped.Count > 0 ? $"; skipped {skipped.Count} unknown to GBR: {string.Join(", ", skipped.Select(s => $"{s.Name} ({s.ItemId})"))}" : string.Empty));
            return (added, skipped.Count);
        }
        catch (Exception e)
        {
            // The full exception text is logged, including any inner exception from a reflected
            // call, while the caller sees only null.
            Log($"export FAILED: {e.Message}\n{e}");
            return null;
        }
    }

    /// <summary>
    /// Locates GatherBuddy.GatherBuddy by enumerating Dalamud's installed plugins and
    /// reading the plugin instance from the matching entry, loaded entries first.
    /// </summary>
    static object? FindGbrInstance()
    {
        // Reaches Dalamud internals: the PluginManager is taken from the static Get of the generic
        // Service container, and its InstalledPlugins enumerable is read.
        var dalamudAsm = typeof(IDalamudPluginInterface).Assembly;
        var svcType = dalamudAsm.GetType("Dalamud.Service`1")
            ?? throw new Exception("Dalamud.Service`1 not found");
        var pmType = dalamudAsm.GetType("Dalamud.Plugin.Internal.PluginManager")
            ?? throw new Exception("Dalamud PluginManager type not found");
        var pm = svcType.MakeGenericType(pmType).GetMethod("Get", BindingFlags.Public | BindingFlags.Static)?
                     .Invoke(null, null)
                 ?? throw new Exception("PluginManager service not resolvable");
        var installed = pm.GetType().GetProperty("InstalledPlugins", All)?.GetValue(pm) as IEnumerable
                        ?? throw new Exception("InstalledPlugins not readable");

        var matches = new List<object>();
        foreach (var ip in installed)
        {
            // Internal names are compared case-insensitively, and an entry without a readable
            // string name never matches.
            if (string.Equals(GetFieldOrProperty(ip, ip.GetType(), "InternalName") as string,
                              GbrInternalName, StringComparison.OrdinalIgnoreCase))
            {
                matches.Add(ip);
            }
        }

        // Loaded entries are tried first, because ordering a bool descending puts true before
        // false. Entries without a readable IsLoaded value sort as not loaded.
        foreach (var ip in matches.OrderByDescending(ip =>
                     GetFieldOrProperty(ip, ip.GetType(), "IsLoaded") is bool loaded && loaded))
        {
            // Several member names are probed on each entry, and only a value whose runtime type
            // is exactly GatherBuddy.GatherBuddy is accepted.
            foreach (var name in new[] { "instance", "Instance", "pluginInstance", "Plugin" })
            {
                var candidate = GetFieldOrProperty(ip, ip.GetType(), name);
                if (candidate?.GetType().FullName == "GatherBuddy.GatherBuddy")
                    return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Walks from the given type up through its base types, so private members declared on a base
    /// class are found. At each level a field wins over a property, and indexed properties are
    /// skipped. Returns null when nothing matches, which callers cannot tell apart from a member
    /// that holds null.
    /// </summary>
    static object? GetFieldOrProperty(object obj, Type type, string name)
    {
        for (var current = type; current != null; current = current.BaseType)
        {
            var field = current.GetField(name, All);
            if (field != null)
                return field.GetValue(obj);
            var prop = current.GetProperty(name, All);
            if (prop != null && prop.GetIndexParameters().Length == 0)
                return prop.GetValue(obj);
        }
        return null;
    }

    /// <summary>
    /// Appends a timestamped line to gbr-export.log and ignores file errors, then writes the
    /// message to the plugin log as well.
    /// </summary>
    static void Log(string message)
    {
        try
        {
            var path = Path.Combine(Service.PluginInterface.GetPluginConfigDirectory(), "gbr-export.log");
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
            // best-effort
        }
        Service.Log.Information("[GbrExport] " + message);
    }
}
