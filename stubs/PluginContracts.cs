// Stand-in for the plug-in framework's contracts: plug-in info, the plug-in interfaces, the attributes the host reads
// when it loads a plug-in, and the plug-in ids.
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.Client.Framework.Common { }

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler { }

namespace Torritix.Client.Framework.Interfaces
{
    public class AgentPluginInfo
    {
        public string? PluginName { get; init; }
        public string? PluginGuid { get; init; }
        public string? PluginVersion { get; init; }
        public string? PluginDescription { get; init; }
        public bool PluginEnabled { get; init; }
        public string? PluginApiVersion { get; init; }
    }

    public interface IAgentPlugin
    {
        AgentPluginInfo GetAgentPluginInfo();
        void OnStartPlugin();
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DtpPluginAttribute(string guid, string name, string description) : Attribute
    {
        public string Guid { get; } = guid;
        public string Name { get; } = name;
        public string Description { get; } = description;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DtpPublisherAttribute : Attribute { }
}

namespace Torritix.TechHub.Common.Attributes
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PluginRequiresAttribute : Attribute
    {
        public string? Id { get; set; }
        public string? Version { get; set; }
        public bool AllowDynamicResolving { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DependencyKnownTypesAttribute(params Type[] types) : Attribute
    {
        public Type[] Types { get; } = types;
    }
}

namespace Torritix.TechHub.Common.PluginInformation
{
    public static class PluginInformation
    {
        public static class Analytics
        {
            public static class AnalysisManager
            {
                public const string Guid = "{c7be32e6-670a-4e0d-8752-c895859bbe0b}";
            }
        }
    }
}

namespace Torritix.TechHub.Common.PluginInterfaces.Analytics
{
    public interface IAnalyzer : IAgentPlugin
    {
        IEnumerable<IAnalysisDatatypeItem> RunAnalysis(
            DatatypeId datatypeId,
            ItemId itemId,
            DateTimeOffset fromTime,
            DateTimeOffset toTime,
            Dictionary<Type, IEnumerable<SampleData>> samples,
            CancellationToken ct);
    }
}
