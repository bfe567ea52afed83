using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CarbunclePartner.Data;

/// <summary>
/// Parses source text for per-fish bait and mooch lists:
///
///     fish.Add(20763, fish => { data.Apply(20763, new SpearfishingFish()); });
///     fish.Add(20764, fish => { fish.Bait(data, 27521)
///                                   .Mooch(data, 27548, 20765); });
///
/// Each `data.Apply(id, …)` opens a block that runs to the next Apply.
/// The result maps a fish id to its resolved bait/mooch chain.
/// </summary>
public static class GbrBaitParser
{
    private static readonly Regex ApplyRx = new(@"data\.Apply\s*\(\s*(\d+)\s*,", RegexOptions.Compiled);
    private static readonly Regex BaitRx = new(@"\.Bait\s*\(\s*data\s*,\s*(\d+)\s*\)", RegexOptions.Compiled);
    private static readonly Regex MoochRx = new(@"\.Mooch\s*\(\s*data\s*,\s*([\d\s,]+)\)", RegexOptions.Compiled);

    public static Dictionary<uint, uint[]> Parse(IEnumerable<string> sources)
    {
        var raw = new Dictionary<uint, (uint bait, uint[] mooch)>();

        foreach (var src in sources)
        {
            var matches = ApplyRx.Matches(src);
            for (var i = 0; i < matches.Count; i++)
            {
                var id = uint.Parse(matches[i].Groups[1].Value);
                // Each block ends where the next Apply starts, or at the end of the source; bait
                // and mooch calls are attributed to the nearest preceding Apply.
                var end = i + 1 < matches.Count ? matches[i + 1].Index : src.Length;
                var block = src[matches[i].Index..end];

                var bait = BaitRx.Match(block);
                var mooch = MoochRx.Match(block);
                // A later Apply for the same id, in this or another source, replaces the earlier
                // entry. A missing bait is stored as 0.
                raw[id] = (
                    bait.Success ? uint.Parse(bait.Groups[1].Value) : 0u,
                    mooch.Success
                        ? mooch.Groups[1].Value
                            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                            .Select(uint.Parse)
                            .ToArray()
                        : Array.Empty<uint>());
            }
        }

        var result = new Dictionary<uint, uint[]>();
        foreach (var id in raw.Keys)
        {
            var list = Resolve(id, raw, 0);
            // Fish with neither bait nor mooch are left out of the result.
            if (list.Count > 0) result[id] = list.ToArray();
        }

        return result;
    }

    // A mooch list of two or more is taken as is; a single mooch fish is
    // resolved one level deeper and then appended; otherwise the bait alone.
    private static List<uint> Resolve(uint id, Dictionary<uint, (uint bait, uint[] mooch)> raw, int depth)
    {
        var list = new List<uint>();
        // Depth cap stops cycles in mooch references; past four levels the chain is cut short.
        if (depth > 4 || !raw.TryGetValue(id, out var node))
            return list;

        if (node.mooch.Length >= 2)
            list.AddRange(node.mooch);
        else if (node.mooch.Length == 1)
        {
            // The mooch fish's own chain comes first, then the fish itself; e.g. bait 27521 for
            // 20765 and mooch 20765 for 20764 gives [27521, 20765].
            list.AddRange(Resolve(node.mooch[0], raw, depth + 1));
            list.Add(node.mooch[0]);
        }
        else if (node.bait != 0)
            list.Add(node.bait);

        return list;
    }
}
