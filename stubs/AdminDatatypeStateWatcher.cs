// Plain stand-in for the admin-policy push: on the platform a management server pushes admin datatype states to the
// analysis manager. There is no management server here, so this watcher receives nothing; it is only created and
// disposed with the plug-in.
using Torritix.TechHub.Metadata.Interfaces;

namespace Torritix.TechHub.Common.PluginInterfaces.Analytics;

public sealed class AdminDatatypeStateWatcher<TMetadata> : IDisposable where TMetadata : IAnalysisDatatypeMetadata
{
    public void Dispose() { }
}
