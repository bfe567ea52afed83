// Stand-in for Dalamud.Bindings.ImGui, the renderer's immediate-mode UI: it draws to text. Each widget is a line
// (SameLine joins), labels lose their ##id, a combo lists its items, a table prints a row a line. The host queues a
// click on a label or text for an input id; in the next frame the first widget that matches takes it.
using System.Numerics;
using System.Text;
using Dalamud.Interface;

namespace Dalamud.Bindings.ImGui
{
    public readonly record struct ImFontPtr(nint Handle);

    public enum ImGuiCond { None = 0, Always = 1, Once = 2, FirstUseEver = 4, Appearing = 8 }

    [Flags]
    public enum ImGuiTableFlags
    {
        None = 0, Resizable = 1 << 0, RowBg = 1 << 6, BordersInnerV = 1 << 9, SizingStretchProp = 4 << 13, ScrollY = 1 << 25,
    }

    [Flags]
    public enum ImGuiTableColumnFlags { None = 0, DefaultSort = 1 << 1, WidthFixed = 1 << 4 }

    [Flags]
    public enum ImGuiHoveredFlags { None = 0, AllowWhenDisabled = 1 << 10 }

    public static class ImGui
    {
        private static readonly List<string> Lines = new();
        private static readonly HashSet<string> OpenHeaders = new();
        private static StringBuilder? line;
        private static bool sameLine, inCombo;
        private static int disabled, tableColumns, tableColumn;
        private static readonly List<string> TableHeaders = new();
        private static ImFontPtr font;
        private static string? pendingClick;
        private static (string Id, string Text)? pendingInput;
        private static string clipboard = string.Empty;

        /// <summary>Where the host rests the mouse.</summary>
        public static Vector2 MousePosition { get; set; }

        public static void QueueClick(string label) => pendingClick = label;
        public static void QueueInput(string id, string text) => pendingInput = (id, text);

        /// <summary>A fresh UI state: no open headers, no queued input, an empty clipboard.</summary>
        public static void CreateContext()
        {
            OpenHeaders.Clear();
            pendingClick = null;
            pendingInput = null;
            clipboard = string.Empty;
            MousePosition = default;
        }

        public static void NewFrame()
        {
            Lines.Clear();
            line = null;
            sameLine = inCombo = false;
            disabled = 0;
        }

        public static List<string> EndFrame()
        {
            Flush();
            pendingClick = null;
            pendingInput = null;
            return new List<string>(Lines);
        }

        public static void Begin(string name)
        {
            Put($"== {Label(name)} ==");
            Flush();
        }

        public static void End() => Flush();

        public static void Text(string text) => Put(text);
        public static void TextUnformatted(string text) => Put(text);
        public static void TextDisabled(string text) => Put(text);
        /// <summary>
        /// The colour is ignored, so the text prints just as Text prints it.
        /// </summary>
        public static void TextColored(Vector4 color, string text) => Put(text);
        public static void Separator() => Put("----");
        public static void SameLine() => sameLine = true;
        public static void SetNextItemWidth(float itemWidth) { }
        /// <summary>
        /// Always false in this stub, so any tooltip code guarded by it never runs; ImGui reports
        /// whether the mouse is over the last item.
        /// </summary>
        public static bool IsItemHovered(ImGuiHoveredFlags flags = ImGuiHoveredFlags.None) => false;
        /// <summary>
        /// Draws nothing here, while ImGui shows the text in a tooltip window.
        /// </summary>
        public static void SetTooltip(string text) { }
        public static Vector2 GetMousePos() => MousePosition;
        public static void SetClipboardText(string text) => clipboard = text;
        public static string GetClipboardText() => clipboard;

        public static bool Button(string label)
        {
            Put($"[{Label(label)}]{(disabled > 0 ? " (disabled)" : string.Empty)}");
            return Take(label);
        }

        public static bool Checkbox(string label, ref bool v)
        {
            var taken = Take(label);
            if (taken) v = !v;
            Put($"[{(v ? "x" : " ")}] {Label(label)}");
            return taken;
        }

        public static bool RadioButton(string label, ref int v, int vButton)
        {
            var taken = Take(label);
            if (taken) v = vButton;
            Put($"({(v == vButton ? "*" : " ")}) {Label(label)}");
            return taken;
        }

        public static bool Selectable(string label, bool selected = false)
        {
            var taken = Take(label);
            if (inCombo) sameLine = true;
            Put($"<{Label(label)}{(selected || taken ? "*" : string.Empty)}>");
            return taken;
        }

        public static bool BeginCombo(string label, string previewValue)
        {
            Put(Label(label).Length > 0 ? $"{Label(label)}: {previewValue} v" : $"{previewValue} v");
            inCombo = true;
            // Always true here, so the items are printed every frame; ImGui returns true only
            // while the combo's popup is open.
            return true;
        }

        public static void EndCombo() => inCombo = false;

        public static bool InputTextWithHint(string label, string hint, ref string input, int maxLength)
        {
            var changed = pendingInput is { } queued && queued.Id == label;
            if (changed)
            {
                input = pendingInput!.Value.Text;
                while (Encoding.UTF8.GetByteCount(input) > maxLength) input = input[..^1];
                pendingInput = null;
            }
            Put($"[{(input.Length > 0 ? input : hint)}]");
            return changed;
        }

        public static bool CollapsingHeader(string label)
        {
            if (Take(label) && !OpenHeaders.Remove(label)) OpenHeaders.Add(label);
            var open = OpenHeaders.Contains(label);
            Put($"{(open ? "v" : ">")} {Label(label)}");
            return open;
        }

        public static bool BeginTable(string strId, int columns, ImGuiTableFlags flags = ImGuiTableFlags.None)
        {
            Flush();
            tableColumns = columns;
            tableColumn = -1;
            TableHeaders.Clear();
            // Always true in this stub, while ImGui returns false when the table is not visible.
            return true;
        }

        public static void EndTable()
        {
            Flush();
            tableColumns = 0;
        }

        public static void TableSetupScrollFreeze(int cols, int rows) { }
        public static void TableSetupColumn(string label, ImGuiTableColumnFlags flags = ImGuiTableColumnFlags.None, float initWidthOrWeight = 0)
            => TableHeaders.Add(label);

        public static void TableHeadersRow()
        {
            Put(string.Join(" | ", TableHeaders));
            Flush();
        }

        public static void TableNextColumn()
        {
            tableColumn = (tableColumn + 1) % tableColumns;
            if (tableColumn == 0)
            {
                Flush();
                return;
            }
            sameLine = true;
            Put("|");
            sameLine = true;
        }

        public static void BeginDisabled(bool disable = true) => disabled += disable ? 1 : 0;
        public static void EndDisabled() => disabled = Math.Max(0, disabled - 1);
        /// <summary>
        /// There is one font slot and no stack, so PopFont goes back to the default font rather
        /// than to the font pushed before, unlike ImGui's font stack.
        /// </summary>
        public static void PushFont(ImFontPtr pushed) => font = pushed;
        public static void PopFont() => font = default;

        private static string Label(string label)
        {
            var id = label.IndexOf("##", StringComparison.Ordinal);
            return id < 0 ? label : label[..id];
        }

        /// <summary>The queued click, when it names this widget and the widget is enabled.</summary>
        private static bool Take(string label)
        {
            if (disabled > 0 || pendingClick == null || pendingClick != Label(label)) return false;
            pendingClick = null;
            return true;
        }

        private static void Put(string text)
        {
            // An icon-font glyph is printed as its icon's name.
            if (font == UiBuilder.IconFont && text.Length == 1) text = ((FontAwesomeIcon)text[0]).ToString();
            if (line != null && sameLine) line.Append(' ').Append(text);
            else
            {
                Flush();
                line = new StringBuilder(text);
            }
            sameLine = false;
        }

        private static void Flush()
        {
            if (line != null) Lines.Add(line.ToString());
            line = null;
        }
    }
}
