// Stand-in for an analyzer plug-in: for each item it totals the intervals of the item's collected samples.
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.TechHub.Common.PluginInterfaces.Analytics;

public class IntervalTotalItem : AnalysisDatatypeItem
{
    public TimeSpan Total { get; set; }
}

public class IntervalAnalyzer : IAnalyzer
{
    public const string PluginId = "{5d0f8e3a-2b7c-4c61-9a1e-3f4b6d7e8c90}";
    public const string Version = "1.0.0";

    public AgentPluginInfo GetAgentPluginInfo() => new()
    {
        PluginName = "Interval Analyzer",
        PluginGuid = PluginId,
        PluginVersion = Version,
        PluginDescription = "Totals the intervals of each item's collected samples.",
        PluginEnabled = true,
    };

    /// <summary>The metadata of an analysis datatype that this analyzer computes from one collection datatype.</summary>
    public static AnalysisDatatypeMetadata Describe(DatatypeId analysisDatatype, DatatypeId collectionDatatype, DatatypeState defaultState) => new()
    {
        DatatypeId = analysisDatatype,
        Name = $"Total time of {collectionDatatype}",
        Version = Version,
        DefaultState = defaultState,
        PluginId = PluginId,
        PluginVersion = Version,
        DependencyDatatypeIds = [collectionDatatype],
    };

    public void OnStartPlugin() { }

    /// <summary>One item per item (all, or the one asked for): the total of its samples' intervals. No samples, no items.</summary>
    public IEnumerable<IAnalysisDatatypeItem> RunAnalysis(DatatypeId datatypeId, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, Dictionary<Type, IEnumerable<SampleData>> samples, CancellationToken ct)
        => samples.Values.SelectMany(s => s).Select(s => s.Data).OfType<ICollectionDatatypeItem>()
            .Where(d => itemId.IsAll || d.ItemId == itemId)
            .GroupBy(d => d.ItemId)
            .Select(g => new IntervalTotalItem
            {
                ItemId = g.Key,
                Timestamp = DateTimeOffset.Now,
                Total = TimeSpan.FromTicks(g.Sum(d => d.Interval?.Ticks ?? 0)),
            });
}
