/*
 * Declares what callers of the analysis manager use: four analysis runs and reading or setting a
 * datatype's state, with an event raised when a state changes. Each run takes a client app, an
 * analysis datatype and an item id. The runs differ only in how the time range is given: an
 * explicit from/to pair, or one date standing for a day, a week or a month. The inherited
 * initialization members let a caller read or follow the plug-in's readiness before making these
 * calls.
 */
using Torritix.TechHub.Common;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;

namespace Torritix.TechHub.Analytics.AnalysisManager.Interfaces;

/// <summary>
/// Runs data analyses over collected samples and keeps each analysis datatype's enabled/disabled state.
/// </summary>
public interface IAnalysisManager : IInitializationNotificationSupport
{
    Task<IEnumerable<IAnalysisDatatypeItem>> RunCustomAnalysisAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct);

    Task<IEnumerable<IAnalysisDatatypeItem>> RunDailyAnalysisAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, DateOnly date, CancellationToken ct);

    Task<IEnumerable<IAnalysisDatatypeItem>> RunWeeklyAnalysisAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, DateOnly firstDayOfWeek, CancellationToken ct);

    Task<IEnumerable<IAnalysisDatatypeItem>> RunMonthlyAnalysisAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, DateOnly monthAndYear, CancellationToken ct);

    Task SetDatatypeStateAsync(DatatypeId datatypeId, DatatypeState state, UserRole role, CancellationToken ct);

    Task<DatatypeState> GetDatatypeStateAsync(DatatypeId datatypeId, CancellationToken ct);

    event EventHandler<DatatypeStateChangedEventArgs>? DatatypeStateChanged;
}
