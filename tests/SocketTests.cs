/*
 * Drives the socket plug-in the way its browser side would. A WebSocket client sends JSON messages
 * to the host's socket server, and the tests then ask the host's document retriever and status
 * provider what they cached. The messages are handled asynchronously, so Document polls until an
 * answer appears, and Send connects only on first use. Each instance owns its host and socket and
 * disposes the socket.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Example;
using ManicTime.Client.Tracker.EventTracking;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Plugins.Socket;
using WebSocketSharp;
using Xunit;

// Each host resets the socket plug-in's shared caches, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class SocketTests : IDisposable
    {
        private readonly PluginHost host = new PluginHost();

        private readonly WebSocket socket = new WebSocket($"ws://127.0.0.1:{DocumentSocketServer.Port}/");

        public void Dispose() => ((IDisposable)socket).Dispose();

        private void Send(string json)
        {
            // Connects on the first send only; later sends reuse the open session.
            if (socket.ReadyState != WebSocketState.Open)
            {
                socket.Connect();
                // websocket-sharp on .NET strands a message that arrives while the server still opens
                // the session; the pong says the session reads frames.
                socket.Ping();
            }
            socket.Send(json);
        }

        private DocumentInfo Document(string processName, int? processId = null)
        {
            var retriever = host.Services.GetServices<IDocumentRetreiver>().OfType<SocketDocumentRetreiver>().Single();
            // Polls 50 times at 100 ms, about five seconds, then returns null. Callers use ?. or
            // call it only to wait until a message is cached.
            for (var i = 0; i < 50; i++)
            {
                var document = retriever.GetDocument(new ApplicationInfo { ProcessName = processName, ProcessId = processId });
                if (document != null)
                    return document;
                Thread.Sleep(100);
            }
            return null;
        }

        /// <summary>
        /// Exactly one status provider is registered; IntPtr.Zero passes no window handle.
        /// </summary>
        private ApplicationStatus? Status(string processName, int? processId = null) =>
            host.Services.GetServices<IApplicationStatusProvider>().Single()
                .GetApplicationStatus(new ActiveProcess { ProcessName = processName, ProcessId = processId }, IntPtr.Zero);

        [Fact]
        public void TrackAnswersWithTheDocumentTheExtensionSent()
        {
            Send("{\"ProcessName\":\"firefox\",\"Url\":\"https://example.org/a\",\"DocumentType\":\"webpage\",\"Document\":\"https://example.org/a\",\"Title\":\"Page A\",\"IsPrivate\":true}");
            // Waits until the message is cached, since Track reads it once without retrying.
            Document("firefox");

            var output = new StringWriter();
            // Track reads process names line by line and prints the answer of each retriever; a
            // retriever that fails prints an error line and the rest still answer.
            Program.Track(host, new StringReader("firefox\n"), output);

            Assert.Contains("firefox SocketDocumentRetreiver: webpage: https://example.org/a [example.org] Page A", output.ToString());
            // IsPrivate true maps to Secured, and false maps to Active, as the next tests show.
            Assert.Contains("firefox SocketStatusProvider: Secured", output.ToString());
            Assert.Contains("firefox VisioRetriever: error:", output.ToString());
        }

        [Fact]
        public void MessageWithoutDocumentTypeFallsBackToItsUrlAndIsActive()
        {
            Send("{\"ProcessId\":7001,\"Url\":\"https://fallback.test/p\",\"IsPrivate\":false}");

            var document = Document(null, 7001);

            // With no DocumentType the type is "url", and both the name and the group are the Url;
            // the lookup goes by process id alone.
            Assert.Equal("url", document.DocumentType);
            Assert.Equal("https://fallback.test/p", document.DocumentName);
            Assert.Equal("https://fallback.test/p", document.DocumentGroupName);
            Assert.Equal(ApplicationStatus.Active, Status(null, 7001));
        }

        [Fact]
        public void MappedProcessNameAnswersFromItsFamilysMessage()
        {
            Send("{\"ProcessName\":\"Chrome\",\"Url\":\"https://chrome.test/\",\"IsPrivate\":false}");
            Send("{\"ProcessName\":\"firefox\",\"Url\":\"https://firefox.test/\",\"IsPrivate\":true}");

            // A lookup under one process name is answered from the message sent under the name it
            // maps to, and the status lookup ignores case in the name.
            Assert.Equal("https://chrome.test/", Document("msedge")?.DocumentName);
            Assert.Equal(ApplicationStatus.Active, Status("MSEDGE"));
            Assert.Equal("https://firefox.test/", Document("FirefoxCP")?.DocumentName);
            Assert.Equal(ApplicationStatus.Secured, Status("FirefoxCP"));
        }

        [Fact]
        public void CacheByIdAnswersBeforeCacheByName()
        {
            Send("{\"ProcessName\":\"testbrowser\",\"Url\":\"https://byname.test/\"}");
            Send("{\"ProcessId\":7002,\"Url\":\"https://byid.test/\"}");
            // Both waits make sure the two messages are cached before the combined lookups below.
            Document(null, 7002);
            Document("testbrowser");

            // A known id wins over the name, an unknown id falls back to the name cache, and a
            // name with no message gets no status.
            Assert.Equal("https://byid.test/", Document("testbrowser", 7002)?.DocumentName);
            Assert.Equal("https://byname.test/", Document("testbrowser", 7003)?.DocumentName);
            Assert.Null(Status("unknownbrowser"));
        }
    }
}
