/*
 * Drives registered plug-ins from the command line. Main strips an optional leading --content
 * folder, builds a PluginHost and dispatches to one command. track asks every document retriever
 * and status provider in the host's services about processes read from input. types lists the
 * registry's timeline and source types. dayview and fetch create a timeline through the registered
 * factory from a JSON settings file, then print the activities that type's day view loader or
 * activity fetcher returns. Exit code 0 means success, 1 a failed load or fetch, and 2 a usage
 * error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using ManicTime.Client.Tracker.EventTracking;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Example
{
    public static class Program
    {
        private const string Usage = "usage: example [--content DIR] track | types | dayview TYPE SETTINGS.json DATE | fetch TYPE SETTINGS.json FROM TO";

        /// <summary>How long a day view load may take before the command gives up on its callback.</summary>
        public static TimeSpan LoadWait { get; set; } = TimeSpan.FromSeconds(15);

        public static int Main(string[] args)
        {
            string contentRoot = null;
            // The option is taken only in first place and with a value after it. With --content
            // alone the length is 1, so the arguments stay as they are and --content reaches the
            // switch as an unknown command, giving the usage text and 2.
            if (args.Length > 1 && args[0] == "--content")
            {
                contentRoot = args[1];
                args = args[2..];
            }
            if (args.Length == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            // The host is built before the command is checked, so it is constructed even when the
            // command then proves unknown or has the wrong argument count.
            var host = new PluginHost(contentRoot);
            switch (args[0])
            {
                case "track":
                    Track(host, Console.In, Console.Out);
                    return 0;
                case "types":
                    Types(host, Console.Out);
                    return 0;
                // The when guards demand exact counts (dayview TYPE SETTINGS DATE is four); any
                // other count falls to the usage text. A malformed date is not caught, so its
                // exception leaves Main instead of returning 2.
                case "dayview" when args.Length == 4:
                    return DayView(host, TypeName(host, args[1]), args[2], DateTime.Parse(args[3], CultureInfo.InvariantCulture), Console.Out);
                case "fetch" when args.Length == 5:
                    return Fetch(host, TypeName(host, args[1]), args[2], ParseDay(args[3]), ParseDay(args[4]), Console.Out);
                default:
                    Console.Error.WriteLine(Usage);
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
                // Tokens split on runs of spaces, blank lines are skipped and tokens after the
                // second are ignored. "app 42" gives id 42, "app" gives null, and "app x" throws
                // out of the loop, ending the command.
                int? processId = parts.Length > 1 ? int.Parse(parts[1]) : null;

                // Services are resolved again for every line; with none registered, nothing is
                // printed for that kind. WindowHandle is left at zero, as the providers below also
                // get IntPtr.Zero.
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
                // ask runs inside the try, so a throwing plug-in yields its own error line while
                // the other sources for the line are still asked. A null answer prints "none";
                // others print through ToString, so a status shows its enum name.
                output.WriteLine($"{processName} {source.GetType().Name}: {ask() ?? "none"}");
            }
            catch (Exception ex)
            {
                output.WriteLine($"{processName} {source.GetType().Name}: error: {ex.GetBaseException().Message}");
            }
        }

        /// <summary>Lists each registered timeline type and source type with what is registered for it.</summary>
        public static void Types(PluginHost host, TextWriter output)
        {
            var registry = host.Registry;
            foreach (var type in registry.TimelineTypes.Values)
            {
                // The registry keeps wizard factories only as Delegate, so the T of the registered
                // Func<T> is read back as the view model's name. The yes/no columns report only
                // whether a factory is registered under the same type name.
                output.WriteLine($"timeline type {type.TypeName}: {type.GetDefaultDisplayName()}"
                    + $"; factory: {(registry.TimelineFactories.ContainsKey(type.TypeName) ? "yes" : "no")}"
                    + $"; entity factory: {(registry.EntityFactories.ContainsKey(type.TypeName) ? "yes" : "no")}"
                    + $"; wizard: {(registry.WizardFactories.TryGetValue(type.TypeName, out var wizard) ? wizard.GetType().GetGenericArguments()[0].Name : "none")}"
                    + $"; day view loader: {(registry.DayViewLoaders.TryGetValue(type.TypeName, out var loader) ? loader.GetType().Name : "none")}"
                    + $"; activity fetcher: {(registry.ActivityFetchers.TryGetValue(type.TypeName, out var fetcher) ? fetcher.GetType().Name : "none")}");
            }
            // A source type without a description gives null from ?.Invoke(), which interpolates
            // as empty, so its line ends in "; ".
            foreach (var source in registry.SourceTypes.Values)
                output.WriteLine($"source type {source.TypeName}: {source.GetMenuText()}; {source.GetDescription?.Invoke()}");
        }

        /// <summary>Runs the registered day view loader for one day, from its start to the next day's start.</summary>
        public static int DayView(PluginHost host, string typeName, string settingsPath, DateTime day, TextWriter output)
        {
            var timeline = CreateTimeline(host, typeName, settingsPath);
            var done = new ManualResetEventSlim();
            var status = 0;
            // Taking the count first lets a timeout report only errors logged during this load.
            var loggedBefore = ApplicationLog.Errors.Count;
            // The indexer throws KeyNotFoundException, uncaught here, when no loader is
            // registered. The timeline goes in with a null timestamp, and the window runs from
            // midnight to the next midnight, so a DATE with a time of day still loads the whole
            // day.
            host.Registry.DayViewLoaders[typeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null }, day.Date, day.Date.AddDays(1),
                (results, error) =>
                {
                    // The callback may come on another thread, even after the timeout while the
                    // main thread writes its own error; the shared lock keeps their lines from
                    // interleaving.
                    lock (output)
                    {
                        if (error != null)
                        {
                            output.WriteLine($"error: {error.GetBaseException().Message}");
                            status = 1;
                        }
                        foreach (var result in results.Values.Where(result => result != null))
                            Print(output, result.Activities);
                    }
                    // Signalling after printing means Wait returns only once the loader's output
                    // is written and status is final.
                    done.Set();
                });

            if (done.Wait(LoadWait))
                return status;
            lock (output)
            {
                output.WriteLine("error: the loader did not call back");
                foreach (var logged in ApplicationLog.Errors.Skip(loggedBefore))
                    output.WriteLine($"logged: {logged.GetBaseException().Message}");
            }
            return 1;
        }

        /// <summary>Runs the registered activity fetcher over the days FROM to TO.</summary>
        public static int Fetch(PluginHost host, string typeName, string settingsPath, int fromDay, int toDay, TextWriter output)
        {
            var timeline = CreateTimeline(host, typeName, settingsPath);
            try
            {
                // The fetcher lookup and Print's enumeration are both inside the try, so a missing
                // fetcher or an exception raised while a lazy result is iterated gives an error
                // line and 1, after any activities already printed.
                Print(output, host.Registry.ActivityFetchers[typeName].Enumerate(timeline, fromDay, toDay, "", DefaultNodeBehavior.Or));
                return 0;
            }
            catch (Exception ex)
            {
                output.WriteLine($"error: {ex.GetBaseException().Message}");
                return 1;
            }
        }

        /// <summary>A registered timeline type name as given, or the registered one whose part after its '/' is given.</summary>
        private static string TypeName(PluginHost host, string name) =>
            host.Registry.TimelineTypes.Keys.FirstOrDefault(typeName => typeName == name || typeName.EndsWith("/" + name, StringComparison.Ordinal)) ?? name;

        /// <summary>
        /// DayNumber counts days from the first day of year 1 as 0, so consecutive dates give
        /// consecutive integers.
        /// </summary>
        public static int ParseDay(string date) => DateOnly.Parse(date, CultureInfo.InvariantCulture).DayNumber;

        private static void Print(TextWriter output, IEnumerable<Activity> activities)
        {
            // The group column is blank when an activity has no group.
            foreach (var activity in activities)
                output.WriteLine($"{activity.Group?.DisplayName} | {activity.StartTime:yyyy-MM-dd HH:mm} | {activity.EndTime:yyyy-MM-dd HH:mm} | {activity.DisplayName}{(activity.IsActive ? "" : " (inactive)")}");
        }

        /// <summary>Creates the timeline through the registered factory and sets its properties from the JSON file.</summary>
        private static Timeline CreateTimeline(PluginHost host, string typeName, string settingsPath)
        {
            // The type name serves as both type and generic type name; the registry throws
            // KeyNotFoundException when no factory is registered.
            var timeline = host.Registry.Create(typeName, typeName);
            using var settings = JsonDocument.Parse(File.ReadAllText(settingsPath));
            foreach (var property in settings.RootElement.EnumerateObject())
            {
                // TimelineKey must be a JSON string and goes on the timeline itself; every other
                // member lands in Properties, where a repeated name keeps its last value. The root
                // must be an object, or EnumerateObject throws.
                if (property.Name == "TimelineKey")
                    timeline.TimelineKey = property.Value.GetString();
                else
                    timeline.Properties[property.Name] = ToValue(property.Value);
            }
            return timeline;
        }

        /// <summary>
        /// Numbers that fit an int become int, others double: 3 gives 3, while 2.5 and 3000000000
        /// give doubles. An all-number array becomes int[], so [] gives an empty int[] and [1.5]
        /// throws from GetInt32; other arrays become string[], strings without quotes. Objects and
        /// null keep their raw text, so null is stored as the string "null".
        /// </summary>
        private static object ToValue(JsonElement value) => value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.TryGetInt32(out var number) ? number : value.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Array when value.EnumerateArray().All(item => item.ValueKind == JsonValueKind.Number) => value.EnumerateArray().Select(item => item.GetInt32()).ToArray(),
            JsonValueKind.Array => value.EnumerateArray().Select(item => item.ToString()).ToArray(),
            _ => value.GetRawText()
        };
    }
}
