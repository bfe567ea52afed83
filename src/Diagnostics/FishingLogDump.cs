/*
 * Writes diagnostic dumps of the Fishing Log addon to text files in the plugin config directory
 * and reports the outcome in chat and the plugin log. Dump starts a dump of the "FishingNote"
 * addon. Write handles the file output. Describe renders a single AtkValue as a short label tagged
 * with its type.
 */
using System;
using System.IO;
using Dalamud.Memory;
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace CarbunclePartner.Diagnostics;

/// <summary>
/// Diagnostic: dumps the Fishing Log addon (FishingNote) to a text file in the plugin
/// config directory.
/// </summary>
public static unsafe partial class FishingLogDump
{
    public static void Dump()
    {
        DumpAddon("FishingNote");
    }

    static void Write(string fileName, string content)
    {
        // Any failure while building the path or writing the file is reported to chat and the log,
        // so a dump error does not propagate to the caller.
        try
        {
            var path = Path.Combine(Service.PluginInterface.GetPluginConfigDirectory(), fileName);
            File.WriteAllText(path, content);
            Service.ChatGui.Print("[CarbunclePartner] Wrote " + path);
            Service.Log.Information("Wrote " + path);
        }
        catch (Exception e)
        {
            Service.Log.Error(e, "Dump write failed");
            Service.ChatGui.PrintError("[CarbunclePartner] Dump failed: " + e.Message);
        }
    }

    static string Describe(AtkValue* v)
    {
        switch (v->Type)
        {
            case AtkValueType.Int:
                return $"Int {v->Int}";
            case AtkValueType.UInt:
                return $"UInt {v->UInt}";
            case AtkValueType.Bool:
                return $"Bool {v->Bool}";
            case AtkValueType.Float:
                return $"Float {v->Float}";
            case AtkValueType.String:
            case AtkValueType.ManagedString:
            case AtkValueType.String8:
                try
                {
                    // All three string kinds are read as a null-terminated SeString from the
                    // value's string pointer. A bad pointer or undecodable text yields "Str
                    // <unreadable>" instead of an exception.
                    return "Str \"" + MemoryHelper.ReadSeStringNullTerminated((nint)(byte*)v->String).TextValue + "\"";
                }
                catch
                {
                    return "Str <unreadable>";
                }
            // Any other type prints just its enum name, without its payload.
            default:
                return v->Type.ToString();
        }
    }
}
