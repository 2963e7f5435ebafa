// Stand-in for the Data Manager plug-in, where the platform keeps collected samples, analyses, datatype states and
// configuration profiles. This one keeps them in memory; the host seeds it with samples and profiles.
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Common.PluginInterfaces
{
    public interface IDataManager
    {
        Task<List<DependencySample>> LoadCollectedSamplesAsync(DatatypeId datatypeId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct);
        IAsyncEnumerable<IAnalysisDatatypeItem> LoadDailyAnalysisDataAsync(DatatypeId datatypeId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct);
        Task SaveAnalysisDatatypeAsync(DatatypeId datatypeId, IEnumerable<ItemAndAppIds<IAnalysisDatatypeItem>> items, CancellationToken ct);
        Task UpdateAnalysisWithClientAppIdAsync(IEnumerable<ItemAndAppIds<IAnalysisDatatypeItem>> items, CancellationToken ct);
        Task<int> AddCollectionAnalysisIdsAsync(AnalysisId analysisId, IEnumerable<long> sampleIds, CancellationToken ct);
        Task<DatatypeState> LoadDatatypeStateAsync(DatatypeId datatypeId, CancellationToken ct);
        Task SaveIfNotFoundDatatypeStateAsync(DatatypeId datatypeId, string name, string version, DatatypeState state, CancellationToken ct);
        Task<bool> UpdateDatatypeStateAsync(DatatypeId datatypeId, DatatypeState state, CancellationToken ct);
        Task<IEnumerable<ConfigurationProfile>> LoadConfigurationProfilesAsync(CancellationToken ct);
    }

    public class InMemoryDataManager : IDataManager
    {
        private readonly object _sync = new();
        private readonly List<(long Id, DatatypeId DatatypeId, IDatatypeItem Data)> _samples = [];
        private readonly List<ConfigurationProfile> _profiles = [];
        private readonly Dictionary<DatatypeId, (string Name, string Version, DatatypeState State)> _states = [];

        /// <summary>Each stored analysis item with its datatype and the client apps that asked for it.</summary>
        public List<(DatatypeId DatatypeId, IAnalysisDatatypeItem Item, HashSet<ClientAppId> AppIds)> Analyses { get; } = [];

        /// <summary>Which analysis each collected sample was used by.</summary>
        public List<(long SampleId, AnalysisId AnalysisId)> SampleLinks { get; } = [];

        public long AddSample(DatatypeId datatypeId, IDatatypeItem data)
        {
            lock (_sync)
            {
                _samples.Add((_samples.Count + 1, datatypeId, data));
                return _samples.Count;
            }
        }

        public void AddProfile(ConfigurationProfile profile)
        {
            lock (_sync)
            {
                _profiles.Add(profile);
            }
        }

        public Task<List<DependencySample>> LoadCollectedSamplesAsync(DatatypeId datatypeId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
        {
            lock (_sync)
            {
                return Task.FromResult(_samples
                    .Where(s => s.DatatypeId == datatypeId && s.Data.Timestamp >= fromTime && s.Data.Timestamp < toTime)
                    .Select(s => new DependencySample(s.Id, s.Data))
                    .ToList());
            }
        }

        public IAsyncEnumerable<IAnalysisDatatypeItem> LoadDailyAnalysisDataAsync(DatatypeId datatypeId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
        {
            lock (_sync)
            {
                return Analyses
                    .Where(a => a.DatatypeId == datatypeId && a.Item.AnalysisType == AnalysisType.Daily && a.Item.FromTime >= fromTime && a.Item.ToTime <= toTime)
                    .Select(a => a.Item)
                    .ToList()
                    .ToAsyncEnumerable();
            }
        }

        public Task SaveAnalysisDatatypeAsync(DatatypeId datatypeId, IEnumerable<ItemAndAppIds<IAnalysisDatatypeItem>> items, CancellationToken ct)
        {
            lock (_sync)
            {
                Analyses.AddRange(items.Select(i => (datatypeId, i.Item, i.AppIds.ToHashSet())));
            }
            return Task.CompletedTask;
        }

        public Task UpdateAnalysisWithClientAppIdAsync(IEnumerable<ItemAndAppIds<IAnalysisDatatypeItem>> items, CancellationToken ct)
        {
            lock (_sync)
            {
                foreach (var item in items)
                {
                    Analyses.Single(a => ReferenceEquals(a.Item, item.Item)).AppIds.UnionWith(item.AppIds);
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>Links the samples to the analysis; returns how many of them exist.</summary>
        public Task<int> AddCollectionAnalysisIdsAsync(AnalysisId analysisId, IEnumerable<long> sampleIds, CancellationToken ct)
        {
            lock (_sync)
            {
                var known = sampleIds.Where(id => _samples.Any(s => s.Id == id)).ToList();
                SampleLinks.AddRange(known.Select(id => (id, analysisId)));
                return Task.FromResult(known.Count);
            }
        }

        /// <summary>The stored state, or Unknown when there is no row.</summary>
        public Task<DatatypeState> LoadDatatypeStateAsync(DatatypeId datatypeId, CancellationToken ct)
        {
            lock (_sync)
            {
                return Task.FromResult(_states.TryGetValue(datatypeId, out var row) ? row.State : DatatypeState.Unknown);
            }
        }

        public Task SaveIfNotFoundDatatypeStateAsync(DatatypeId datatypeId, string name, string version, DatatypeState state, CancellationToken ct)
        {
            lock (_sync)
            {
                _states.TryAdd(datatypeId, (name, version, state));
            }
            return Task.CompletedTask;
        }

        /// <summary>Changes the stored state; false when there is no row.</summary>
        public Task<bool> UpdateDatatypeStateAsync(DatatypeId datatypeId, DatatypeState state, CancellationToken ct)
        {
            lock (_sync)
            {
                if (!_states.TryGetValue(datatypeId, out var row))
                {
                    return Task.FromResult(false);
                }
                _states[datatypeId] = row with { State = state };
                return Task.FromResult(true);
            }
        }

        public Task<IEnumerable<ConfigurationProfile>> LoadConfigurationProfilesAsync(CancellationToken ct)
        {
            lock (_sync)
            {
                return Task.FromResult<IEnumerable<ConfigurationProfile>>(_profiles.ToList());
            }
        }
    }
}
