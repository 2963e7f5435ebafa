/*
 * Exercises an AnalysisManager started the way the host starts it, against an in-memory Data
 * Manager that holds samples, datatype states, profiles, stored analyses and sample links, with a
 * single IntervalAnalyzer. Each test fills samples or states, starts one or more managers over the
 * same store through StartAsync, then checks the returned items, the datatype states and what was
 * written to the store. A module initializer sets the process time zone to Europe/Berlin before
 * any test runs, so ranges built from local midnight see two different UTC offsets over the year.
 */
using Torritix.TechHub.Analytics.AnalysisManager;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Configuration;
using Torritix.TechHub.Instrumentation;
using Torritix.TechHub.Platform.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Metadata;
using Xunit;

namespace AnalysisManagerTests;

/// <summary>
/// On Linux and macOS .NET takes the local zone from TZ; ClearCachedData drops a TimeZoneInfo.Local
/// that may already be cached, so the next read sees Europe/Berlin.
/// </summary>
internal static class BerlinTime
{
    /// <summary>The tests run in a zone with daylight saving time.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Set()
    {
        Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
        TimeZoneInfo.ClearCachedData();
    }
}

public class AnalysisManagerTests
{
    /// <summary>
    /// Activity is the collected datatype the samples are stored under; ActivityTime and Other are
    /// analysis datatypes described as computed from it.
    /// </summary>
    private static readonly DatatypeId Activity = new("activity");
    private static readonly DatatypeId ActivityTime = new("activity-time");
    private static readonly DatatypeId Other = new("other-time");
    private static readonly ClientAppId App = new("app");
    private static readonly DateOnly Day = new(2026, 2, 10);
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// xUnit makes a new test-class instance per test, so each test gets an empty store, and every
    /// manager started within one test shares it.
    /// </summary>
    private readonly InMemoryDataManager _dm = new();

    /// <summary>
    /// A DateTime of unspecified kind takes the local offset of its own date, so a February sample
    /// at 9 gets +01:00 in Berlin and a July one +02:00.
    /// </summary>
    private void Sample(string item, DateOnly day, int hour, int hours)
        => _dm.AddSample(Activity, new CollectedSample { ItemId = new(item), Timestamp = new DateTimeOffset(day.ToDateTime(new TimeOnly(hour, 0))), Interval = TimeSpan.FromHours(hours) });

    private static AnalysisDatatypeMetadata Describe(DatatypeId datatypeId) => IntervalAnalyzer.Describe(datatypeId, Activity, DatatypeState.Enabled);

    /// <summary>Starts an analysis manager as the host does: Data Manager, analyzer and metadata handed in, then OnStartPlugin.</summary>
    private async Task<AnalysisManager> StartAsync(params DatatypeId[] datatypeIds)
    {
        var manager = new AnalysisManager();
        // With no ids given, only ActivityTime is described.
        manager.SetDependencies(_dm, [new IntervalAnalyzer()], (datatypeIds.Length > 0 ? datatypeIds : [ActivityTime]).Select(Describe));
        // RunContinuationsAsynchronously keeps the test from resuming on the thread that raises
        // the notification.
        var initialized = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribing before OnStartPlugin ensures the Initialized notification cannot be raised
        // before anyone listens.
        manager.InitializationStateNotification += (_, e) => { if (e.CurrentState == InitializationState.Initialized) initialized.TrySetResult(); };
        manager.OnStartPlugin();
        // Fails with a TimeoutException if Initialized is not reported within 10 seconds.
        await initialized.Task.WaitAsync(TimeSpan.FromSeconds(10));
        return manager;
    }

    [Fact]
    public async Task StartLoadsTheStatesAndStopCancelsRequests()
    {
        // Other is stored as AdminDisabled before start, while ActivityTime has no stored state;
        // the asserts show the stored state wins over the Enabled metadata and that a missing one
        // is saved as Enabled.
        await _dm.SaveIfNotFoundDatatypeStateAsync(Other, "other", "1", DatatypeState.AdminDisabled, None);
        var manager = await StartAsync(ActivityTime, Other);

        Assert.Equal(InitializationState.Initialized, await manager.GetCurrentInitializationStateAsync());
        Assert.Equal("{c7be32e6-670a-4e0d-8752-c895859bbe0b}", manager.GetAgentPluginInfo().PluginGuid);
        Assert.Equal(DatatypeState.AdminDisabled, await manager.GetDatatypeStateAsync(Other, None));
        Assert.Equal(DatatypeState.Enabled, await manager.GetDatatypeStateAsync(ActivityTime, None));
        Assert.Equal(DatatypeState.Enabled, await _dm.LoadDatatypeStateAsync(ActivityTime, None));

        manager.OnStopPlugin();
        // The request fails with an OperationCanceledException even though its own token is None,
        // because the manager was stopped.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => manager.RunDailyAnalysisAsync(App, ActivityTime, ItemId.All, Day, None));
    }

    [Fact]
    public async Task AddedProfilesEnableTheirAnalysisDatatypes()
    {
        var removedOnly = new DatatypeId("removed-time");
        await _dm.SaveIfNotFoundDatatypeStateAsync(Other, "other", "1", DatatypeState.AdminDisabled, None);
        // removedOnly appears only in a Removed profile; Other, Activity and ActivityTime appear
        // in an Added one.
        _dm.AddProfile(new ConfigurationProfile("old", ProfileState.Removed, [removedOnly]));
        _dm.AddProfile(new ConfigurationProfile("office", ProfileState.Added, [Other, Activity, ActivityTime]));
        var manager = await StartAsync(ActivityTime, Other, removedOnly);

        // the profiles are applied just after initialization, in their order
        for (var i = 0; await manager.GetDatatypeStateAsync(ActivityTime, None) != DatatypeState.AdminEnabled; i++)
        {
            Assert.True(i < 500, "the Added profile did not enable its datatype");
            await Task.Delay(10);
        }
        // The Added profile does not lift the stored AdminDisabled state, and the Removed profile
        // leaves its datatype at Enabled.
        Assert.Equal(DatatypeState.AdminDisabled, await manager.GetDatatypeStateAsync(Other, None));
        Assert.Equal(DatatypeState.Enabled, await manager.GetDatatypeStateAsync(removedOnly, None));
    }

    [Fact]
    public async Task DailyAnalysisIsStoredAndServedFromTheStoreOnceTheDayIsOver()
    {
        // On Day pc1 has 2 h + 1 h = 3 h and pc2 3 h; the next-day sample of pc2 must not count.
        Sample("pc1", Day, 9, 2);
        Sample("pc1", Day, 14, 1);
        Sample("pc2", Day, 10, 3);
        Sample("pc2", Day.AddDays(1), 10, 5);
        var manager = await StartAsync();

        var items = (await manager.RunDailyAnalysisAsync(App, ActivityTime, ItemId.All, Day, None)).Cast<IntervalTotalItem>().ToList();

        Assert.Equal(new Dictionary<string, TimeSpan> { ["pc1"] = TimeSpan.FromHours(3), ["pc2"] = TimeSpan.FromHours(3) }, items.ToDictionary(i => i.ItemId.Value!, i => i.Total));
        // 5/24 matches the hours the day's samples cover together, 9 to 13 and 14 to 15, out of
        // 24.
        Assert.All(items, i => Assert.Equal(5.0 / 24, i.InputQuality, 6));
        Assert.All(_dm.Analyses, a => Assert.Contains(App, a.AppIds));
        // The three Day samples, ids 1 to 3 in the order added, all link to the analysis id of the
        // first item; the next-day sample, id 4, gets no link.
        Assert.Equal([(1L, items[0].AnalysisId!), (2L, items[0].AnalysisId!), (3L, items[0].AnalysisId!)], _dm.SampleLinks);

        // A second manager over the same store, for another app and only pc2: Assert.Same shows
        // the stored item object comes back, and the count of 2 shows nothing was analysed again.
        var again = await (await StartAsync()).RunDailyAnalysisAsync(new ClientAppId("other-app"), ActivityTime, new ItemId("pc2"), Day, None);

        Assert.Same(items[1], Assert.Single(again));
        Assert.Equal(2, _dm.Analyses.Count);
    }

    [Fact]
    public async Task WeeklyAnalysisRunsTheMissingDays()
    {
        // Both samples fall in the seven days from the requested start, the second on the last of
        // them.
        Sample("pc1", Day, 9, 1);
        Sample("pc1", new DateOnly(2026, 2, 15), 9, 2);
        var manager = await StartAsync();
        // Day is stored before the weekly run, which therefore analyses only the other six days.
        await manager.RunDailyAnalysisAsync(App, ActivityTime, ItemId.All, Day, None);

        var items = await manager.RunWeeklyAnalysisAsync(App, ActivityTime, ItemId.All, new DateOnly(2026, 2, 9), None);

        // the latest run of each day, an empty item for a day without samples
        Assert.Equal(7, items.Count());
        Assert.Equal([TimeSpan.FromHours(1), TimeSpan.FromHours(2)], items.OfType<IntervalTotalItem>().OrderBy(i => i.FromTime).Select(i => i.Total));
        // Seven distinct analysis ids: Day's stored run plus the six new days.
        Assert.Equal(7, _dm.Analyses.Select(a => a.Item.AnalysisId).Distinct().Count());

        // a week in progress answers with its days so far, and stores nothing for the days to come
        var today = DateOnly.FromDateTime(DateTime.Now);
        // A sample three days ago makes the first day of the running week total 3 h.
        Sample("pc2", today.AddDays(-3), 9, 3);
        var thisWeek = await manager.RunWeeklyAnalysisAsync(App, ActivityTime, ItemId.All, today.AddDays(-3), None);

        Assert.Equal(TimeSpan.FromHours(3), Assert.IsType<IntervalTotalItem>(thisWeek.First()).Total);
        // Days still ahead in the running week leave no stored analysis.
        Assert.All(_dm.Analyses, a => Assert.True(a.Item.FromTime < DateTimeOffset.Now));
    }

    [Fact]
    public async Task MonthlyAnalysisRunsEveryDayOfTheMonth()
    {
        // February has 28 days, so the month gives 28 items and 28 stored day analyses, two of
        // them with samples.
        Sample("pc1", new DateOnly(2026, 2, 3), 9, 1);
        Sample("pc1", new DateOnly(2026, 2, 28), 9, 4);
        var manager = await StartAsync();

        var items = await manager.RunMonthlyAnalysisAsync(App, ActivityTime, ItemId.All, new DateOnly(2026, 2, 1), None);

        Assert.Equal(28, items.Count());
        Assert.Equal([TimeSpan.FromHours(1), TimeSpan.FromHours(4)], items.OfType<IntervalTotalItem>().OrderBy(i => i.FromTime).Select(i => i.Total));
        Assert.Equal(28, _dm.Analyses.Select(a => a.Item.FromTime).Distinct().Count());
    }

    [Fact]
    public async Task CustomAnalysisCoversItsRangeAndRefusesAnEmptyOne()
    {
        Sample("pc1", Day, 9, 2);
        Sample("pc1", Day.AddDays(1), 9, 1);
        Sample("pc2", Day, 9, 4);
        var manager = await StartAsync();
        var from = new DateTimeOffset(Day.ToDateTime(TimeOnly.MinValue));

        // Two days from Day's midnight for pc1 only: 2 h + 1 h = 3 h in one item, and pc2's 4 h is
        // left out.
        var items = await manager.RunCustomAnalysisAsync(App, ActivityTime, new ItemId("pc1"), from, from.AddDays(2), None);

        Assert.Equal(TimeSpan.FromHours(3), Assert.IsType<IntervalTotalItem>(Assert.Single(items)).Total);
        // A reversed range and an empty one are both rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => manager.RunCustomAnalysisAsync(App, ActivityTime, ItemId.All, from.AddDays(2), from, None));
        await Assert.ThrowsAsync<ArgumentException>(() => manager.RunCustomAnalysisAsync(App, ActivityTime, ItemId.All, from, from, None));
    }

    [Fact]
    public async Task OnlyAnAdminMovesADatatypeIntoOrOutOfAdminDisabled()
    {
        var manager = await StartAsync();
        var changes = new List<DatatypeStateChangedEventArgs>();
        manager.DatatypeStateChanged += (_, e) => changes.Add(e);

        // A User cannot set AdminDisabled.
        await Assert.ThrowsAsync<ConfigurationException>(() => manager.SetDatatypeStateAsync(ActivityTime, DatatypeState.AdminDisabled, UserRole.User, None));
        // A User's Disabled is accepted, yet the store keeps Enabled, so it does not persist.
        await manager.SetDatatypeStateAsync(ActivityTime, DatatypeState.Disabled, UserRole.User, None);
        Assert.Equal(DatatypeState.Enabled, await _dm.LoadDatatypeStateAsync(ActivityTime, None));
        await manager.SetDatatypeStateAsync(ActivityTime, DatatypeState.AdminDisabled, UserRole.Admin, None);
        // Once AdminDisabled, a User cannot move the datatype out of it.
        await Assert.ThrowsAsync<ConfigurationException>(() => manager.SetDatatypeStateAsync(ActivityTime, DatatypeState.Enabled, UserRole.User, None));

        // Only the two accepted changes raise DatatypeStateChanged; the refused ones raise
        // nothing.
        Assert.Equal([DatatypeState.Disabled, DatatypeState.AdminDisabled], changes.Select(c => c.NewState));
        var restarted = await StartAsync();
        Assert.Equal(DatatypeState.AdminDisabled, await restarted.GetDatatypeStateAsync(ActivityTime, None));
        // Analysis of an AdminDisabled datatype is refused, and an id with no metadata gives
        // KeyNotFoundException.
        await Assert.ThrowsAsync<DisabledDatatypeException>(() => restarted.RunDailyAnalysisAsync(App, ActivityTime, ItemId.All, Day, None));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => restarted.GetDatatypeStateAsync(new DatatypeId("unknown"), None));
    }

    [Fact]
    public async Task DailyRangeStartsAtTheRequestedDatesOwnMidnight()
    {
        // a past date whose UTC offset is not today's
        var day = TimeZoneInfo.Local.IsDaylightSavingTime(DateTime.Now) ? new DateOnly(2026, 1, 15) : new DateOnly(2026, 7, 1);
        // Samples at 00:00 and 23:00: a range started at midnight with the other offset would be
        // an hour off, so the 00:00 sample would fall out (July) or the 23:00 one would (January),
        // leaving 1 h instead of 2.
        Sample("pc1", day, 0, 1);
        Sample("pc1", day, 23, 1);
        var manager = await StartAsync();

        var items = await manager.RunDailyAnalysisAsync(App, ActivityTime, ItemId.All, day, None);

        Assert.Equal(TimeSpan.FromHours(2), Assert.IsType<IntervalTotalItem>(Assert.Single(items)).Total);
    }
}
