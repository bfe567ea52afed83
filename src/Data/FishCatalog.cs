/*
 * Builds the fish list from a JSON fish-data object, an optional guide-info JSON and GBR
 * bait-chain text, and matches each record against the game's FishParameter and SpearfishingItem
 * sheets. Load chooses between cached and bundled copies of those inputs and hands their text to
 * FromJson. FromJson turns matched records into CatalogFish objects, then appends guide-only fish
 * and writes load diagnostics. The private constructor then derives the bait, patch and intuition
 * lookups from the finished list. A failure anywhere in Load yields an empty catalog, while a
 * failure on one record only counts that record as skipped.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CarbunclePartner;
using Lumina.Excel;
using Lumina.Excel.Sheets;
using Newtonsoft.Json.Linq;

namespace CarbunclePartner.Data;

/// <summary>
/// The fish catalog, one record per fish, rod and spearfishing alike. It is built from the bundled or
/// cached fish data, matched against the game's own FishParameter / SpearfishingItem rows.
/// </summary>
public sealed class FishCatalog
{
    /// <summary>
    /// The lowest schema stamp a cached data directory must carry to be read; an older or missing stamp
    /// falls back to the bundled data.
    /// </summary>
    public const int CacheSchema = 2;

    /// <summary>
    /// Keys 2 to 7 are the values ExpansionFromLevel returns, which guide-only fish carry as their
    /// Patch.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, string> ExpansionNames = new Dictionary<int, string>
    {
        [2] = "A Realm Reborn",
        [3] = "Heavensward",
        [4] = "Stormblood",
        [5] = "Shadowbringers",
        [6] = "Endwalker",
        [7] = "Dawntrail",
    };

    /// <summary>
    /// Fish-data records come first, in the JSON's property order, and guide-only fish follow them.
    /// </summary>
    public IReadOnlyList<CatalogFish> Fishes { get; }

    /// <summary>Which fish a given bait is good for, for the bait-lookup window.</summary>
    public IReadOnlyDictionary<uint, List<CatalogFish>> BaitToFish { get; }

    /// <summary>Distinct patches present in the catalog, oldest first.</summary>
    public IReadOnlyList<double> Patches { get; }

    /// <summary>Item names of the baits the catalog refers to, keyed by item id.</summary>
    public IReadOnlyDictionary<uint, string> BaitNames { get; }

    /// <summary>Per-item guide conditions from fishInfo.json.</summary>
    public IReadOnlyDictionary<uint, GuideFlags> GuideInfo { get; }

    /// <summary>Bait chain per item id from the GBR data; empty when none was parsed.</summary>
    public IReadOnlyDictionary<uint, uint[]> GbrChains { get; }

    /// <summary>Fish whose intuition predators are caught with a given bait.</summary>
    public IReadOnlyDictionary<uint, List<CatalogFish>> BaitToIntuition { get; }

    private FishCatalog(
        List<CatalogFish> fishes,
        Dictionary<uint, string> baitNames,
        Dictionary<uint, GuideFlags> guideInfo,
        Dictionary<uint, uint[]> gbrChains)
    {
        // The collections are stored as passed, and every lookup below is computed once here from
        // the final fish list.
        this.Fishes = fishes;
        this.BaitNames = baitNames;
        this.GuideInfo = guideInfo;
        this.GbrChains = gbrChains;

        // Zero bait ids are dropped. For example, fish A with primary baits [10, 12] and fish B
        // with [12] give 10 -> [A] and 12 -> [A, B].
        this.BaitToFish = fishes
            .SelectMany(f => f.PrimaryBaits.Where(b => b != 0).Select(b => (bait: b, fish: f)))
            .GroupBy(x => x.bait)
            .ToDictionary(g => g.Key, g => g.Select(x => x.fish).ToList());

        // Guide-only fish add their expansion numbers (2 to 7) to this list alongside the real
        // patch values of fish-data records.
        this.Patches = fishes.Select(f => f.Patch).Distinct().OrderBy(p => p).ToList();

        // Which baits spawn each fish's intuition predators: a predator's primary baits when it is a
        // catalog fish with baits, otherwise the first link of its GBR chain.
        var byGameItem = new Dictionary<uint, CatalogFish>();
        // TryAdd keeps the first fish for an item id, so if two records share an id, the earlier
        // one is used to resolve predators.
        foreach (var f in fishes)
            byGameItem.TryAdd(f.ItemId, f);

        Dictionary<uint, List<CatalogFish>> intuition = new();
        foreach (var fish in fishes)
        {
            if (fish.Predators.Count == 0)
                continue;
            // A set, so a fish is listed only once under a bait even when several of its predators
            // use that bait.
            var spawns = new HashSet<uint>();
            // The required predator count is not used here; only the predator's item id matters.
            foreach (var (gameItemId, _) in fish.Predators)
            {
                // A predator that is in the catalog but has no primary baits falls through to its
                // GBR chain instead.
                if (byGameItem.TryGetValue(gameItemId, out var pred) && pred.PrimaryBaits.Count > 0)
                {
                    foreach (var b in pred.PrimaryBaits)
                        spawns.Add(b);
                }
                else if (gbrChains.TryGetValue(gameItemId, out var chain) && chain.Length > 0)
                {
                    // Only the first link of the chain counts, because that is the bait that
                    // starts the chain.
                    spawns.Add(chain[0]);
                }
            }
            foreach (var spawn in spawns)
            {
                if (!intuition.TryGetValue(spawn, out var list))
                    intuition[spawn] = list = new List<CatalogFish>();
                list.Add(fish);
            }
        }

        this.BaitToIntuition = intuition;
    }

    /// <summary>
    /// Any exception while picking or reading files, or inside FromJson, ends in the empty catalog
    /// built by the catch block.
    /// </summary>
    public static FishCatalog Load()
    {
        try
        {
            var bundled = Path.Combine(Service.PluginInterface.AssemblyLocation.Directory!.FullName, "Data");
            var cache = Path.Combine(Service.PluginInterface.GetPluginConfigDirectory(), "datacache");

            // The cache is only read when its schema stamp is current; an absent or unreadable stamp
            // fails the check the same way.
            var schemaFile = Path.Combine(cache, "schema.txt");
            // For example, a stamp file holding "3" makes the cache valid, while "1", text that is
            // not a number, or a missing file does not.
            var cacheValid = File.Exists(schemaFile)
                && int.TryParse(File.ReadAllText(schemaFile).Trim(), out var schema)
                && schema >= CacheSchema;

            // Each file falls back to the bundled copy on its own, so a valid cache that lacks one
            // file still uses its other files. A missing bundled copy throws and lands in the
            // catch block.
            string PickJson(string name)
            {
                var path = Path.Combine(cache, name);
                return File.ReadAllText(cacheValid && File.Exists(path) ? path : Path.Combine(bundled, name));
            }

            // This message is logged only when a cache directory exists, so a first run with no
            // cache logs nothing here.
            if (!cacheValid && Directory.Exists(cache))
                Service.Log.Information("Data cache predates the current schema; using bundled data until the next update.");

            // GBR extract: cached when valid and present, bundled otherwise. All .dat sources come from
            // the same directory.
            var cachedGbr = Path.Combine(cache, "gbr");
            // The whole GBR directory is chosen as a unit, with no mixing of sources. The cached
            // one is used only if it holds at least one .dat file.
            var gbrDir = cacheValid && Directory.Exists(cachedGbr) && Directory.GetFiles(cachedGbr, "*.dat").Length > 0
                ? cachedGbr
                : Path.Combine(bundled, "gbr");
            // A missing directory gives an empty list, which FromJson still hands to the parser.
            var gbrSources = Directory.Exists(gbrDir)
                ? Directory.GetFiles(gbrDir, "*.dat").Select(File.ReadAllText).ToList()
                : [];
            var cachedInfo = Path.Combine(cache, "fishInfo.json");
            // When neither copy of fishInfo.json exists, null is passed, and the catalog is built
            // without guide data or guide-only fish.
            var infoPath = cacheValid && File.Exists(cachedInfo) ? cachedInfo : Path.Combine(bundled, "fishInfo.json");
            return FromJson(PickJson("fishData.json"), File.Exists(infoPath) ? File.ReadAllText(infoPath) : null, gbrSources);
        }
        catch (System.Exception e)
        {
            Service.Log.Error(e, "Failed to load fish catalog");
            // All four collections are empty, so every derived lookup in the constructor is empty
            // too.
            return new(new(), new(), new(), new());
        }
    }

    /// <summary>
    /// A malformed fish-data JSON throws from the parse below, and nothing inside this method
    /// catches that.
    /// </summary>
    public static FishCatalog FromJson(
        string fishObjectJson,
        string? guideInfoJson = null,
        IEnumerable<string>? gbrSources = null)
    {
        var root = JObject.Parse(fishObjectJson);

        // itemId -> (fishParamId, inLog), built from the game's own rows. Where several rows share an
        // item, one that is in the log wins.
        var paramByItem = new Dictionary<uint, (uint ParamId, bool InLog)>();
        foreach (var row in Service.DataManager.GetExcelSheet<FishParameter>())
        {
            var itemId = row.Item.RowId;
            // Rows whose item id is 0 or at least 1,000,000 are left out, so no record can match
            // them.
            if (itemId is 0 or >= 1_000_000)
                continue;
            var isInLog = row.IsInLog;
            // For example, rows (param 100, not in log) and then (param 200, in log) for one item
            // leave 200. A later in-log row does not replace it.
            if (!paramByItem.TryGetValue(itemId, out var existing) || (!existing.InLog && isInLog))
                paramByItem[itemId] = (row.RowId, isInLog);
        }

        // itemId -> SpearfishingItem row.
        var spearByItem = new Dictionary<uint, uint>();
        foreach (var row in Service.DataManager.GetExcelSheet<SpearfishingItem>())
        {
            var itemId = row.Item.RowId;
            if (itemId is 0 or >= 1_000_000)
                continue;
            // When several spearfishing rows share an item, the first row read wins.
            spearByItem.TryAdd(itemId, row.RowId);
        }

        var itemSheet = Service.DataManager.GetExcelSheet<Item>();

        var guideInfo = new Dictionary<uint, GuideFlags>();
        // A parse error stops the reading, but entries read before it stay in guideInfo.
        if (guideInfoJson != null)
        {
            try
            {
                foreach (var prop in JObject.Parse(guideInfoJson).Properties())
                {
                    // Keys that are not numbers and values that are not objects are skipped.
                    // Missing fields default to 0 or false.
                    if (!uint.TryParse(prop.Name, out var guideId) || prop.Value is not JObject info)
                        continue;
                    guideInfo[guideId] = new GuideFlags(
                        info.Value<int?>("time") ?? 0,
                        info.Value<int?>("weather") ?? 0,
                        info.Value<int?>("special") ?? 0,
                        info.Value<int?>("level") ?? 0,
                        info.Value<bool?>("collectable") ?? false,
                        info.Value<bool?>("ocean") ?? false);
                }
                Service.Log.Information($"Guide catalog: {guideInfo.Count} fish.");
            }
            catch (System.Exception e)
            {
                Service.Log.Error(e, "Failed to parse fishInfo.json");
            }
        }

        var fishes = new List<CatalogFish>();
        var skipped = 0;
        var skippedInfo = new List<(uint ItemId, string Reason, string Name)>();
        foreach (var prop in root.Properties())
        {
            // keyId is used only to label skipped entries. A key that is not a number reports as
            // 0.
            uint keyId = uint.TryParse(prop.Name, out var parsed) ? parsed : 0;
            try
            {
                // ToObject can throw on malformed values, and the catch below counts that as a
                // skip. Matching uses record.Id, not the property key.
                var record = prop.Value.ToObject<FishRecord>();
                if (record == null || record.Id == 0)
                {
                    skipped++;
                    skippedInfo.Add((keyId, "null record or _id == 0", NameOf(itemSheet, keyId)));
                    continue;
                }

                bool isSpear;
                uint fishParamId;
                bool inLog;
                // The rod sheet is checked first, so an item found in both sheets is treated as a
                // rod fish.
                if (paramByItem.TryGetValue(record.Id, out var param))
                {
                    isSpear = false;
                    fishParamId = param.ParamId;
                    inLog = param.InLog;
                }
                else if (spearByItem.TryGetValue(record.Id, out var spearRow))
                {
                    isSpear = true;
                    fishParamId = spearRow;
                    // Spearfishing rows carry no log flag here, so every spearfish counts as in
                    // the log.
                    inLog = true;
                }
                else
                {
                    skipped++;
                    skippedInfo.Add((record.Id, "no FishParameter/SpearfishingItem match", NameOf(itemSheet, record.Id)));
                    continue;
                }

                string name;
                uint iconId;
                // Without an item row, the fish still loads, with a placeholder name and icon 0.
                if (itemSheet.TryGetRow(record.Id, out var item))
                {
                    name = item.Name.ExtractText();
                    iconId = item.Icon;
                }
                else
                {
                    name = $"Fish #{record.Id}";
                    iconId = 0;
                }

                // Always available means no current-weather or previous-weather condition and an
                // hour window of exactly 0 to 24.
                var alwaysAvailable = record.WeatherSet.Count == 0
                    && record.PreviousWeatherSet.Count == 0
                    && record.StartHour == 0
                    && record.EndHour == 24;
                var (primary, all) = ParsePath(record.BestCatchPath);

                // Collectable only needs the field to be present, whatever its value. Ocean comes
                // from the guide data, not from the fish record.
                fishes.Add(new CatalogFish
                {
                    ItemId = record.Id,
                    FishParamId = fishParamId,
                    IsSpearfish = isSpear,
                    InLog = inLog,
                    Name = name,
                    IconId = iconId,
                    Patch = record.Patch,
                    BigFish = record.BigFish,
                    Collectable = record.Collectable.HasValue,
                    Aquarium = record.Aquarium != null,
                    AlwaysAvailable = alwaysAvailable,
                    PrimaryBaits = primary,
                    BestCatchPath = all,
                    StartHour = record.StartHour,
                    EndHour = record.EndHour,
                    WeatherSet = record.WeatherSet,
                    PreviousWeatherSet = record.PreviousWeatherSet,
                    Predators = ParsePredators(record.Predators),
                    Snagging = record.Snagging ?? false,
                    FishEyes = record.FishEyes,
                    Ocean = guideInfo.TryGetValue(record.Id, out var guide) && guide.Ocean,
                });
            }
            catch (System.Exception e)
            {
                skipped++;
                // Line breaks are flattened and the text is cut to 160 characters, so each skip
                // stays one tab-separated line in skipped-fish.txt.
                var message = e.Message.Replace("\r", " ").Replace("\n", " ");
                if (message.Length > 160)
                    message = message.Substring(0, 160);
                skippedInfo.Add((keyId, e.GetType().Name + ": " + message, NameOf(itemSheet, keyId)));
            }
        }

        var gbrChains = new Dictionary<uint, uint[]>();
        if (gbrSources != null)
        {
            try
            {
                // If the parser throws, gbrChains stays the empty dictionary created above.
                gbrChains = GbrBaitParser.Parse(gbrSources);
                Service.Log.Information($"GBR bait chains: {gbrChains.Count} fish.");
            }
            catch (System.Exception e)
            {
                Service.Log.Error(e, "Failed to parse GBR bait data");
            }
        }

        // Guide-only fish: in fishInfo.json but not in the fish data, added when the game has a
        // FishParameter row for them.
        var known = fishes.Select(f => f.ItemId).ToHashSet();
        var guideAdded = 0;
        var guideWithoutParam = 0;
        foreach (var (guideId, flags) in guideInfo)
        {
            // known holds only fish-data items, so a guide entry never duplicates a fish-data
            // fish.
            if (known.Contains(guideId))
                continue;
            // The spearfishing sheet is not checked here, so guide-only fish are always rod fish
            // that have a FishParameter row.
            if (!paramByItem.TryGetValue(guideId, out var param))
            {
                guideWithoutParam++;
                continue;
            }

            string name;
            uint iconId;
            if (itemSheet.TryGetRow(guideId, out var item))
            {
                name = item.Name.ExtractText();
                iconId = item.Icon;
            }
            else
            {
                name = $"Fish #{guideId}";
                iconId = 0;
            }

            // A fish with no chain gets empty baits and path, and so appears in none of the bait
            // lookups.
            var chain = gbrChains.TryGetValue(guideId, out var found) ? found : System.Array.Empty<uint>();
            // Patch is an expansion number taken from the guide level (for example, level 75 gives
            // 5). The fish has no hour, weather or predator data.
            fishes.Add(new CatalogFish
            {
                ItemId = guideId,
                FishParamId = param.ParamId,
                IsSpearfish = false,
                InLog = param.InLog,
                Name = name,
                IconId = iconId,
                Patch = ExpansionFromLevel(flags.Level),
                BigFish = false,
                Collectable = flags.Collectable,
                Aquarium = false,
                AlwaysAvailable = flags.Time == 0 && flags.Weather == 0 && flags.Special == 0,
                PrimaryBaits = chain.Length == 0 ? new List<uint>() : new List<uint> { chain[0] },
                BestCatchPath = chain.ToList(),
                StartHour = 0,
                EndHour = 24,
                WeatherSet = System.Array.Empty<int>(),
                PreviousWeatherSet = System.Array.Empty<int>(),
                Predators = System.Array.Empty<(uint, int)>(),
                Snagging = false,
                FishEyes = false,
                Ocean = flags.Ocean,
                GuideOnly = true,
            });
            guideAdded++;
        }
        Service.Log.Information($"Guide-only fish added: {guideAdded} (skipped {guideWithoutParam} without a FishParameter row).");

        var rod = fishes.Where(f => !f.IsSpearfish).ToList();
        var spear = fishes.Where(f => f.IsSpearfish).ToList();
        // These are in-log fish whose parameter ids fall outside the ranges set by CaughtTracker's
        // constants. Fish that are not in the log are never counted here.
        var oorRod = rod.Where(f => f.InLog && f.FishParamId >= CaughtTracker.RodBitCount).ToList();
        var oorSpear = spear.Where(f => f.InLog && !(f.FishParamId >= CaughtTracker.SpearIdOffset && f.FishParamId < CaughtTracker.SpearIdOffset + CaughtTracker.SpearBitCount)).ToList();
        Service.Log.Information(
            $"Fish catalog: {fishes.Count} loaded ({rod.Count} rod, {spear.Count} spear), {skipped} skipped. "
            + $"In-log out-of-range: rod={oorRod.Count}, spear={oorSpear.Count}.");
        // The log shows at most 8 of each kind, while the diagnostics file lists up to 50.
        foreach (var f in oorRod.Take(8))
            Service.Log.Warning($"  OOR rod fish: {f.Name} item={f.ItemId} fp={f.FishParamId} inLog={f.InLog}");
        foreach (var f in oorSpear.Take(8))
            Service.Log.Warning($"  OOR spear fish: {f.Name} item={f.ItemId} fp={f.FishParamId} inLog={f.InLog}");
        WriteDiagnostics(fishes.Count, rod.Count, spear.Count, skipped, skippedInfo, oorRod, oorSpear);

        var baitNames = new Dictionary<uint, string>();
        // Only nonzero primary baits that have an item row get a name.
        foreach (var bait in fishes.SelectMany(f => f.PrimaryBaits).Where(b => b != 0).Distinct())
        {
            if (itemSheet.TryGetRow(bait, out var baitItem))
                baitNames[bait] = baitItem.Name.ExtractText();
        }
        // The first link of every parsed chain is named, including chains for items that are not
        // in the catalog.
        foreach (var chain in gbrChains.Values)
        {
            if (chain.Length > 0 && !baitNames.ContainsKey(chain[0]) && itemSheet.TryGetRow(chain[0], out var baitItem))
                baitNames[chain[0]] = baitItem.Name.ExtractText();
        }

        return new FishCatalog(fishes, baitNames, guideInfo, gbrChains);
    }

    /// <summary>
    /// For example, level 50 gives 2, 51 gives 3, and anything above 90 gives 7. A missing level,
    /// read as 0, gives 2.
    /// </summary>
    private static int ExpansionFromLevel(int level) => level switch
    {
        <= 50 => 2,
        <= 60 => 3,
        <= 70 => 4,
        <= 80 => 5,
        <= 90 => 6,
        _ => 7,
    };

    /// <summary>[[groupId, count], ...] -> (gameItemId, requiredCount) pairs; tolerant of junk.</summary>
    private static List<(uint ItemId, int Count)> ParsePredators(JToken? predators)
    {
        // Each entry must be an array whose first two elements are integers. Extra elements are
        // ignored, and a missing or non-array value gives an empty list.
        var result = new List<(uint, int)>();
        if (predators is JArray arr)
        {
            foreach (var entry in arr)
            {
                if (entry is JArray pair && pair.Count >= 2
                    && pair[0].Type == JTokenType.Integer && pair[1].Type == JTokenType.Integer)
                    result.Add(((uint)pair[0], (int)pair[1]));
            }
        }
        return result;
    }

    /// <summary>[[10, 12], [13155], ...] -> primary group (index 0) plus every entry of every group.</summary>
    private static (List<uint> Primary, List<uint> All) ParsePath(JToken? path)
    {
        // For example, [[10, 12], [13155]] gives primary [10, 12] and all [10, 12, 13155]. A bare
        // integer entry becomes a group of one, and tokens that are not integers are dropped.
        var stages = new List<List<uint>>();
        if (path is JArray arr)
        {
            foreach (var entry in arr)
            {
                if (entry is JArray group)
                    stages.Add(group.Where(t => t.Type == JTokenType.Integer).Select(t => (uint)t).ToList());
                else if (entry.Type == JTokenType.Integer)
                    stages.Add([(uint)entry]);
            }
        }

        var primary = stages.Count > 0 ? stages[0] : new List<uint>();
        var all = stages.SelectMany(s => s).ToList();
        return (primary, all);
    }

    /// <summary>
    /// Writes load-diagnostics.txt to the plugin config directory on every load. skipped-fish.txt
    /// is written only when something was skipped.
    /// </summary>
    private static void WriteDiagnostics(
        int loaded,
        int rod,
        int spear,
        int skipped,
        IReadOnlyList<(uint ItemId, string Reason, string Name)> skippedInfo,
        IReadOnlyList<CatalogFish> oorRod,
        IReadOnlyList<CatalogFish> oorSpear)
    {
        try
        {
            var dir = Service.PluginInterface.GetPluginConfigDirectory();

            var sb = new StringBuilder();
            sb.AppendLine("CarbunclePartner fish catalog load diagnostics");
            sb.AppendLine($"loaded={loaded}  rod={rod}  spear={spear}  skipped={skipped}");
            sb.AppendLine($"in-log out-of-range:  rod={oorRod.Count}  spear={oorSpear.Count}");
            foreach (var f in oorRod.Take(50))
                sb.AppendLine($"  OOR rod:   {f.Name} (item {f.ItemId}, fp {f.FishParamId}, inLog {f.InLog})");
            foreach (var f in oorSpear.Take(50))
                sb.AppendLine($"  OOR spear: {f.Name} (item {f.ItemId}, fp {f.FishParamId}, inLog {f.InLog})");
            sb.AppendLine($"skipped: {skippedInfo.Count} (see skipped-fish.txt). By reason:");
            // Reasons are listed most frequent first, with each count right-aligned to four
            // characters.
            foreach (var g in skippedInfo.GroupBy(s => s.Reason).OrderByDescending(g => g.Count()))
                sb.AppendLine($"  {g.Count(),4}  {g.Key}");
            File.WriteAllText(Path.Combine(dir, "load-diagnostics.txt"), sb.ToString());

            // Full list of everything skipped, sorted by reason, then item id.
            var lines = skippedInfo
                .OrderBy(s => s.Reason)
                .ThenBy(s => s.ItemId)
                .Select(s => $"{s.ItemId}\t{(string.IsNullOrEmpty(s.Name) ? "(no item row)" : s.Name)}\t{s.Reason}")
                .ToList();
            if (lines.Count > 0)
                File.WriteAllText(
                    Path.Combine(dir, "skipped-fish.txt"),
                    $"CarbunclePartner: {lines.Count} skipped website fish.{System.Environment.NewLine}itemId\tname\treason{System.Environment.NewLine}"
                    + string.Join(System.Environment.NewLine, lines) + System.Environment.NewLine);
        }
        catch (System.Exception e)
        {
            // A write failure is logged only as a warning and does not affect the catalog being
            // built.
            Service.Log.Warning("Failed to write load diagnostics: " + e.Message);
        }
    }

    private static string NameOf(ExcelSheet<Item> itemSheet, uint id)
    {
        // Returns an empty string when the item has no row, which WriteDiagnostics then replaces
        // with a placeholder.
        return itemSheet.TryGetRow(id, out var row) ? row.Name.ExtractText() : string.Empty;
    }
}
