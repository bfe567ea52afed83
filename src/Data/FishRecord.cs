/*
 * Maps one fish entry from JSON through Newtonsoft.Json attributes keyed by the listed property
 * names, with a nested aquarium object; bestCatchPath and predators stay as unparsed JToken trees.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CarbunclePartner.Data;

internal sealed class FishRecord
{
    [JsonProperty("_id")] public uint Id { get; set; }
    [JsonProperty("patch")] public double Patch { get; set; }
    [JsonProperty("bigFish")] public bool BigFish { get; set; }
    /// <summary>
    /// Nullable, so an absent value stays null rather than 0.
    /// </summary>
    [JsonProperty("collectable")] public int? Collectable { get; set; }
    [JsonProperty("aquarium")] public AquariumInfo? Aquarium { get; set; }
    [JsonProperty("gig")] public string? Gig { get; set; }
    [JsonProperty("startHour")] public double StartHour { get; set; }
    /// <summary>
    /// Defaults to 24 when endHour is absent, while StartHour defaults to 0.
    /// </summary>
    [JsonProperty("endHour")] public double EndHour { get; set; } = 24;

    /// <summary>
    /// Both weather lists start empty, so absent arrays give empty lists rather than null.
    /// </summary>
    [JsonProperty("weatherSet")] public List<int> WeatherSet { get; set; } = new();
    [JsonProperty("previousWeatherSet")] public List<int> PreviousWeatherSet { get; set; } = new();
    [JsonProperty("bestCatchPath")] public JToken? BestCatchPath { get; set; }
    [JsonProperty("predators")] public JToken? Predators { get; set; }
    [JsonProperty("snagging")] public bool? Snagging { get; set; }
    [JsonProperty("fishEyes")] public bool FishEyes { get; set; }
}

internal sealed class AquariumInfo
{
    [JsonProperty("water")] public string? Water { get; set; }
    [JsonProperty("size")] public int Size { get; set; }
}
