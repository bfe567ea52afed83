// Stand-in for Dalamud, the game's plug-in framework: the plug-in interface, its services, IPC, commands and the
// addon lifecycle, as the plug-in sees them. The Dalamud.StandIn classes are what the stand-in host runs them with:
// log and chat lines go to a writer, the config lives in a folder, the game data comes from a JSON file.
using System.Reflection;
using Dalamud.Configuration;
using Dalamud.Game.Addon.Lifecycle;
using Dalamud.Game.Addon.Lifecycle.AddonArgTypes;
using Dalamud.Game.Command;
using Dalamud.Game.NativeWrapper;
using Dalamud.Interface;
using Dalamud.IoC;
using Dalamud.Plugin;
using Dalamud.Plugin.Internal.Types;
using Dalamud.Plugin.Ipc;
using Dalamud.Plugin.Ipc.Exceptions;
using Dalamud.Plugin.Services;
using Lumina.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Dalamud
{
    /// <summary>Dalamud's own services, one instance each.</summary>
    public static class Service<T> where T : class
    {
        private static T? instance;

        public static T Get() => instance ?? throw new InvalidOperationException($"{typeof(T).Name} is not provided");
        public static void Provide(T value) => instance = value;
    }
}

namespace Dalamud.Configuration
{
    public interface IPluginConfiguration
    {
        int Version { get; set; }
    }
}

namespace Dalamud.IoC
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class PluginServiceAttribute : Attribute;
}

namespace Dalamud.Plugin
{
    public interface IDalamudPlugin : IDisposable;

    public interface IDalamudPluginInterface
    {
        FileInfo AssemblyLocation { get; }
        DirectoryInfo ConfigDirectory { get; }
        IUiBuilder UiBuilder { get; }
        string GetPluginConfigDirectory();
        IPluginConfiguration? GetPluginConfig();
        void SavePluginConfig(IPluginConfiguration? currentConfig);
        T? Create<T>(params object[] scopedObjects) where T : class;
        ICallGateProvider<TRet> GetIpcProvider<TRet>(string name);
        ICallGateSubscriber<TRet> GetIpcSubscriber<TRet>(string name);
    }
}

namespace Dalamud.Plugin.Ipc
{
    public interface ICallGateSubscriber<TRet>
    {
        TRet InvokeFunc();
    }

    public interface ICallGateProvider<TRet>
    {
        void RegisterFunc(Func<TRet> func);
        void UnregisterFunc();
    }

    /// <summary>One named gate: what a provider registered, called by subscribers.</summary>
    internal sealed class CallGate<TRet>(string name, Dictionary<string, Delegate> registry)
        : ICallGateSubscriber<TRet>, ICallGateProvider<TRet>
    {
        public TRet InvokeFunc() => registry.TryGetValue(name, out var func) && func is Func<TRet> typed
            ? typed()
            : throw new IpcNotReadyError(name);

        public void RegisterFunc(Func<TRet> func) => registry[name] = func;
        public void UnregisterFunc() => registry.Remove(name);
    }
}

namespace Dalamud.Plugin.Ipc.Exceptions
{
    public sealed class IpcNotReadyError(string name) : Exception($"IPC method {name} was not registered yet");
}

namespace Dalamud.Plugin.Internal
{
    public sealed class PluginManager
    {
        public List<LocalPlugin> InstalledPlugins { get; } = new();
    }
}

namespace Dalamud.Plugin.Internal.Types
{
    public sealed class LocalPlugin(string internalName, IDalamudPlugin? instance)
    {
        private readonly IDalamudPlugin? instance = instance;

        public string InternalName { get; } = internalName;
        public bool IsLoaded => instance != null;
    }
}

namespace Dalamud.Plugin.Services
{
    public interface IPluginLog
    {
        void Information(string messageTemplate, params object[] values);
        void Warning(string messageTemplate, params object[] values);
        void Error(Exception? exception, string messageTemplate, params object[] values);
    }

    public interface IChatGui
    {
        void Print(string message, string? messageTag = null, ushort? tagColor = null);
        void PrintError(string message, string? messageTag = null, ushort? tagColor = null);
    }

    public interface IDataManager
    {
        ExcelSheet<T> GetExcelSheet<T>() where T : class, IExcelRow;
    }

    public interface IAddonLifecycle
    {
        delegate void AddonEventDelegate(AddonEvent type, AddonArgs args);

        void RegisterListener(AddonEvent eventType, string addonName, AddonEventDelegate handler);
        void UnregisterListener(params AddonEventDelegate[] handlers);
    }

    public interface IGameGui
    {
        ulong HoveredItem { get; set; }
        AtkUnitBasePtr GetAddonByName(string name, int index = 1);
    }

    public interface ICommandManager
    {
        bool AddHandler(string command, CommandInfo info);
        bool RemoveHandler(string command);
        bool ProcessCommand(string content);
    }
}

namespace Dalamud.Game.Command
{
    public interface IReadOnlyCommandInfo
    {
        delegate void HandlerDelegate(string command, string arguments);
    }

    public sealed class CommandInfo(IReadOnlyCommandInfo.HandlerDelegate handler) : IReadOnlyCommandInfo
    {
        public IReadOnlyCommandInfo.HandlerDelegate Handler { get; } = handler;
        public string HelpMessage { get; init; } = string.Empty;
    }
}

namespace Dalamud.Game.NativeWrapper
{
    public readonly record struct AtkUnitBasePtr(nint Address);
}

namespace Dalamud.Game.Addon.Lifecycle
{
    public enum AddonEvent { PreSetup, PostSetup, PreRequestedUpdate, PostRequestedUpdate, PreFinalize }
}

namespace Dalamud.Game.Addon.Lifecycle.AddonArgTypes
{
    public abstract class AddonArgs
    {
        public AtkUnitBasePtr Addon { get; init; }
    }

    public sealed class AddonRequestedUpdateArgs : AddonArgs;
}

namespace Dalamud.StandIn
{
    public sealed class PluginLog(TextWriter output) : IPluginLog
    {
        public void Information(string messageTemplate, params object[] values) => output.WriteLine($"[log] {messageTemplate}");
        public void Warning(string messageTemplate, params object[] values) => output.WriteLine($"[log warning] {messageTemplate}");
        public void Error(Exception? exception, string messageTemplate, params object[] values)
            => output.WriteLine($"[log error] {messageTemplate}: {exception?.GetType().Name}: {exception?.Message}");
    }

    public sealed class ChatGui(TextWriter output) : IChatGui
    {
        public void Print(string message, string? messageTag = null, ushort? tagColor = null) => output.WriteLine($"[chat] {message}");
        public void PrintError(string message, string? messageTag = null, ushort? tagColor = null) => output.WriteLine($"[chat error] {message}");
    }

    public sealed class DataManager(string gameDataPath) : IDataManager
    {
        public ExcelModule Excel { get; } = new(gameDataPath);
        public ExcelSheet<T> GetExcelSheet<T>() where T : class, IExcelRow => Excel.GetSheet<T>();
    }

    public sealed class AddonLifecycle : IAddonLifecycle
    {
        private readonly List<(AddonEvent Type, string Addon, IAddonLifecycle.AddonEventDelegate Handler)> listeners = new();

        public void RegisterListener(AddonEvent eventType, string addonName, IAddonLifecycle.AddonEventDelegate handler)
            => listeners.Add((eventType, addonName, handler));

        public void UnregisterListener(params IAddonLifecycle.AddonEventDelegate[] handlers)
            => listeners.RemoveAll(l => handlers.Contains(l.Handler));

        /// <summary>The game's side: calls every listener of this event and addon.</summary>
        public void Fire(AddonEvent eventType, string addonName, nint addon)
        {
            var args = new AddonRequestedUpdateArgs { Addon = new AtkUnitBasePtr(addon) };
            foreach (var listener in listeners.Where(l => l.Type == eventType && l.Addon == addonName).ToList())
                listener.Handler(eventType, args);
        }
    }

    public sealed class GameGui : IGameGui
    {
        /// <summary>The addons open now, by name.</summary>
        public Dictionary<string, nint> OpenAddons { get; } = new();
        public ulong HoveredItem { get; set; }

        public AtkUnitBasePtr GetAddonByName(string name, int index = 1)
            => new(OpenAddons.TryGetValue(name, out var address) ? address : 0);
    }

    public sealed class CommandManager : ICommandManager
    {
        private readonly Dictionary<string, CommandInfo> handlers = new();

        public bool AddHandler(string command, CommandInfo info) => handlers.TryAdd(command, info);
        public bool RemoveHandler(string command) => handlers.Remove(command);

        public bool ProcessCommand(string content)
        {
            var space = content.IndexOf(' ');
            var command = space < 0 ? content : content[..space];
            if (!handlers.TryGetValue(command, out var info)) return false;
            info.Handler(command, space < 0 ? string.Empty : content[(space + 1)..].Trim());
            return true;
        }
    }

    /// <summary>The plug-in's view of Dalamud, over a config folder: its settings are CONFIG/NAME.json and its
    /// own folder CONFIG/NAME.</summary>
    public sealed class DalamudPluginInterface : IDalamudPluginInterface
    {
        private readonly Assembly pluginAssembly;
        private readonly string configFile;
        private readonly Dictionary<Type, object> services;
        private readonly Dictionary<string, Delegate> ipc = new();

        public DalamudPluginInterface(Assembly pluginAssembly, string configRoot, IEnumerable<object> services)
        {
            this.pluginAssembly = pluginAssembly;
            var name = pluginAssembly.GetName().Name!;
            configFile = Path.Combine(configRoot, name + ".json");
            ConfigDirectory = Directory.CreateDirectory(Path.Combine(configRoot, name));
            AssemblyLocation = new FileInfo(pluginAssembly.Location);
            this.services = new() { [typeof(IDalamudPluginInterface)] = this, [typeof(IUiBuilder)] = UiBuilder };
            foreach (var service in services)
                foreach (var type in service.GetType().GetInterfaces())
                    this.services[type] = service;
        }

        public FileInfo AssemblyLocation { get; }
        public DirectoryInfo ConfigDirectory { get; }
        public UiBuilder UiBuilder { get; } = new();
        IUiBuilder IDalamudPluginInterface.UiBuilder => UiBuilder;

        public string GetPluginConfigDirectory() => ConfigDirectory.FullName;

        public IPluginConfiguration? GetPluginConfig()
            => File.Exists(configFile)
                ? JsonConvert.DeserializeObject<IPluginConfiguration>(File.ReadAllText(configFile), JsonSettings())
                : null;

        public void SavePluginConfig(IPluginConfiguration? currentConfig)
            => File.WriteAllText(configFile, JsonConvert.SerializeObject(currentConfig, Formatting.Indented, JsonSettings()));

        /// <summary>Makes a T and fills its [PluginService] properties, static ones included.</summary>
        public T? Create<T>(params object[] scopedObjects) where T : class
        {
            var instance = (T)Activator.CreateInstance(typeof(T), true)!;
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            foreach (var prop in typeof(T).GetProperties(all).Where(p => p.IsDefined(typeof(PluginServiceAttribute))))
                prop.SetValue(prop.GetMethod!.IsStatic ? null : instance, services[prop.PropertyType]);
            return instance;
        }

        public ICallGateProvider<TRet> GetIpcProvider<TRet>(string name) => new CallGate<TRet>(name, ipc);
        public ICallGateSubscriber<TRet> GetIpcSubscriber<TRet>(string name) => new CallGate<TRet>(name, ipc);

        // The settings name their type, which is looked up in the plug-in's own assembly.
        private JsonSerializerSettings JsonSettings() => new()
        {
            TypeNameHandling = TypeNameHandling.Objects,
            TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
            SerializationBinder = new PluginBinder(pluginAssembly),
        };

        private sealed class PluginBinder(Assembly plugin) : DefaultSerializationBinder
        {
            public override Type BindToType(string? assemblyName, string typeName)
                => assemblyName == plugin.GetName().Name ? plugin.GetType(typeName, true)! : base.BindToType(assemblyName, typeName);
        }
    }
}
