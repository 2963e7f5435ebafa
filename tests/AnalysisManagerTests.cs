using Torritix.TechHub.Analytics.AnalysisManager;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Instrumentation;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Platform.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Xunit;

namespace AnalysisManagerTests;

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
    private static readonly DatatypeId Activity = new("activity");
    private static readonly DatatypeId ActivityTime = new("activity-time");
    private static readonly ClientAppId App = new("app");
    private static readonly DateOnly Day = new(2026, 2, 10);

    private readonly InMemoryDataManager _dm = new();

    private void Sample(string item, DateOnly day, int hour, int hours)
        => _dm.AddSample(Activity, new CollectedSample { ItemId = new(item), Timestamp = new DateTimeOffset(day.ToDateTime(new TimeOnly(hour, 0))), Interval = TimeSpan.FromHours(hours) });

    /// <summary>Starts an analysis manager as the host does: Data Manager, analyzer and metadata handed in, then OnStartPlugin.</summary>
    private async Task<AnalysisManager> StartAsync(params IAnalysisDatatypeMetadata[] metadata)
    {
        var manager = new AnalysisManager();
        manager.SetDependencies(_dm, [new IntervalAnalyzer()], metadata.Length > 0 ? metadata : [IntervalAnalyzer.Describe(ActivityTime, Activity, DatatypeState.Enabled)]);
        var initialized = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        manager.InitializationStateNotification += (_, e) => { if (e.CurrentState == InitializationState.Initialized) initialized.TrySetResult(); };
        manager.OnStartPlugin();
        await initialized.Task.WaitAsync(TimeSpan.FromSeconds(10));
        return manager;
    }

    [Fact]
    public async Task DailyAnalysisTotalsEachItemsSamples()
    {
        Sample("pc1", Day, 9, 2);
        Sample("pc1", Day, 14, 1);
        Sample("pc2", Day, 10, 3);
        Sample("pc2", Day.AddDays(1), 10, 5);
        var manager = await StartAsync();

        var items = await manager.RunDailyAnalysisAsync(App, ActivityTime, ItemId.All, Day, CancellationToken.None);

        var totals = items.Cast<IntervalTotalItem>().ToDictionary(i => i.ItemId.Value!, i => i.Total);
        Assert.Equal(new Dictionary<string, TimeSpan> { ["pc1"] = TimeSpan.FromHours(3), ["pc2"] = TimeSpan.FromHours(3) }, totals);
    }

    [Fact]
    public async Task DailyRangeStartsAtTheRequestedDatesOwnMidnight()
    {
        // a past date whose UTC offset is not today's
        var day = TimeZoneInfo.Local.IsDaylightSavingTime(DateTime.Now) ? new DateOnly(2026, 1, 15) : new DateOnly(2026, 7, 1);
        Sample("pc1", day, 0, 1);
        Sample("pc1", day, 23, 1);
        var manager = await StartAsync();

        var items = await manager.RunDailyAnalysisAsync(App, ActivityTime, ItemId.All, day, CancellationToken.None);

        Assert.Equal(TimeSpan.FromHours(2), Assert.IsType<IntervalTotalItem>(Assert.Single(items)).Total);
    }
}
