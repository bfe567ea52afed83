// Stand-in for Lumina: the game's data sheets. The rows come from a plain JSON file (the stand-in game data) instead
// of the game's files; only the sheets and columns the plug-in reads.
using System.Collections;
using System.Reflection;
using Lumina.Excel;
using Lumina.Text.ReadOnly;
using Newtonsoft.Json.Linq;

namespace Lumina.Text.ReadOnly
{
    public readonly struct ReadOnlySeString(string text)
    {
        /// <summary>
        /// Returns the stored text as it is, because there are no macros or payloads here for
        /// ExtractText to strip.
        /// </summary>
        public string ExtractText() => text ?? string.Empty;
        public override string ToString() => ExtractText();
    }
}

namespace Lumina.Excel
{
    public interface IExcelRow
    {
        uint RowId { get; }
    }

    public sealed class ExcelSheet<T> : IEnumerable<T> where T : class, IExcelRow
    {
        private readonly Dictionary<uint, T> rows;

        internal ExcelSheet(IEnumerable<T> rows) => this.rows = rows.ToDictionary(r => r.RowId);

        public bool TryGetRow(uint rowId, out T row) => rows.TryGetValue(rowId, out row!);
        public T GetRow(uint rowId) => rows[rowId];
        public IEnumerator<T> GetEnumerator() => rows.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public readonly struct RowRef<T>(ExcelModule? module, uint rowId) where T : class, IExcelRow
    {
        public uint RowId => rowId;
        public T Value => module!.GetSheet<T>().GetRow(rowId);
    }

    /// <summary>Every sheet of the game-data file: an object holding, per sheet name, an array of rows whose
    /// keys are the row's property names; a RowRef column holds the row id it points to.</summary>
    public sealed class ExcelModule
    {
        private readonly Dictionary<Type, object> sheets = new();

        public ExcelModule(string path)
        {
            var root = JObject.Parse(File.ReadAllText(path));
            // A sheet type with no array in the JSON gets an empty sheet rather than the game's
            // rows, and a key a row lacks leaves that property at its default.
            foreach (var type in typeof(ExcelModule).Assembly.GetTypes().Where(t => t.Namespace == "Lumina.Excel.Sheets"))
            {
                var rows = (root[type.Name] as JArray ?? []).Select(r => ReadRow(type, (JObject)r)).ToList();
                var cast = typeof(Enumerable).GetMethod(nameof(Enumerable.Cast))!.MakeGenericMethod(type).Invoke(null, [rows]);
                sheets[type] = Activator.CreateInstance(typeof(ExcelSheet<>).MakeGenericType(type),
                    BindingFlags.NonPublic | BindingFlags.Instance, null, [cast], null)!;
            }
        }

        public ExcelSheet<T> GetSheet<T>() where T : class, IExcelRow => (ExcelSheet<T>)sheets[typeof(T)];

        private object ReadRow(Type type, JObject json)
        {
            var row = Activator.CreateInstance(type)!;
            foreach (var prop in type.GetProperties())
            {
                var token = json[prop.Name];
                if (token == null) continue;
                prop.SetValue(row, ReadValue(prop.PropertyType, token));
            }
            return row;
        }

        private object? ReadValue(Type type, JToken token)
        {
            if (type == typeof(ReadOnlySeString)) return new ReadOnlySeString((string?)token ?? string.Empty);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(RowRef<>))
                return Activator.CreateInstance(type, this, (uint)token);
            if (type.IsArray)
            {
                var element = type.GetElementType()!;
                var array = Array.CreateInstance(element, token.Count());
                var i = 0;
                foreach (var item in token) array.SetValue(ReadValue(element, item), i++);
                return array;
            }
            return token.ToObject(type);
        }
    }
}

namespace Lumina.Excel.Sheets
{
    public sealed class Item : IExcelRow
    {
        public uint RowId { get; init; }
        public ReadOnlySeString Name { get; init; }
        public ReadOnlySeString Description { get; init; }
        public ushort Icon { get; init; }
        public RowRef<ItemSearchCategory> ItemSearchCategory { get; init; }
    }

    public sealed class ItemSearchCategory : IExcelRow
    {
        public uint RowId { get; init; }
        public ReadOnlySeString Name { get; init; }
    }

    public sealed class FishParameter : IExcelRow
    {
        public uint RowId { get; init; }
        public RowRef<Item> Item { get; init; }
        public bool IsInLog { get; init; }
    }

    public sealed class SpearfishingItem : IExcelRow
    {
        public uint RowId { get; init; }
        public RowRef<Item> Item { get; init; }
    }

    public sealed class FishingSpot : IExcelRow
    {
        public uint RowId { get; init; }
        public RowRef<TerritoryType> TerritoryType { get; init; }
        public RowRef<PlaceName> PlaceName { get; init; }
        public RowRef<Item>[] Item { get; init; } = [];
        public ushort Order { get; init; }
    }

    public sealed class TerritoryType : IExcelRow
    {
        public uint RowId { get; init; }
        public RowRef<PlaceName> PlaceName { get; init; }
    }

    public sealed class PlaceName : IExcelRow
    {
        public uint RowId { get; init; }
        public ReadOnlySeString Name { get; init; }
    }

    public sealed class Weather : IExcelRow
    {
        public uint RowId { get; init; }
        public ReadOnlySeString Name { get; init; }
    }
}
