// Stand-in for the platform's common types (Torritix.TechHub.Common and Torritix.TechHub.Sdk.Common): the enums,
// configuration profiles, state events and datatype items that the plug-in uses.
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Common
{
    public enum AnalysisType { SpontaneousCustom, Daily, Weekly, Monthly }

    public enum DatatypeState { Unknown, Enabled, Disabled, AdminEnabled, AdminDisabled }

    public enum UserRole { User, Admin }

    public enum ProfileState { Added, Removed }

    public record ConfigurationProfile(string ProfileName, ProfileState State, IEnumerable<DatatypeId> DatatypeIds);

    public class DatatypeStateChangedEventArgs(DatatypeId datatypeId, DatatypeState previousState, DatatypeState newState) : EventArgs
    {
        public DatatypeId DatatypeId { get; } = datatypeId;
        public DatatypeState PreviousState { get; } = previousState;
        public DatatypeState NewState { get; } = newState;
    }
}

namespace Torritix.TechHub.Sdk.Common
{
    public interface IDatatypeItem
    {
        ItemId ItemId { get; }
        DateTimeOffset Timestamp { get; }
    }

    public class DatatypeItem : IDatatypeItem
    {
        public ItemId ItemId { get; set; }
        public DateTimeOffset Timestamp { get; set; }

        public static T Empty<T>(ItemId itemId, DateTimeOffset timestamp) where T : DatatypeItem, new()
            => new() { ItemId = itemId, Timestamp = timestamp };
    }

    public interface IAnalysisDatatypeItem : IDatatypeItem
    {
        IEnumerable<(DatatypeId, CollectionInfo)> CollectionDetails { get; set; }
        DateTimeOffset FromTime { get; set; }
        DateTimeOffset ToTime { get; set; }
        AnalysisId? AnalysisId { get; set; }
        AnalysisType AnalysisType { get; set; }
        double InputQuality { get; set; }
        string? PluginId { get; set; }
        string? PluginVersion { get; set; }
    }

    public class AnalysisDatatypeItem : DatatypeItem, IAnalysisDatatypeItem
    {
        public IEnumerable<(DatatypeId, CollectionInfo)> CollectionDetails { get; set; } = [];
        public DateTimeOffset FromTime { get; set; }
        public DateTimeOffset ToTime { get; set; }
        public AnalysisId? AnalysisId { get; set; }
        public AnalysisType AnalysisType { get; set; }
        public double InputQuality { get; set; }
        public string? PluginId { get; set; }
        public string? PluginVersion { get; set; }
    }

    public record ItemAndAppIds<T>(T Item, IEnumerable<ClientAppId> AppIds);
}
