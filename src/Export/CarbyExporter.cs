using System.Linq;
using CarbunclePartner.Data;

namespace CarbunclePartner.Export;

/// <summary>
/// Builds the caught-fish array string consumed by Carby.
/// </summary>
public static class CarbyExporter
{
    /// <summary>
    /// Caught fish as an array literal of distinct item ids in ascending order,
    /// e.g. [2565,4972,26580].
    /// </summary>
    public static string BuildCaughtArray(FishCatalog catalog, CaughtTracker tracker)
    {
        // Distinct guards against several catalog entries sharing an item id; ordering makes the
        // output stable, e.g. [2565,4972,26580].
        var ids = catalog.Fishes
            .Where(tracker.IsCaught)
            .Select(f => f.ItemId)
            .Distinct()
            .OrderBy(id => id);

        return "[" + string.Join(",", ids) + "]";
    }
}
