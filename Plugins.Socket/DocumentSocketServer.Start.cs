using System;
using System.Net;
using Finkit.ManicTime.Shared.Logging;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
    public partial class DocumentSocketServer
    {
        /// <summary>The port the browser extension connects to on this machine.</summary>
        public const Int32 Port = 8766;

        private static readonly Object _serverLock = new Object();
        private static WebSocketServer _server;

        /// <summary>A start that fails is logged; the timer's next tick tries again.</summary>
        private static void EnsureServerStarted()
        {
            lock (_serverLock)
            {
                if (_server != null && _server.IsListening)
                    return;

                try
                {
                    _server = new WebSocketServer(IPAddress.Loopback, Port);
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
