// Stand-in for host namespaces that the parts import but from which they call nothing here: each
// holds one internal marker, only so that the namespace exists.
namespace ManicTime.Client.Tracker.EventTracking.Handlers.Common
{
    internal static class NamespaceMarker
    {
    }
}

namespace ManicTime.Client.Tracker.ComputerInformation
{
    internal static class NamespaceMarker
    {
    }
}

namespace Finkit.ManicTime.Client.Plugins.Attributes
{
    internal static class NamespaceMarker
    {
    }
}
