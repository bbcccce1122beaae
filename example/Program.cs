using System;
using System.IO;
using ManicTime.Client.Tracker.EventTracking;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: example track");
                return 2;
            }

            var host = new PluginHost();
            switch (args[0])
            {
                case "track":
                    Track(host, Console.In, Console.Out);
                    return 0;
                default:
                    Console.Error.WriteLine($"unknown command '{args[0]}'");
                    return 2;
            }
        }

        /// <summary>
        /// Reads lines "processName [processId]" and prints what every document retriever and status
        /// provider answers for that process.
        /// </summary>
        public static void Track(PluginHost host, TextReader input, TextWriter output)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                    continue;
                int? processId = parts.Length > 1 ? int.Parse(parts[1]) : null;

                foreach (var retriever in host.Services.GetServices<IDocumentRetreiver>())
                    Answer(output, parts[0], retriever, () => retriever.GetDocument(new ApplicationInfo { ProcessName = parts[0], ProcessId = processId }));
                foreach (var provider in host.Services.GetServices<IApplicationStatusProvider>())
                    Answer(output, parts[0], provider, () => provider.GetApplicationStatus(new ActiveProcess { ProcessName = parts[0], ProcessId = processId }, IntPtr.Zero));
            }
        }

        private static void Answer(TextWriter output, string processName, object source, Func<object> ask)
        {
            try
            {
                output.WriteLine($"{processName} {source.GetType().Name}: {ask() ?? "none"}");
            }
            catch (Exception ex)
            {
                output.WriteLine($"{processName} {source.GetType().Name}: error: {ex.GetBaseException().Message}");
            }
        }
    }
}
