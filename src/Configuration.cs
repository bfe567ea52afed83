using System;
using System.Collections.Generic;
using CarbunclePartner.Data;
using Dalamud.Configuration;

namespace CarbunclePartner;

[Serializable]
public sealed class Configuration : IPluginConfiguration
{
    public int Version { get; set; }

    public bool BaitTooltipEnabled { get; set; } = true;
    public bool FishingLogTooltipEnabled { get; set; } = true;

    /// <summary>
    /// Main window filters, kept between sessions. The Show* checkboxes hide their fish when unticked.
    /// </summary>
    public CompletionFilter Completion { get; set; } = CompletionFilter.All;
    public FishTypeFilter TypeFilter { get; set; } = FishTypeFilter.All;
    public bool HideAlwaysAvailable { get; set; }
    public SearchMode SearchBy { get; set; } = SearchMode.Name;
    public HashSet<int> DisabledExpansions { get; set; } = new();
    public bool ShowOceanFish { get; set; } = true;
    public bool ShowSpearfish { get; set; } = true;
    public bool ShowCollectable { get; set; } = true;
    public HashSet<string> DisabledPatches { get; set; } = new();

    /// <summary>
    /// Base address of the fish data that "Update data" downloads; empty means none is set.
    /// </summary>
    public string DataBaseUrl { get; set; } = string.Empty;
    public DateTime? LastDataUpdate { get; set; }

    public void Save() => Service.PluginInterface.SavePluginConfig(this);
}
