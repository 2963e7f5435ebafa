// Stand-in for the platform SDK's exceptions.
namespace Torritix.TechHub.Sdk.Exceptions
{
    public class DtpException(string message) : Exception(message);

    public class PluginNotReadyException(string message) : DtpException(message);

    public class DisabledDatatypeException(string message) : DtpException(message);
}

namespace Torritix.TechHub.Configuration
{
    public class ConfigurationException(string message) : Torritix.TechHub.Sdk.Exceptions.DtpException(message);
}
