/*
 * Reports a tracked process as private or as showing an open document, based on the private flag
 * from the cached browser report for that process.
 */
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System;

namespace Plugins.Socket
{
    [ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.Medium)]
    public class SocketStatusProvider : IApplicationStatusProvider
    {
        public ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle)
        {
            var isPrivate = DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId);
            
            if(isPrivate != null)
            {
                // True gives Private and false gives OpenDocument; null is returned when there is
                // no report or the report has no flag.
                return isPrivate == true ? ApplicationStatus.Private : ApplicationStatus.OpenDocument;
            }
            
            return null;
        }
    }
}
