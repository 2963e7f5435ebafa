// Stand-in for the platform's datatype metadata: what an analyzer plug-in declares of each analysis datatype it computes.
using Torritix.TechHub.Common;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Metadata.Interfaces
{
    public interface IAnalysisDatatypeMetadata
    {
        DatatypeId DatatypeId { get; }
        string? Name { get; }
        string? Version { get; }
        DatatypeState DefaultState { get; }
        string? PluginId { get; }
        string? PluginVersion { get; }
        IEnumerable<DatatypeId> DependencyDatatypeIds { get; }
    }
}

namespace Torritix.TechHub.Sdk.Metadata
{
    public class AnalysisDatatypeMetadata : IAnalysisDatatypeMetadata
    {
        public DatatypeId DatatypeId { get; set; }
        public string? Name { get; set; }
        public string? Version { get; set; }
        public DatatypeState DefaultState { get; set; }
        public string? PluginId { get; set; }
        public string? PluginVersion { get; set; }
        public IEnumerable<DatatypeId> DependencyDatatypeIds { get; set; } = [];
    }
}
