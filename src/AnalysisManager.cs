/*
 * Answers analysis requests for one datatype and item over a custom, daily, weekly or monthly
 * range, and keeps each datatype's enabled or disabled state. Daily, weekly and monthly requests
 * take a keyed lock per datatype, item, analysis type and date. A request that finds its key busy
 * waits for the running one and reuses its output. Otherwise it tries the in-memory cache and the
 * stored analyses, and only then runs the matching analyzer and saves the result. Weekly and
 * monthly requests fill any day without a stored result through the daily path. Datatype states
 * are loaded once the base reports PluginsInitialized, and configuration profiles are applied
 * after that. The request and state methods wait until three conditions hold: base initialized,
 * analyzers started and states loaded.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Analytics.AnalysisManager.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.PluginInformation;
using Torritix.TechHub.Common.PluginInterfaces;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Configuration;
using Torritix.TechHub.Instrumentation;
using Torritix.TechHub.Instrumentation.CollectionManager.Interfaces;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Platform.Common;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler;
using Torritix.TechHub.Sdk.Common.Utilities;
using Torritix.TechHub.Sdk.Common.Utilities.Concurrency;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.TechHub.Analytics.AnalysisManager;

/// <summary>
/// The first two plugin requirements allow dynamic resolving and the third does not;
/// DependencyKnownTypes names the data manager and collection manager interfaces.
/// </summary>
[DtpPlugin("{c7be32e6-670a-4e0d-8752-c895859bbe0b}", "Analysis Manager Plugin", "Manages DTP data analysis.")]
[DtpPublisher]
[PluginRequires(Id = "{2f2b6c6b-b306-4a6c-933a-71ac7ae1db30}", Version = "2.2.2.7456", AllowDynamicResolving = true)]
[PluginRequires(Id = "{a7036587-de7b-46a5-a946-647c1916408d}", Version = "2.2.2.7456", AllowDynamicResolving = true)]
[PluginRequires(Id = "{7655467a-8988-4e0b-879a-db79ca2d6c4a}", Version = "2.2.2.7456", AllowDynamicResolving = false)]
[DependencyKnownTypes(typeof(IDataManager), typeof(ICollectionManager))]
public class AnalysisManager : BaseAnalyticsManager<IAnalyzer, IAnalysisDatatypeMetadata>, IAnalysisManager
{
    /// <summary>
    /// Name and Description feed the static agent plugin info, and LogId is passed to the base
    /// constructor.
    /// </summary>
    private const string Name = "Analysis Manager Plugin";
    private const string LogId = "AnalysiManager";
    private const string Description = "Manages DTP data analysis.";

    /// <summary>
    /// Set once, under a lock on _notificationSupport in OnBaseInitialized, and read by the
    /// IsBaseInitialized condition.
    /// </summary>
    private bool _baseInitialized;
    /// <summary>
    /// Holds analysis results keyed by datatype, date and analysis type, with no item id in the
    /// key; entries are written only for all-items requests with a non-empty result.
    /// </summary>
    private readonly DatatypeCache<IAnalysisDatatypeItem, CacheKey> _datatypeCache;
    /// <summary>
    /// Set at the end of LoadDatatypeStatesAsync, even when some datatypes failed to load, and read
    /// by the AreDatatypeStatesLoaded condition.
    /// </summary>
    private bool _loadedStates;
    /// <summary>
    /// Checked and set while _profilesSync is held, so the profiles are applied at most once after
    /// a load that got through its loop.
    /// </summary>
    private bool _profilesLoaded;
    /// <summary>
    /// Created in the constructor and disposed in OnStopPlugin before the base stops.
    /// </summary>
    private readonly AdminDatatypeStateWatcher<IAnalysisDatatypeMetadata>? _stateWatcher;
    /// <summary>
    /// One entry per RunningAnalysisKey. TryAcquire detects a run already in progress for a key,
    /// and AcquireAsync waits for that run to release the key.
    /// </summary>
    private readonly KeyedSemaphore<RunningAnalysisKey> _runningAnalysesAccess;
    /// <summary>
    /// Read and written only while the _datatypeStatesAccess entry for the same datatype id is
    /// held; a datatype that failed to load has no entry here.
    /// </summary>
    private readonly Dictionary<DatatypeId, DatatypeState> _datatypeStates;
    private readonly KeyedSemaphore<DatatypeId> _datatypeStatesAccess;
    /// <summary>
    /// Serializes LoadConfigurationProfilesAsync so two callers cannot apply the profiles at the
    /// same time.
    /// </summary>
    private readonly AsyncSpinLock _profilesSync;

    public AnalysisManager() : base(LogId)
    {
        _datatypeCache = new();
        _stateWatcher = new();
        _runningAnalysesAccess = new();
        _datatypeStates = new();
        _datatypeStatesAccess = new();
        _profilesSync = new();

        // _notificationSupport comes from its field initializer, which runs before this body. Its
        // three conditions are checked together by InitializationConditionsMet before
        // SignalInitialization is called.
        _notificationSupport.AddCondition(IsBaseInitialized);
        _notificationSupport.AddCondition(HasStartedAnalyzers);
        _notificationSupport.AddCondition(AreDatatypeStatesLoaded);
        // The support object's notifications are re-raised through this class's own
        // InitializationStateNotification event.
        _notificationSupport.InitializationStateNotification += ForwardInitializationStateNotification;
        // Analyzers may start after the other two conditions are already met, so each
        // PluginsStarted re-checks the conditions and signals when they are all true.
        PluginsStarted += OnInitializationConditionsChanged;
        // Runs without being awaited. It subscribes to the base notifications and also catches the
        // case where the base is already initialized.
        _ = MonitorBaseInitializationAsync();
    }

    //
    // Agent interface methods.
    //

    private static readonly AgentPluginInfo _agentPluginInfo = new()
    {
        PluginName = Name,
        PluginGuid = PluginInformation.Analytics.AnalysisManager.Guid,
        PluginVersion = "2.2.2.7456",
        PluginDescription = Description,
        PluginEnabled = true,
        PluginApiVersion = "2.2.2.7456",
    };

    /// <summary>
    /// Returns the same static instance on every call.
    /// </summary>
    public AgentPluginInfo GetAgentPluginInfo()
    {
        return _agentPluginInfo;
    }

    /// <summary>
    /// Called when the plugin starts.
    /// </summary>
    public void OnStartPlugin()
    {
        // The Disposable logs "Started." when the method ends, after base.OnStart returns or
        // throws.
        _log?.Trace("Starting...");
        using var tracer = new Disposable(() =>
        {
            _log?.Trace("Started.");
        }, _log);
        base.OnStart();
    }

    /// <summary>
    /// Called when the plugin stops.
    /// </summary>
    public void OnStopPlugin()
    {
        _log?.Trace("Stopping...");
        using var tracer = new Disposable(() =>
        {
            _log?.Trace("Stopped.");
        }, _log);
        // The state watcher is disposed before base.OnStop runs.
        _stateWatcher?.Dispose();
        base.OnStop();
    }

    //
    // Functions unique to AnalysisManager
    //
    private void LogPerformance(Performance p, string timedData)
    {
        // The span is formatted as hours:minutes:seconds.milliseconds, so a 1.25 second run logs
        // as "Run Analysis took : 00:00:01.250".
        _log.Trace($"{timedData} took : {p.ExecutionTimeSpan:hh\\:mm\\:ss\\.fff}");
    }

    private void LogAction(string taskName, DatatypeId datatypeId, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime)
    {
        // Falls back to "Unknown (value)" when there is no metadata list or no entry matches. Both
        // ends of the range are logged in local time.
        string? datatypeName = AvailableDatatypeMetadata?.FirstOrDefault(m => m.DatatypeId == datatypeId)?.Name
                                ?? $"Unknown ({datatypeId.Value})";
        _log.Info($"Start running {taskName} for {datatypeName}, item id: {itemId}, time range: {fromTime.ToLocalTime()}~{toTime.ToLocalTime()}");
    }

    /// <summary>
    /// A custom range skips the running-analysis locks and the cache and goes straight to a fresh
    /// analysis of type SpontaneousCustom, which RunAnalysisInternalAsync still saves.
    /// </summary>
    public async Task<IEnumerable<IAnalysisDatatypeItem>> RunCustomAnalysisAsync(
        ClientAppId clientAppId,
        DatatypeId datatypeId,
        ItemId itemId,
        DateTimeOffset fromTime,
        DateTimeOffset toTime,
        CancellationToken ct)
    {
        // Blocks until the plugin has signalled initialization, so no request runs before datatype
        // states exist.
        await _notificationSupport.WaitForStartAsync(ct).ConfigureAwait(true);
        // Every later step uses the token returned by the base's LinkToken rather than ct
        // directly.
        using var linkedToken = base.LinkToken(ct);

        // Unknown datatypes raise KeyNotFoundException here, and AdminDisabled ones raise
        // DisabledDatatypeException, before anything is logged or run.
        await ThrowIfDisabledDatatypeAsync(datatypeId, linkedToken.Token).ConfigureAwait(true);
        LogAction("Custom Analysis", datatypeId, itemId, fromTime, toTime);
        ValidateTimeParameters(fromTime, toTime, _log);

        return await RunAnalysisInternalAsync(clientAppId, datatypeId, itemId, fromTime, toTime, AnalysisType.SpontaneousCustom, linkedToken.Token).ConfigureAwait(true);
    }

    /// <summary>
    /// Tries four sources in turn, stopping at the first with data: a concurrent run for the same
    /// key, a concurrent all-items run, the cache or store for a finished day, and a fresh
    /// analysis.
    /// </summary>
    public async Task<IEnumerable<IAnalysisDatatypeItem>> RunDailyAnalysisAsync(
        ClientAppId clientAppId,
        DatatypeId datatypeId,
        ItemId itemId,
        DateOnly date,
        CancellationToken ct)
    {
        await _notificationSupport.WaitForStartAsync(ct).ConfigureAwait(true);
        using var linkedToken = base.LinkToken(ct);

        await ThrowIfDisabledDatatypeAsync(datatypeId, linkedToken.Token).ConfigureAwait(true);
        (var fromTime, var toTime) = ComputeDailyTimeRange(date, _log);
        LogAction("Daily Analysis", datatypeId, itemId, fromTime, toTime);

        // The cache key has no item id; the requested item is passed separately when the cache is
        // read.
        var cacheKey = new CacheKey(datatypeId, date, AnalysisType.Daily);
        // The running key includes the item, so two different specific items of the same day do
        // not block each other through this key.
        var runningAnalysisKey = new RunningAnalysisKey(datatypeId, itemId, AnalysisType.Daily, date);
        // Both handles stay null unless acquired, and the finally block releases whichever were
        // taken.
        IDisposable? locked = null;
        IDisposable? lockedAll = null;
        try
        {
            // A false result means another caller holds this exact key. The wait below takes and
            // releases the key itself, so an empty wait result lets the method carry on without
            // holding it.
            if (!_runningAnalysesAccess.TryAcquire(runningAnalysisKey, out locked))
            {
                // Someone else is running this analysis, wait for it and use its results

                var retValue = await WaitForRunningAnalysisAsync(
                            clientAppId, datatypeId, itemId, fromTime, toTime, cacheKey, runningAnalysisKey, IsOutsidePeriod(date), linkedToken.Token).ConfigureAwait(false);
                // An empty result from the concurrent run falls through to the all-items check and
                // then to the stored data.
                if (retValue.Any())
                {
                    _log.Debug($"Fulfilling {clientAppId} request for {datatypeId}{(itemId.IsSpecific ? $" and itemId {itemId}" : "")} from a concurrently ran analysis");
                    return retValue;
                }
            }
            // Same datatype, type and date as the request, but for all items, which an all-items
            // run would hold as its own running key.
            var ranAllKey = new RunningAnalysisKey(datatypeId, ItemId.All, AnalysisType.Daily, date);
            // Only a specific-item request checks this key, because an all-items request has
            // already tried the same values above.
            if (itemId.IsSpecific && !_runningAnalysesAccess.TryAcquire(ranAllKey, out lockedAll))
            {
                // Someone else is running this analysis for all items, wait for it and use its results

                var retValue = await WaitForRunningAnalysisAsync(
                    clientAppId, datatypeId, itemId, fromTime, toTime, cacheKey, ranAllKey, IsOutsidePeriod(date), linkedToken.Token).ConfigureAwait(false);
                if (retValue.Any())
                {
                    _log.Debug($"Fulfilling {clientAppId} request for {datatypeId}{(itemId.IsSpecific ? $" and itemId {itemId}" : "")} from a concurrently ran analysis for all items");
                    return retValue;
                }
            }

            {
                // Check the DataManager first, just in case another request was handled for this day before we acquired the lock

                var retValue = await CheckForCachedDataAsync(clientAppId, datatypeId, itemId, fromTime, toTime, cacheKey, IsOutsidePeriod(date), linkedToken.Token).ConfigureAwait(false);

                // CheckForCachedDataAsync returns nothing while the current date equals the
                // requested date. A request for today therefore always reaches the fresh analysis
                // below.
                if (retValue.Any())
                {
                    _log.Debug($"Fulfilling {clientAppId} request for {datatypeId}{(itemId.IsSpecific ? $" and itemId {itemId}" : "")} from a previously cached or stored analysis");
                    return retValue;
                }
            }
            {
                // Compute the specified analysis

                _log.Debug($"Fulfilling {clientAppId} request for {datatypeId}{(itemId.IsSpecific ? $" and itemId {itemId}" : "")} from a fresh analysis");
                // A fresh run is stored by RunAnalysisInternalAsync and, for all items with data,
                // also written to the cache.
                return await RunAnalysisAndUpdateCacheAsync(clientAppId, datatypeId, itemId, fromTime, toTime, AnalysisType.Daily, cacheKey, linkedToken.Token).ConfigureAwait(false);
            }
        }
        finally
        {
            // The handles are released in the finally block so a failed or cancelled run never
            // leaves its keys held.
            locked?.Dispose();
            lockedAll?.Dispose();
        }

        // The end is the next date's own local midnight. On a day where the UTC offset changes,
        // the range is therefore 23 or 25 hours long rather than 24.
        static (DateTimeOffset, DateTimeOffset) ComputeDailyTimeRange(DateOnly date, IDtpLog log)
        {
            // The day runs from its own local midnight to the next date's.
            var fromTime = LocalMidnight(date);
            var toTime = LocalMidnight(date.AddDays(1));
            ValidateTimeParameters(fromTime, toTime, log);
            return (fromTime, toTime);
        }

        // The predicate is true when the given time falls on any date other than the requested
        // one; callers pass the current time.
        static Func<DateTimeOffset, bool> IsOutsidePeriod(DateOnly date)
        {
            return d => d.ToDateOnly() != date;
        }
    }

    /// <summary>
    /// Follows the daily lock steps. It then loads the stored daily analyses for the seven days,
    /// runs the daily path for each uncovered day, and answers from the cache or store once the
    /// week is over. Otherwise it answers with the latest run of each day gathered here.
    /// </summary>
    public async Task<IEnumerable<IAnalysisDatatypeItem>> RunWeeklyAnalysisAsync(
        ClientAppId clientAppId,
        DatatypeId datatypeId,
        ItemId itemId,
        DateOnly firstDayOfWeek,
        CancellationToken ct)
    {
        await _notificationSupport.WaitForStartAsync(ct).ConfigureAwait(true);
        using var linkedToken = base.LinkToken(ct);

        await ThrowIfDisabledDatatypeAsync(datatypeId, linkedToken.Token).ConfigureAwait(true);
        // The week spans seven local midnights, from the first day to the same weekday one week
        // later.
        var fromTime = LocalMidnight(firstDayOfWeek);
        var toTime = LocalMidnight(firstDayOfWeek.AddDays(7));
        LogAction("Weekly Analysis", datatypeId, itemId, fromTime, toTime);
        ValidateTimeParameters(fromTime, toTime, _log);

        // The cache key uses the first day of the week as its date and Weekly as its type, so it
        // never matches a daily entry.
        var cacheKey = new CacheKey(datatypeId, firstDayOfWeek, AnalysisType.Weekly);
        var runningAnalysisKey = new RunningAnalysisKey(datatypeId, itemId, AnalysisType.Weekly, firstDayOfWeek);
        // One start time per day of the week. The sequence is lazy and is evaluated again each
        // time it is enumerated.
        var expectedDates = Enumerable.Range(0, 7).Select(i => fromTime.AddDays(i));
        IDisposable? locked = null;
        IDisposable? lockedAll = null;
        try
        {
            // A concurrent weekly run for the same item and week is waited for, and its results
            // are reused when it produced any.
            if (!_runningAnalysesAccess.TryAcquire(runningAnalysisKey, out locked))
            {
                // Someone else is running this analysis, wait for it and use its results

                var retValue = await WaitForRunningAnalysisAsync(clientAppId, datatypeId, itemId, fromTime, toTime, cacheKey, runningAnalysisKey, IsOutsidePeriod(expectedDates.Select(x => x.ToDateOnly())), linkedToken.Token).ConfigureAwait(false);
                if (retValue.Any())
                {
                    _log.Debug($"Fulfilling {clientAppId} request for {datatypeId}{(itemId.IsSpecific ? $" and itemId {itemId}" : "")} from a concurrently ran analysis");
                    return retValue;
                }
            }
            // The weekly all-items key is checked only for specific items, as in the daily path.
            var ranAllKey = new RunningAnalysisKey(datatypeId, ItemId.All, AnalysisType.Weekly, firstDayOfWeek);
            if (itemId.IsSpecific && !_runningAnalysesAccess.TryAcquire(ranAllKey, out lockedAll))
            {
                // Someone else is running this analysis for all items, wait for it and use its results

                var retValue = await WaitForRunningAnalysisAsync(
                        clientAppId, datatypeId, itemId, fromTime, toTime, cacheKey, ranAllKey, IsOutsidePeriod(expectedDates.Select(x => x.ToDateOnly())), linkedToken.Token).ConfigureAwait(false);
                if (retValue.Any())
                {
                    _log.Debug($"Fulfilling {clientAppId} request for {datatypeId}{(itemId.IsSpecific ? $" and itemId {itemId}" : "")} from a concurrently ran analysis for all items");
                    return retValue;
                }
            }
            // check for any daily analysis data in the database
            var retrievedData = await _analyticsDm.LoadDailyAnalysisDataAsync(datatypeId, fromTime, toTime, linkedToken.Token).ToListAsync(linkedToken.Token);

            // Checking daily date range to see if have data details from database. if any daily details are missing from database, run RunDailyAnalysisAsync for retrieving daily details.
            var dateRangesRetrieved = retrievedData.Select(x => (x.FromTime, x.ToTime));
            // Each missing day is analysed through RunDailyAnalysisAsync, which takes its own
            // daily locks and may store a new result. The daily results are gathered here and
            // answer the request while the week is in progress.
            foreach (var day in expectedDates)
            {
                // A day counts as covered when some retrieved range starts at or after that day's
                // start and ends by the next day. Because dateRangesRetrieved is a lazy projection
                // of retrievedData, results added for earlier days are seen too.
                if (!dateRangesRetrieved.Any(d => d.Item1 >= day && d.Item2 <= day.AddDays(1)))
                {
                    // The daily call waits for start, checks the datatype state and takes its own
                    // daily locks. A day still in progress can therefore come back empty.
                    retrievedData.AddRange(await RunDailyAnalysisAsync(clientAppId, datatypeId, itemId, day.ToDateOnly(), linkedToken.Token).ConfigureAwait(false));
                }
            }

            {
                // Check the DataManager

                var retValue = await CheckForCachedDataAsync(clientAppId, datatypeId, itemId, fromTime, toTime, cacheKey, IsOutsidePeriod(expectedDates.Select(x => x.ToDateOnly())), linkedToken.Token).ConfigureAwait(false);

                // The week's predicate is true only when the current date is outside the seven
                // expected dates. While the week is running, this step yields nothing and the
                // gathered days answer instead.
                if (retValue.Any())
                {
                    _log.Debug($"Fulfilling {clientAppId} request for {datatypeId}{(itemId.IsSpecific ? $" and itemId {itemId}" : "")} from a previously cached or stored analysis");
                    return retValue;
                }
            }

            // Filters the gathered daily results to the requested item and keeps the newest run
            // per day.
            return LatestRunOfEachDay(retrievedData, itemId);
        }
        finally
        {
            locked?.Dispose();
            lockedAll?.Dispose();
        }

        // The predicate is true when the time's date is not one of the expected dates; Contains
        // re-enumerates the lazy date sequence on every call.
        static Func<DateTimeOffset, bool> IsOutsidePeriod(IEnumerable<DateOnly> dates)
        {
            return d => !dates.Contains(d.ToDateOnly());
        }
    }

    /// <summary>
    /// Same flow as the weekly request, with one expected date per day of the requested month.
    /// </summary>
    public async Task<IEnumerable<IAnalysisDatatypeItem>> RunMonthlyAnalysisAsync(
        ClientAppId clientAppId,
        DatatypeId datatypeId,
        ItemId itemId,
        DateOnly monthAndYear,
        CancellationToken ct)
    {
        await _notificationSupport.WaitForStartAsync(ct).ConfigureAwait(true);
        using var linkedToken = base.LinkToken(ct);

        await ThrowIfDisabledDatatypeAsync(datatypeId, linkedToken.Token).ConfigureAwait(true);
        // The offset is taken at the first of the month, as in the daily and weekly ranges.
        var fromTime = new DateTimeOffset(monthAndYear.Year, monthAndYear.Month, 1, 0, 0, 0, TimeZoneInfo.Local.GetUtcOffset(new DateTime(monthAndYear.Year, monthAndYear.Month, 1)));
        // Gives 28 to 31, depending on the month and, for February, on leap years.
        var days = DateTime.DaysInMonth(monthAndYear.Year, monthAndYear.Month);
        // For a 30-day month this is local midnight on the first day of the following month, with
        // that date's own offset.
        var toTime = LocalMidnight(fromTime.ToDateOnly().AddDays(days));
        LogAction("Monthly Analysis", datatypeId, itemId, fromTime, toTime);
        ValidateTimeParameters(fromTime, toTime, _log);

        // The cache and running keys use monthAndYear as given. Two requests for the same month
        // with different day parts therefore get different keys.
        var cacheKey = new CacheKey(datatypeId, monthAndYear, AnalysisType.Monthly);
        var runningAnalysisKey = new RunningAnalysisKey(datatypeId, itemId, AnalysisType.Monthly, monthAndYear);
        // One start time per day of the month, counted from fromTime. The sequence is lazy and is
        // evaluated again on each use.
        var expectedDates = Enumerable.Range(0, days).Select(i => fromTime.AddDays(i));
        IDisposable? locked = null;
        IDisposable? lockedAll = null;
        try
        {
            // A concurrent run for the same key is waited for, and its results are reused when it
            // produced any.
            if (!_runningAnalysesAccess.TryAcquire(runningAnalysisKey, out locked))
            {
                // Someone else is running this analysis, wait for it and use its results

                var retValue = await WaitForRunningAnalysisAsync(clientAppId, datatypeId, itemId, fromTime, toTime, cacheKey, runningAnalysisKey, IsOutsidePeriod(expectedDates.Select(x => x.ToDateOnly())), linkedToken.Token).ConfigureAwait(false);
                if (retValue.Any())
                {
                    _log.Debug($"Fulfilling {clientAppId} request for {datatypeId}{(itemId.IsSpecific ? $" and itemId {itemId}" : "")} from a concurrently ran analysis");
                    return retValue;
                }
            }
            var ranAllKey = new RunningAnalysisKey(datatypeId, ItemId.All, AnalysisType.Monthly, monthAndYear);
            // Only specific-item requests wait on the all-items monthly key.
            if (itemId.IsSpecific && !_runningAnalysesAccess.TryAcquire(ranAllKey, out lockedAll))
            {
                // Someone else is running this analysis for all items, wait for it and use its results

                var retValue = await WaitForRunningAnalysisAsync(
                    clientAppId, datatypeId, itemId, fromTime, toTime, cacheKey, ranAllKey, IsOutsidePeriod(expectedDates.Select(x => x.ToDateOnly())), linkedToken.Token).ConfigureAwait(false);
                if (retValue.Any())
                {
                    _log.Debug($"Fulfilling {clientAppId} request for {datatypeId}{(itemId.IsSpecific ? $" and itemId {itemId}" : "")} from a concurrently ran analysis for all items");
                    return retValue;
                }
            }
            // check for any daily analysis data in the database
            var retrievedData = await _analyticsDm.LoadDailyAnalysisDataAsync(datatypeId, fromTime, toTime, linkedToken.Token).ToListAsync(linkedToken.Token);

            // Checking daily date range to see if have data details from database. if any daily details are missing from database, run RunDailyAnalysisAsync for retrieving daily details.
            var dateRangesRetrieved = retrievedData.Select(x => (x.FromTime, x.ToTime));
            // Each expected day without a stored daily range is filled through
            // RunDailyAnalysisAsync, as in the weekly path.
            foreach (var day in expectedDates)
            {
                // Results appended by earlier iterations count as coverage here because the range
                // projection reads the list lazily.
                if (!dateRangesRetrieved.Any(d => d.Item1 >= day && d.Item2 <= day.AddDays(1)))
                {
                    retrievedData.AddRange(await RunDailyAnalysisAsync(clientAppId, datatypeId, itemId, day.ToDateOnly(), linkedToken.Token).ConfigureAwait(false));
                }
            }
            {
                // Check the DataManager, just in case another request was handled for a day involved in this request before we acquired the lock
                var retValue = await CheckForCachedDataAsync(clientAppId, datatypeId, itemId, fromTime, toTime, cacheKey, IsOutsidePeriod(expectedDates.Select(x => x.ToDateOnly())), linkedToken.Token).ConfigureAwait(false);

                if (retValue.Any())
                {
                    _log.Debug($"Fulfilling {clientAppId} request for {datatypeId}{(itemId.IsSpecific ? $" and itemId {itemId}" : "")} from a previously cached or stored analysis");
                    return retValue;
                }
            }

            // Reached while the month is still running or when nothing was stored for the finished
            // month; returns the newest run per day from the gathered results.
            return LatestRunOfEachDay(retrievedData, itemId);
        }
        finally
        {
            locked?.Dispose();
            lockedAll?.Dispose();
        }

        static Func<DateTimeOffset, bool> IsOutsidePeriod(IEnumerable<DateOnly> dates)
        {
            return d => !dates.Contains(d.ToDateOnly());
        }
    }

    /// <summary>
    /// Waits for whoever holds actualKey, then reads the cache or store for the request's own cache
    /// key.
    /// </summary>
    private async Task<IEnumerable<IAnalysisDatatypeItem>> WaitForRunningAnalysisAsync(
        ClientAppId clientAppId,
        DatatypeId datatypeId,
        ItemId itemId,
        DateTimeOffset fromTime,
        DateTimeOffset toTime,
        CacheKey cacheKey,
        RunningAnalysisKey actualKey,
        Func<DateTimeOffset, bool> datePredicate,
        CancellationToken ct)
    {
        // AcquireAsync returns once the current holder releases the key. The key is then held
        // while the data is read and released when this method returns.
        using var _ = await _runningAnalysesAccess.AcquireAsync(actualKey, ct).ConfigureAwait(false);
        var retValue = await CheckCacheOrDataManagerAsync(cacheKey, clientAppId, datatypeId, itemId, fromTime, toTime, ct).ConfigureAwait(false);
        // The data is returned when the current time falls outside the period or when there is
        // data. In either case the caller treats an empty result as the signal to try the next
        // step.
        if (retValue is not null && (datePredicate(DateTimeOffset.Now) || retValue.Any()))
        {
            // return if current date is past analysis date or if there is actual data (returningSomething)
            return retValue;
        }
        return Enumerable.Empty<IAnalysisDatatypeItem>();
    }
    /// <summary>
    /// Reads the cache or store only when the current time falls outside the requested period, so a
    /// period still running is always recomputed by the caller.
    /// </summary>
    private async Task<IEnumerable<IAnalysisDatatypeItem>> CheckForCachedDataAsync(
        ClientAppId clientAppId,
        DatatypeId datatypeId,
        ItemId itemId,
        DateTimeOffset fromTime,
        DateTimeOffset toTime,
        CacheKey cacheKey,
        Func<DateTimeOffset, bool> datePredicate,
        CancellationToken ct)
    {
        if (datePredicate(DateTimeOffset.Now))
        {
            var retValue = await CheckCacheOrDataManagerAsync(cacheKey, clientAppId, datatypeId, itemId, fromTime, toTime, ct).ConfigureAwait(false);
            // The inner call returns an empty sequence rather than null when nothing is found, so
            // the caller's Any check decides whether the result is used.
            if (retValue is not null)
            {
                // Started without awaiting. It records that this client app also received these
                // stored items, and any failure is logged as a warning without affecting the
                // returned data.
                _ = UpdateAnalysisWithClientAppIdAsync(retValue, clientAppId, ct);
                return retValue;
            }
        }
        return Enumerable.Empty<IAnalysisDatatypeItem>();

        async Task UpdateAnalysisWithClientAppIdAsync(IEnumerable<IAnalysisDatatypeItem> data, ClientAppId clientAppId, CancellationToken ct)
        {
            try
            {
                await _analyticsDm.UpdateAnalysisWithClientAppIdAsync(data.Select(x => new ItemAndAppIds<IAnalysisDatatypeItem>(x, [clientAppId])), ct).ConfigureAwait(false);
            }
            catch (Exception x)
            {
                _log.Warning(x, $"Failed to update this analysis with {clientAppId} app ID");
            }
        }
    }

    /// <summary>
    /// Runs a fresh analysis and caches it only for all-items requests.
    /// </summary>
    private async Task<IEnumerable<IAnalysisDatatypeItem>> RunAnalysisAndUpdateCacheAsync(
        ClientAppId clientAppId,
        DatatypeId datatypeId,
        ItemId itemId,
        DateTimeOffset fromTime,
        DateTimeOffset toTime,
        AnalysisType analysisType,
        CacheKey cacheKey,
        CancellationToken ct)
    {
        var retValue = await RunAnalysisInternalAsync(clientAppId, datatypeId, itemId, fromTime, toTime, analysisType, ct).ConfigureAwait(false);
        // Update the cache only when the key's ItemId represents all items

        if (itemId.IsAll && retValue.Any())
        {
            // Empty results are never cached, so the next all-items request for the same key looks
            // again.
            _datatypeCache.Update(cacheKey, retValue.ToList());
        }
        return retValue;
    }

    /// <summary>
    /// Checks readiness, gathers the dependency samples for the range and runs the analyzer. It
    /// then stamps each result with the range, the run id and the input quality, saves it with the
    /// client app id, and links the samples to the run.
    /// </summary>
    private async Task<IEnumerable<IAnalysisDatatypeItem>> RunAnalysisInternalAsync(
        ClientAppId clientAppId,
        DatatypeId datatypeId,
        ItemId itemId,
        DateTimeOffset fromTime,
        DateTimeOffset toTime,
        AnalysisType analysisType,
        CancellationToken ct)
    {
        // Both timings are logged in the finally block, so they appear even when the run throws.
        var dependentSamplesPerformance = new Performance();
        var analysisPerformance = new Performance();
        try
        {
            // A null or empty metadata list means no analysis datatypes are known, so the run
            // fails as not ready.
            if (AvailableDatatypeMetadata?.Any() != true)
            {
                throw new PluginNotReadyException("No analysis datatype metadata has been discovered");
            }
            if (_analyticsDm is null)
            {
                throw new PluginNotReadyException("No IDataManager plugins have been found yet");
            }

            // see what IAnalyzer is registered for this datatype
            var metadata = AvailableDatatypeMetadata.FirstOrDefault(m => m.DatatypeId == datatypeId);
            // Picks the started analyzer whose agent PluginGuid equals the metadata's PluginId.
            var plugin = GetAnalysisPlugin(metadata!);

            // get the dependent samples
            var samples = await dependentSamplesPerformance.MeasureExecutionAsync(
                () => GetDependencySamplesAsync(metadata!, fromTime, toTime, ct))
                                .ConfigureAwait(false);

            // construct the "plugin parameters", the dependent samples per sample type, for the current plugin
            // run the plugin's analysis
            var analysis = analysisPerformance.MeasureExecution(() =>
                plugin!.RunAnalysis(datatypeId, itemId, fromTime, toTime, samples.ToDictionary(kvp => kvp.Key.Item1, kvp => kvp.Value.Select(x => x.ToSampleData())), ct).ToList()).AsEnumerable();
            // The analyzer receives the samples keyed by Type alone. ToDictionary throws on a
            // repeated key, so each Type may appear under only one datatype id.
            if (!analysis.Any())
            {
                // For a daily range ending at the next midnight, a request made during that day
                // returns the empty result at this point.
                var now = DateTimeOffset.Now;
                // Until the range is over, an empty result is returned without storing anything,
                // so a later request can still produce data for that period.
                if (now <= toTime)
                {
                    // the analyzed period is still in progress or yet to come, nothing is stored yet
                    return analysis;
                }

                // create an empty record so that we have something to store in the database
                analysis = [DatatypeItem.Empty<AnalysisDatatypeItem>(itemId, now.ToUniversalTime())];
            }
            // save the results
            // NOTE fow now we're using a comparer that only compares CollectionId for comparison of collection analysis data. If we need to modify the comparison, knowing that
            // now there could be many collection datatypes depending on a PC's configuration, the comparer will have to be able to know
            // what collection datatype each ICollectionDatatypeData came from.
            var collectionComparer = new CollectionDatatypeItemComparer<CollectionId>("CollectionId");

            // the following must be done before SaveAnalysisDatatypeAsync()
            // collection details
            // datatype details: FromTime, ToTime, AnalysisType, AnalysisId, InputQuality
            // and last but not least the datatypeitems base class properties
            var analysisId = setAnalysisDetails(analysis, metadata!, samples, collectionComparer);

            // Each result is saved together with the requesting client app id.
            await _analyticsDm.SaveAnalysisDatatypeAsync(datatypeId, analysis.Select(x => new ItemAndAppIds<IAnalysisDatatypeItem>(x, [clientAppId])), ct).ConfigureAwait(false);

            // Checking for missing dependency samples
            // When any samples are missing from the dependency details, options are to log and/or create an alert

            int perCollectionCount = samples.Values.SelectMany(s => s).Count();
            // Links every dependency sample id to the new analysis id, and the data manager
            // reports how many were linked.
            int assignedCount = await _analyticsDm.AddCollectionAnalysisIdsAsync(analysisId, samples.Values.SelectMany(s => s).Select(s => s.Id), ct).ConfigureAwait(false);

            // A shortfall is only logged; the analysis is still returned.
            if (assignedCount != perCollectionCount)
            {
                _log.Warning($"Only added {assignedCount}/{perCollectionCount} to the database!");
            }

            return analysis;

            // Builds the per-datatype collection details and the input score, assigns a single new
            // AnalysisId to every result item, and returns that id.
            AnalysisId setAnalysisDetails(
                IEnumerable<IAnalysisDatatypeItem> analysis,
                IAnalysisDatatypeMetadata metadata,
                Dictionary<(Type, DatatypeId), List<DependencySample>> samples,
                CollectionDatatypeItemComparer<CollectionId> comparer)
            {
                // For each sample group, counts the distinct collection items by CollectionId and
                // sums their intervals, with a missing interval counting as zero. Three distinct
                // items of 10 s, 20 s and no interval give a count of 3 and 30 s.
                var collections = samples
                                   .Select(kvp => (Id: kvp.Key.Item2, Items: kvp.Value.SelectWhere(x => x.Data, d => d is ICollectionDatatypeItem).Cast<ICollectionDatatypeItem>().Distinct(comparer)))
                                   .Select(o => (o.Id, new CollectionInfo(o.Items.Count(), TimeSpan.FromMilliseconds(o.Items.Sum(x => x.Interval?.TotalMilliseconds ?? 0)))));

                // The score is computed from the metadata, the range and the samples grouped by
                // Type.
                var analysisScore = ComputeScore(metadata, fromTime, toTime, samples.ToDictionary(kvp => kvp.Key.Item1, kvp => kvp.Value));

                // Every item of this run shares this id, and LatestRunOfEachDay groups by it to
                // tell runs apart.
                var analysisId = GuidIdentifier<AnalysisId>.New();
                foreach (var an in analysis)
                {
                    // Every result item gets the same collection details, range, run id, type,
                    // score and analyzer identity.
                    an.CollectionDetails = collections;
                    an.FromTime = fromTime;
                    an.ToTime = toTime;
                    an.AnalysisId = analysisId;
                    an.AnalysisType = analysisType;
                    an.InputQuality = analysisScore;
                    an.PluginId = metadata.PluginId!;
                    an.PluginVersion = metadata.PluginVersion!;
                }

                // The id is used afterwards to link the dependency samples to this run.
                return analysisId;
            }
        }
        finally
        {
            LogPerformance(dependentSamplesPerformance, "Analysis Dependency Samples");
            LogPerformance(analysisPerformance, "Run Analysis");
        }
    }

    /// <summary>
    /// Tries the cache first and the data manager second; each lookup is timed and logged.
    /// All-items results from the data manager are written back to the cache.
    /// </summary>
    private async Task<IEnumerable<IAnalysisDatatypeItem>> CheckCacheOrDataManagerAsync(CacheKey cacheKey, ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
    {
        // The two local wrappers give the performance measurer no-argument delegates.
        async Task<IEnumerable<IAnalysisDatatypeItem>> checkCache()
        {
            return await CheckCacheAsync(clientAppId, datatypeId, itemId, cacheKey, ct).ConfigureAwait(false);
        }
        async Task<IEnumerable<IAnalysisDatatypeItem>> checkDatamanager()
        {
            return await CheckDataManagerAsync(clientAppId, datatypeId, itemId, fromTime, toTime, ct).ConfigureAwait(false);
        }

        // The cache timing is logged in the finally block, even when the cache lookup returns
        // early with data.
        var cachePerformance = new Performance();
        try
        {
            // Retrieve from the cache if this request is for all items
            var ret = await cachePerformance.MeasureExecutionAsync(checkCache).ConfigureAwait(false);

            if (ret.Any())
            {
                return ret;
            }
        }
        finally
        {
            // Logs as "Retreived <key> and it took : ...", spelled as it stands.
            LogPerformance(cachePerformance, $"Retreived {cacheKey} and it");
        }

        var dataManagerPerformance = new Performance();
        try
        {
            // Retrieve from the database
            var ret = await dataManagerPerformance.MeasureExecutionAsync(checkDatamanager).ConfigureAwait(false);

            if (ret.Any())
            {
                // Update the cache, which happens when the key's ItemId represents all items
                if (itemId.IsAll && ret.Any())
                {
                    // The cache gets its own list built from the stored results.
                    _datatypeCache.Update(cacheKey, ret.ToList());
                }

                return ret;
            }
        }
        finally
        {

            LogPerformance(dataManagerPerformance, $"Check Data Manager");
        }

        // Reached when both sources are empty or failed; callers see no data rather than an
        // exception.
        return Enumerable.Empty<IAnalysisDatatypeItem>();

        async Task<IEnumerable<IAnalysisDatatypeItem>> CheckCacheAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, CacheKey key, CancellationToken ct)
        {
            // The cache read receives the item id alongside the key, which has none of its own.
            return await CheckStoreAsync(clientAppId, datatypeId, itemId, () => Task.FromResult(_datatypeCache.Get(key, itemId, TimeSpan.MaxValue)), "the cache", ct).ConfigureAwait(false);
        }

        async Task<IEnumerable<IAnalysisDatatypeItem>> CheckDataManagerAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
        {
            return await CheckStoreAsync(clientAppId, datatypeId, itemId, async () => await LoadLatestAnalysisAsync(datatypeId, itemId, fromTime, toTime, ct).ConfigureAwait(false), "the Data Manager", ct).ConfigureAwait(false);
        }

        async Task<List<IAnalysisDatatypeItem>> LoadLatestAnalysisAsync(DatatypeId datatypeId, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
        {
            // Loads the stored daily analyses for the range, then keeps the newest run per day for
            // the requested item.
            return LatestRunOfEachDay(await _analyticsDm.LoadDailyAnalysisDataAsync(datatypeId, fromTime, toTime, ct).ToListAsync(ct).ConfigureAwait(false), itemId);
        }

        // Wraps a lookup so that a thrown exception is logged at Debug level and turned into an
        // empty result, just as a null or empty list is.
        async Task<IEnumerable<IAnalysisDatatypeItem>> CheckStoreAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, Func<Task<List<IAnalysisDatatypeItem>>> retrievalFunc, string name, CancellationToken ct)
        {
            try
            {
                var items = await retrievalFunc().ConfigureAwait(false);
                if (items?.Any() == true)
                {
                    _log.Trace($"{nameof(CheckStoreAsync)} {datatypeId}'s {items.Count} item(s) retrieved from {name}");
                    return items;
                }
            }
            catch (Exception x)
            {
                _log.Debug(x, $"clientAppId({clientAppId}), datatypeId({datatypeId}), itemId({itemId}), source(\"{name}\")");
            }
            return Enumerable.Empty<IAnalysisDatatypeItem>();
        }
    }

    /// <summary>
    /// The offset is taken at midnight of the given date, so each midnight uses that date's own UTC
    /// offset.
    /// </summary>
    private static DateTimeOffset LocalMidnight(DateOnly date)
    {
        // each date's midnight carries that date's own UTC offset, so ranges spanning a daylight saving change stay exact
        return date.ToLocalMidnight(TimeZoneInfo.Local.GetUtcOffset(date.ToDateTime(TimeOnly.MinValue)));
    }

    /// <summary>
    /// Example: if runs A and B cover the same FromTime and B's latest Timestamp is later, only B's
    /// items are kept. Items for other items are dropped unless itemId is all, and empty input
    /// gives an empty list.
    /// </summary>
    private static List<IAnalysisDatatypeItem> LatestRunOfEachDay(IEnumerable<IAnalysisDatatypeItem> items, ItemId itemId)
    {
        // keep only the most recent analysis run of each day of the requested period
        return items.Where(x => itemId.IsAll || x.ItemId == itemId)
            .GroupBy(x => x.AnalysisId)
            .GroupBy(run => run.First().FromTime)
            .SelectMany(day => day.MaxBy(run => run.Max(y => y.Timestamp))!)
            .ToList();
    }

    #region Datatype enable / disable logic

    /// <summary>
    /// Sets the state of the specified datatype.
    /// </summary>
    /// <param name="datatypeId">The datatype id.</param>
    /// <param name="state">The state.</param>
    /// <param name="role">The role of the caller.</param>
    /// <param name="ct">The notification\completion token.</param>
    /// <exception cref="Configuration.ConfigurationException">Thrown when a caller without role UserRole.Admin attempts to change
    /// the specified datatype from or to the admin disabled state.</exception>
    /// <exception cref="KeyNotFoundException">Thrown when the item is not found.</exception>
    public async Task SetDatatypeStateAsync(DatatypeId datatypeId, DatatypeState state, UserRole role, CancellationToken ct)
    {
        // Waits for initialization before taking the datatype's lock.
        await _notificationSupport.WaitForStartAsync(ct).ConfigureAwait(false);
        await SetDatatypeStateInternalAsync(datatypeId, state, role, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets the state of the specified datatype.
    /// </summary>
    /// <param name="datatypeId">The datatype id.</param>
    /// <param name="ct">The notification\completion token.</param>
    /// <returns>The state of the specified datatype.</returns>
    /// <exception cref="KeyNotFoundException">Thrown when the item is not found.</exception>
    public async Task<DatatypeState> GetDatatypeStateAsync(DatatypeId datatypeId, CancellationToken ct)
    {
        // Waits for initialization, then reads the in-memory state under the datatype's lock.
        await _notificationSupport.WaitForStartAsync(ct).ConfigureAwait(false);
        return await GetDatatypeStateInternalAsync(datatypeId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Raised after each state change and once per datatype when states are loaded, with Unknown as
    /// the previous state.
    /// </summary>
    public event EventHandler<DatatypeStateChangedEventArgs>? DatatypeStateChanged;
    /// <summary>
    /// The base class gets this instance as its analysis manager.
    /// </summary>
    protected override IAnalysisManager GetAnalysisManager() => this;

    /// <summary>
    /// Validates the caller's role against the current and requested states and persists Admin
    /// changes before updating memory. It then raises DatatypeStateChanged, all while holding the
    /// datatype's lock.
    /// </summary>
    private async Task SetDatatypeStateInternalAsync(DatatypeId datatypeId, DatatypeState state, UserRole role, CancellationToken ct)
    {
        // States exist only after metadata has been discovered, so a call made earlier is
        // rejected.
        if (AvailableDatatypeMetadata is null)
        {
            throw new DtpException("Cannot call SetDatatypeStateAsync before the collectors have been started.");
        }

        // The lock is held until the method returns, so other callers waiting on this datatype's
        // entry proceed only after persistence and the event handlers finish.
        using var _ = await _datatypeStatesAccess.AcquireAsync(datatypeId, ct).ConfigureAwait(false);
        // Only allow Admins to change the datatype from or to the admin disabled state.

        if (!_datatypeStates.TryGetValue(datatypeId, out DatatypeState previousState))
        {
            throw new KeyNotFoundException($"Unknown datatype {datatypeId} - it may not have been discovered yet");
        }
        // Example: a User moving a datatype from AdminDisabled to AdminEnabled, or from any state
        // to AdminDisabled, gets a ConfigurationException.
        if (previousState is DatatypeState.AdminDisabled || state is DatatypeState.AdminDisabled)
        {
            if (role != UserRole.Admin)
            {
                throw new Configuration.ConfigurationException($"A caller with role {role} cannot change a datatype from/to {DatatypeState.AdminDisabled}");
            }
        }

        // Only Admin changes are written to the database. Changes made with another role, such as
        // the profile enables, live only in memory.
        if (role == UserRole.Admin)
        {
            // try persisting the state

            try
            {
                // A false result or an exception is logged and rethrown, and the in-memory state
                // stays as it was.
                if (!await _analyticsDm.UpdateDatatypeStateAsync(datatypeId, state, ct).ConfigureAwait(false))
                {
                    throw new DtpException($"The admin state change was not persisted to the DB");
                }
            }
            catch (Exception x)
            {
                _log.Error(x, "Failed to persist admin state change");
                throw;
            }
        }

        // The in-memory state changes only after any required persistence has succeeded.
        _datatypeStates[datatypeId] = state;

        // With no subscribers, a completed task is awaited instead.
        await (DatatypeStateChanged?.SafeInvokeAsync(this, new DatatypeStateChangedEventArgs(datatypeId, previousState, state)) ?? Task.CompletedTask).ConfigureAwait(false);

    }

    /// <summary>
    /// Reads the state under the datatype's lock and rejects AdminDisabled; unknown datatypes fail
    /// in the read with KeyNotFoundException.
    /// </summary>
    private async Task ThrowIfDisabledDatatypeAsync(DatatypeId datatypeId, CancellationToken ct)
    {
        var state = await GetDatatypeStateInternalAsync(datatypeId, ct).ConfigureAwait(false);

        ThrowIfDisabledDatatype(state, datatypeId);
    }

    /// <summary>
    /// Only AdminDisabled blocks a request; every other state lets it run.
    /// </summary>
    private void ThrowIfDisabledDatatype(DatatypeState state, DatatypeId datatypeId)
    {
        if (state == DatatypeState.AdminDisabled)
        {
            throw ExceptionExtension.CreateExceptionAndLog<DisabledDatatypeException>($"The datatype {datatypeId} is currently disabled ", _log);
        }
    }

    /// <summary>
    /// The request methods surface this KeyNotFoundException for datatypes absent from the
    /// dictionary, including those whose state failed to load.
    /// </summary>
    private async Task<DatatypeState> GetDatatypeStateInternalAsync(DatatypeId datatypeId, CancellationToken ct)
    {
        using var _ = await _datatypeStatesAccess.AcquireAsync(datatypeId, ct).ConfigureAwait(false);
        if (!_datatypeStates.TryGetValue(datatypeId, out DatatypeState state))
        {
            throw new KeyNotFoundException($"Unknown datatype {datatypeId} - it may not have been discovered yet");
        }
        return state;
    }

    /// <summary>
    /// Returns null when no started analyzer's agent PluginGuid equals the metadata's PluginId.
    /// </summary>
    private IAnalyzer? GetAnalysisPlugin(IAnalysisDatatypeMetadata metadata)
    {
        return StartedPlugins.FirstOrDefault(p => p.GetAgentPluginInfo().PluginGuid == metadata.PluginId);
    }

    /// <summary>
    /// Fills _datatypeStates from the stored states, saving the metadata default where none is
    /// valid, then raises a change event per datatype.
    /// </summary>
    private async Task LoadDatatypeStatesAsync(CancellationToken ct)
    {
        // After one completed pass, later calls return at once.
        if (_loadedStates)
        {
            return;
        }

        if (_analyticsDm is null)
        {
            throw new PluginNotReadyException("The Data Manager dependency has not been initialized yet");
        }
        // Throws before the loop when no analysis metadata has been discovered, so _loadedStates
        // stays false and the load can be retried.
        if (AvailableDatatypeMetadata is null || !AvailableDatatypeMetadata.Any())
        {
            throw new PluginNotReadyException("The analyzers have not been initialized yet");
        }

        foreach (var metadata in AvailableDatatypeMetadata)
        {
            try
            {
                var storedDefaultState = await _analyticsDm.LoadDatatypeStateAsync(metadata.DatatypeId, ct).ConfigureAwait(false);
                // A missing or undefined stored value is replaced by the metadata's default state.
                // That default is saved only if the store has no entry, and it is used in memory
                // either way.
                if (!EnumValidator.IsValid(storedDefaultState))
                {
                    // there's no stored state for this metadata, or its not valid (i.e. unknown)... store the default state found in the metadata

                    await _analyticsDm.SaveIfNotFoundDatatypeStateAsync(metadata.DatatypeId, metadata.Name!, metadata.Version!, metadata.DefaultState, ct).ConfigureAwait(false);
                    storedDefaultState = metadata.DefaultState;
                }

                // apparently this fellow is legit... cache the datatype state

                using (await _datatypeStatesAccess.AcquireAsync(metadata.DatatypeId, ct).ConfigureAwait(false))
                {
                    // The write is made under the datatype's lock, like every other access to the
                    // dictionary.
                    _datatypeStates[metadata.DatatypeId] = storedDefaultState;
                }

                // Subscribers see each loaded datatype as a change from Unknown to its loaded
                // state.
                if (DatatypeStateChanged is not null)
                {
                    await DatatypeStateChanged.SafeInvokeAsync(this, new DatatypeStateChangedEventArgs(metadata.DatatypeId, DatatypeState.Unknown, storedDefaultState)).ConfigureAwait(false);
                }
                _log.Trace(metadata.DatatypeId, $"{nameof(LoadDatatypeStatesAsync)}: added with state {storedDefaultState}!");
            }
            catch (Exception x)
            {
                // A failure affects only this datatype: it is logged as an error with details at
                // Debug level, and the datatype stays out of the dictionary.
                var text = "Failed to load the datatype state.";
                _log.Error(metadata.DatatypeId, text).Debug(metadata.DatatypeId, x, text);
            }
        }

        // Set after the loop even when some datatypes failed, which satisfies the
        // AreDatatypeStatesLoaded condition.
        _loadedStates = true;
    }

    /// <summary>
    /// Loads the configuration profiles and enables each analysis datatype named by an Added
    /// profile. Every failure is caught and logged, so the method never throws to its caller.
    /// </summary>
    private async Task LoadConfigurationProfilesAsync(CancellationToken ct)
    {
        try
        {
            // Waits with no timeout for the spin lock, so concurrent callers run one after another
            // and later ones see _profilesLoaded.
            using var _ = await _profilesSync.SpinAsync(Timeout.InfiniteTimeSpan, ct).ConfigureAwait(false);
            if (_profilesLoaded)
            {
                return;
            }

            if (_analyticsDm is null)
            {
                throw new PluginNotReadyException("The Data Manager dependency has not been initialized yet");
            }

            // An exception here skips to the outer catch, leaving _profilesLoaded false.
            var profiles = await _analyticsDm.LoadConfigurationProfilesAsync(ct).ConfigureAwait(false);
            foreach (var profile in profiles)
            {
                // we only handle "Added" profiles as a means to enable datatypes...

                if (profile.State != ProfileState.Added)
                {
                    continue;
                }
                foreach(var datatypeId in profile.DatatypeIds)
                {
                    // Datatype ids with no analysis metadata are logged and skipped.
                    if (GetMetadata(datatypeId) is null)
                    {
                        // not an analysis datatype.

                        _log.Info($"{datatypeId} is not an analysis datatypeId");
                        continue;
                    }

                    try
                    {
                        // Called with UserRole.User, so a datatype in AdminDisabled throws and is
                        // skipped, and the enable is kept only in memory.
                        await SetDatatypeStateInternalAsync(datatypeId, DatatypeState.AdminEnabled, UserRole.User, ct).ConfigureAwait(false);
                        _log.Info($"Enabled datatype {datatypeId} for profile {profile.ProfileName}");
                    }
                    catch (Exception x)
                    {
                        // A failure for one datatype is logged and the loop moves on to the next.
                        _log.Error($"Failed to submit configuration profile custom alert request for datatypeId {datatypeId}").Debug(x);
                    }
                }
            }

            // Reached only when the whole profile loop finished, even if some individual datatypes
            // failed inside it.
            _profilesLoaded = true;
        }
        catch (Exception x)
        {
            // Any exception, including cancellation, is logged as a warning and swallowed.
            _log.Warning(x, "An unexpected exception occurred in LoadConfigurationProfilesAsync");
        }
    }
    #endregion

    #region initialization status

    /// <summary>
    /// Starts the one-time background load when the base first reports PluginsInitialized; any
    /// other state is ignored.
    /// </summary>
    private void OnBaseInitialized(InitializationState state)
    {
        // The guard makes sure the load runs only once, even if both
        // MonitorBaseInitializationAsync and the notification report PluginsInitialized; the lock makes
        // its check and set one step.
        lock (_notificationSupport)
        {
            if (!_baseInitialized && state == InitializationState.PluginsInitialized)
            {
                _baseInitialized = true;
                // The background task uses the base's token source, so stopping the plugin can
                // cancel the load.
                _ = Task.Run(async () =>
                    {
                        try
                        {
                            // States are loaded first because AreDatatypeStatesLoaded is one of
                            // the conditions checked right after.
                            await LoadDatatypeStatesAsync(_tokenSource.Token).ConfigureAwait(false);

                            // If analyzers have not started yet, nothing is signalled here and the
                            // PluginsStarted handler signals later.
                            if (_notificationSupport.InitializationConditionsMet())
                            {
                                _notificationSupport.SignalInitialization();
                            }

                            // load the configuration profiles only if we haven't been using these.

                            if (!_profilesLoaded)
                            {
                                // NOTE the following doesn't return until all the profiles have been loaded.

                                await LoadConfigurationProfilesAsync(_tokenSource.Token).ConfigureAwait(false);
                            }
                        }
                        catch (Exception x)
                        {
                            // An exception from the state load is logged here, so the profiles are
                            // not applied and initialization is not signalled by this task.
                            _log.Warning(x, "OnBaseInitialized: An exception occurred while initializing");
                        }
                    });
            }
        }
    }

    /// <summary>
    /// Signals only when all three registered conditions hold at the moment of the event.
    /// </summary>
    private void OnInitializationConditionsChanged(object? sender, EventArgs e)
    {
        if (_notificationSupport.InitializationConditionsMet())
        {
            _notificationSupport.SignalInitialization();
        }
    }

    /// <summary>
    /// True once OnBaseInitialized has seen PluginsInitialized.
    /// </summary>
    private bool IsBaseInitialized()
    {
        return _baseInitialized;
    }

    /// <summary>
    /// False while StartedPlugins is null or empty.
    /// </summary>
    private bool HasStartedAnalyzers()
    {
        return StartedPlugins is not null && StartedPlugins.Any();
    }

    /// <summary>
    /// True once LoadDatatypeStatesAsync has finished its loop.
    /// </summary>
    private bool AreDatatypeStatesLoaded()
    {
        return _loadedStates;
    }

    /// <summary>
    /// Re-raises with the original sender and arguments.
    /// </summary>
    private void ForwardInitializationStateNotification(object? sender, InitializationStateEventArgs e)
    {
        InitializationStateNotification.SafeInvoke(sender, e);
    }

    /// <summary>
    /// Subscribes before asking for the current state, so a transition in between is not missed. If
    /// both paths report PluginsInitialized, the guard in OnBaseInitialized runs the load once.
    /// </summary>
    private async Task MonitorBaseInitializationAsync()
    {
        base.InitializationStateNotification += OnBaseInitializationStateNotification;
        // This reads the base class's own state, not the combined state that this class's
        // GetCurrentInitializationStateAsync reports.
        if (await base.GetCurrentInitializationStateAsync().ConfigureAwait(false) == InitializationState.PluginsInitialized)
        {
            OnBaseInitialized(InitializationState.PluginsInitialized);
        }
    }

    /// <summary>
    /// Passes every base state change to OnBaseInitialized, which acts only on PluginsInitialized.
    /// </summary>
    private void OnBaseInitializationStateNotification(object? sender, InitializationStateEventArgs e)
    {
        OnBaseInitialized(e.CurrentState);
    }

    #region IInitializationNotificationSupport implementation

    /// <summary>
    /// Field initializers run before the constructor body, so this exists when the constructor
    /// registers its conditions.
    /// </summary>
    private readonly InitializationNotificationSupport _notificationSupport = new();

    /// <summary>
    /// Raised by ForwardInitializationStateNotification whenever the support object reports a
    /// change.
    /// </summary>
    public event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;

    /// <summary>
    /// Reports the state of this plugin's combined conditions, which can differ from the base's
    /// state.
    /// </summary>
    public ValueTask<InitializationState> GetCurrentInitializationStateAsync()
    {
        return _notificationSupport.GetCurrentInitializationStateAsync();
    }

    #endregion

    #endregion

    /// <summary>
    /// Has no item id, so one entry serves every item of a datatype, date and type. The requested
    /// item is passed separately on reads.
    /// </summary>
    private record CacheKey(DatatypeId DatatypeId, DateOnly Date, AnalysisType AnalysisType);

    /// <summary>
    /// Record equality by value lets separate requests with the same datatype, item, type and date
    /// map to the same semaphore entry.
    /// </summary>
    private record RunningAnalysisKey(DatatypeId DatatypeId, ItemId ItemId, AnalysisType AnalysisType, DateOnly Date);
}
