using System.Net;
using Finkit.ManicTime.Shared.Logging;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
    public partial class DocumentSocketServer
    {
        /// <summary>The loopback port that the browser extension connects to.</summary>
        public const int ExtensionPort = 43377;

        private readonly object installLock = new object();

        /// <summary>
        /// Starts the server when it isn't listening; the timer calls this again every 500 ms, so a
        /// server that failed to start or stopped is started again.
        /// </summary>
        private void Install()
        {
            lock (installLock)
            {
                if (_server is { IsListening: true })
                    return;

                if (port == 0)
                    port = ExtensionPort;

                try
                {
                    _server = new WebSocketServer(IPAddress.Loopback, port, false);
                    _server.AddWebSocketService<DocumentExtension>("/");
                    _server.Start();
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
            }
        }
    }
}
