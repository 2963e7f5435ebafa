// Stand-in for the platform's base class of analytics managers: it holds what the host hands in (the Data Manager,
// the analyzer plug-ins and their datatype metadata), starts the analyzers, reports its own initialization state and
// gathers the collected samples an analysis depends on.
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Analytics.AnalysisManager.Interfaces;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Platform.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Common.PluginInterfaces.Analytics;

public abstract class BaseAnalyticsManager<TPlugin, TMetadata>
    where TPlugin : class, IAgentPlugin
    where TMetadata : class, IAnalysisDatatypeMetadata
{
    protected readonly IDtpLog _log;
    protected IDataManager? _analyticsDm;
    protected readonly CancellationTokenSource _tokenSource = new();
    private IEnumerable<TPlugin> _plugins = [];
    private InitializationState _state = InitializationState.NotInitialized;

    protected BaseAnalyticsManager(string logId)
    {
        _log = new StderrLog(logId);
    }

    public event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;

    /// <summary>Raised once the handed-in analyzers have been started.</summary>
    protected event EventHandler? PluginsStarted;

    protected List<TPlugin> StartedPlugins { get; } = [];

    protected IEnumerable<TMetadata>? AvailableDatatypeMetadata { get; private set; }

    /// <summary>Called by the host before it starts the plug-in.</summary>
    public void SetDependencies(IDataManager dataManager, IEnumerable<TPlugin> analyzers, IEnumerable<TMetadata> metadata)
    {
        _analyticsDm = dataManager;
        _plugins = analyzers.ToList();
        AvailableDatatypeMetadata = metadata.ToList();
    }

    public ValueTask<InitializationState> GetCurrentInitializationStateAsync() => ValueTask.FromResult(_state);

    protected abstract IAnalysisManager GetAnalysisManager();

    protected void OnStart()
    {
        foreach (var plugin in _plugins)
        {
            plugin.OnStartPlugin();
            StartedPlugins.Add(plugin);
        }
        PluginsStarted?.Invoke(this, EventArgs.Empty);
        _state = InitializationState.PluginsInitialized;
        InitializationStateNotification?.Invoke(this, new InitializationStateEventArgs(_state));
    }

    protected void OnStop() => _tokenSource.Cancel();

    protected TMetadata? GetMetadata(DatatypeId datatypeId) => AvailableDatatypeMetadata?.FirstOrDefault(m => m.DatatypeId == datatypeId);

    protected CancellationTokenSource LinkToken(CancellationToken ct) => CancellationTokenSource.CreateLinkedTokenSource(ct, _tokenSource.Token);

    protected static void ValidateTimeParameters(DateTimeOffset fromTime, DateTimeOffset toTime, IDtpLog log)
    {
        if (fromTime >= toTime)
        {
            throw ExceptionExtension.CreateExceptionAndLog<ArgumentException>($"The time range {fromTime}~{toTime} does not end after it starts", log);
        }
    }

    /// <summary>The collected samples of each dependency datatype in the range, keyed by (sample type, dependency).</summary>
    protected async Task<Dictionary<(Type, DatatypeId), List<DependencySample>>> GetDependencySamplesAsync(TMetadata metadata, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
    {
        var samples = new Dictionary<(Type, DatatypeId), List<DependencySample>>();
        foreach (var dependency in metadata.DependencyDatatypeIds)
        {
            var loaded = await _analyticsDm!.LoadCollectedSamplesAsync(dependency, fromTime, toTime, ct).ConfigureAwait(false);
            foreach (var group in loaded.GroupBy(s => s.Data.GetType()))
            {
                samples[(group.Key, dependency)] = group.ToList();
            }
        }
        return samples;
    }

    /// <summary>The share of the range, 0 to 1, that the samples' intervals cover.</summary>
    protected double ComputeScore(TMetadata metadata, DateTimeOffset fromTime, DateTimeOffset toTime, Dictionary<Type, List<DependencySample>> samples)
    {
        var covered = TimeSpan.Zero;
        var coveredUntil = fromTime;
        var intervals = samples.Values.SelectMany(s => s).Select(s => s.Data).OfType<ICollectionDatatypeItem>()
            .Select(d => (Start: d.Timestamp, End: d.Timestamp + (d.Interval ?? TimeSpan.Zero)))
            .OrderBy(i => i.Start);
        foreach (var (start, end) in intervals)
        {
            var from = start > coveredUntil ? start : coveredUntil;
            var to = end < toTime ? end : toTime;
            if (to > from)
            {
                covered += to - from;
                coveredUntil = to;
            }
        }
        return covered / (toTime - fromTime);
    }
}
