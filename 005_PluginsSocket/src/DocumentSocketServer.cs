using System.Net;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
    public partial class DocumentSocketServer
    {
        /// <summary>The port the browser extension connects to on this machine.</summary>
        public const int Port = 8766;

        private static readonly object serverLock = new object();
        private static WebSocketServer server;

        private static void EnsureServerStarted()
        {
            lock (serverLock)
            {
                if (server != null && server.IsListening)
                    return;

                server = new WebSocketServer(IPAddress.Loopback, Port);
                server.AddWebSocketService<DocumentExtension>("/");
                server.Start();
            }
        }
    }
}
