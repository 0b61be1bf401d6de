/*
 * Receives JSON reports from browsers over WebSocket and stores each one in DocumentSocketServer's
 * shared caches, where the tracker's lookups read them.
 */
using ManicTime.Client.Tracker.EventTracking.Handlers.Common;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Text.Json;
using WebSocketSharp;
using WebSocketSharp.Server;
using Newtonsoft.Json;

namespace Plugins.Socket
{
    public class DocumentExtension : WebSocketBehavior
    {
        public DocumentExtension()
        {
            // websocket-sharp then ignores any extensions the client requests in its handshake.
            IgnoreExtensions = true;
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            var message = JsonConvert.DeserializeObject<BrowserMessage>(e.Data);

            // Each report overwrites any earlier entry for the same key; a report with a process
            // id goes only into the id cache, and one without goes into the name cache under its
            // lowercased name, which is not mapped through the alias table.
            if (!message.ProcessId.HasValue)
            {
                DocumentSocketServer.DocumentCacheByProcessName[message.ProcessName.ToLower()] = message;
            }
            else
            {
                DocumentSocketServer.DocumentCacheById[message.ProcessId.Value] = message;
            }
        }

        protected override void OnClose(CloseEventArgs e)
        {
        }

        protected override void OnError(WebSocketSharp.ErrorEventArgs e)
        {

        }

        protected override void OnOpen()
        {

        }
    }
}
