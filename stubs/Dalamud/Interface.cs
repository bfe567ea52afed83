// Stand-in for Dalamud's interface layer (UiBuilder, icons, windowing, ImRaii) over the text ImGui of ImGui.cs.
using System.Numerics;
using Dalamud.Bindings.ImGui;

namespace Dalamud.Interface
{
    public interface IUiBuilder
    {
        event Action Draw;
        event Action OpenMainUi;
    }

    public sealed class UiBuilder : IUiBuilder
    {
        /// <summary>
        /// This is a fixed handle that stands for no loaded font; ImGui.Put compares against it to
        /// print a one-character glyph as its icon's name.
        /// </summary>
        public static ImFontPtr IconFont { get; } = new(1);

        public event Action? Draw;
        public event Action? OpenMainUi;

        /// <summary>One frame: the lines that every open window drew.</summary>
        public List<string> DrawFrame()
        {
            ImGui.NewFrame();
            Draw?.Invoke();
            return ImGui.EndFrame();
        }

        public void OpenMain() => OpenMainUi?.Invoke();
    }

    public enum FontAwesomeIcon { Check = 0xF00C, Times = 0xF00D }

    public static class FontAwesomeExtensions
    {
        public static string ToIconString(this FontAwesomeIcon icon) => ((char)icon).ToString();
    }
}

namespace Dalamud.Interface.Windowing
{
    public abstract class Window(string name)
    {
        public string WindowName { get; } = name;
        public bool IsOpen { get; set; }
        public Vector2? Size { get; set; }
        public ImGuiCond SizeCondition { get; set; }
        public WindowSizeConstraints? SizeConstraints { get; set; }

        public abstract void Draw();
        public void Toggle() => IsOpen = !IsOpen;

        public struct WindowSizeConstraints
        {
            public Vector2 MinimumSize { get; set; }
            public Vector2 MaximumSize { get; set; }
        }
    }

    public sealed class WindowSystem(string? imNamespace = null)
    {
        private readonly List<Window> windows = new();

        public string? Namespace { get; } = imNamespace;

        public void AddWindow(Window window) => windows.Add(window);
        public void RemoveAllWindows() => windows.Clear();

        public void Draw()
        {
            // Windows are drawn with no size, condition or constraints applied, although Dalamud's
            // WindowSystem applies Size, SizeCondition and SizeConstraints before it draws.
            foreach (var window in windows.Where(w => w.IsOpen))
            {
                ImGui.Begin(window.WindowName);
                window.Draw();
                ImGui.End();
            }
        }
    }
}

namespace Dalamud.Interface.Utility.Raii
{
    public static class ImRaii
    {
        public sealed class EndObject(bool success, Action end) : IDisposable
        {
            public bool Success { get; } = success;
            public void Dispose() => end();
            public static implicit operator bool(EndObject obj) => obj.Success;
        }

        public static EndObject Combo(string label, string previewValue) => new(ImGui.BeginCombo(label, previewValue), ImGui.EndCombo);

        public static EndObject Table(string table, int numColumns, ImGuiTableFlags flags = ImGuiTableFlags.None)
            => new(ImGui.BeginTable(table, numColumns, flags), ImGui.EndTable);

        public static IDisposable Disabled(bool disabled = true)
        {
            ImGui.BeginDisabled(disabled);
            return new EndObject(true, ImGui.EndDisabled);
        }

        public static IDisposable PushFont(ImFontPtr font)
        {
            ImGui.PushFont(font);
            return new EndObject(true, ImGui.PopFont);
        }
    }
}
