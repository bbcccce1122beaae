using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ClientPlugins.Timelines.GoogleCalendar;
using Example;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Timelines;
using Xunit;

namespace Tests
{
    [Collection("servers")]
    public class GoogleTests
    {
        private const string Type = GoogleCalendarPlugin.TimelineTypeName;
        private readonly PluginHost host;
        /// <summary>
        /// Settings file path, unique per instance and written in the constructor.
        /// </summary>
        private readonly string settings = Path.Combine(Path.GetTempPath(), $"google-{Guid.NewGuid()}.json");

        public GoogleTests()
        {
            // The signed-in timeline's token lies in the plug-in's content folder under its key.
            var contentRoot = Path.Combine(Path.GetTempPath(), $"content-{Guid.NewGuid()}");
            var pluginContent = Directory.CreateDirectory(Path.Combine(contentRoot, "ClientPlugins.Timelines.GoogleCalendar")).FullName;
            // Uses the round-trip "o" format. expires_in counts seconds from this issue time, so
            // the token stays unexpired for the whole run.
            var issued = DateTime.UtcNow.ToString("o");
            // The file name is the token type name, a dash and the key. key1 is the TimelineKey
            // the settings and tests use, so any other key finds no token.
            File.WriteAllText(Path.Combine(pluginContent, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-key1"),
                $$"""{"access_token":"google-test-token","token_type":"Bearer","expires_in":315360000,"IssuedUtc":"{{issued}}","Issued":"{{issued}}"}""");
            // Chooses work and home, so the event in the other calendar must never appear.
            File.WriteAllText(settings, """{ "TimelineKey": "key1", "CalendarsToShow": ["work", "home"] }""");
            host = new PluginHost(contentRoot);
        }

        private List<(Dictionary<Timeline, DayViewLoadResult> Results, Exception Error)> Load(params Timeline[] timelines) =>
            LoadDay(host, Type, timelines);

        /// <summary>Runs the registered day view loader over 2026-12-15 and waits for a report per timeline.</summary>
        public static List<(Dictionary<Timeline, DayViewLoadResult> Results, Exception Error)> LoadDay(PluginHost host, string type, params Timeline[] timelines)
        {
            var reports = new List<(Dictionary<Timeline, DayViewLoadResult>, Exception)>();
            // Starts at the number of timelines because the loader reports once per timeline. With
            // none it starts already set and Wait returns at once, and an extra report makes
            // Signal throw.
            var reported = new CountdownEvent(timelines.Length);
            // Each timeline maps to a null state object, and the range covers one day.
            host.Registry.DayViewLoaders[type].BeginLoad(timelines.ToDictionary(t => t, t => (object)null), new DateTime(2026, 12, 15), new DateTime(2026, 12, 16),
                (results, error) =>
                {
                    // Callbacks can arrive on other threads, so adding to the list is locked.
                    lock (reports)
                        reports.Add((results, error));
                    reported.Signal();
                });
            // Fails after ten seconds instead of hanging when a report never comes.
            Assert.True(reported.Wait(TimeSpan.FromSeconds(10)));
            return reports;
        }

        /// <summary>
        /// Checks the `types` lines of a plug-in whose timeline and source type are both named TYPE,
        /// "VENDOR/NAME", with the translation keys "VENDOR.Plugin.NAME.*".
        /// </summary>
        internal static void AssertTypeListed(PluginHost host, string type, string wizard, string loader, string fetcher)
        {
            var output = new StringWriter();
            Program.Types(host, output);

            // A type named "VENDOR/NAME" becomes "VENDOR.Plugin.NAME", the prefix of its
            // translation keys.
            var keys = type.Replace("/", ".Plugin.");
            Assert.Contains($"timeline type {type}: {keys}.Name; factory: yes; entity factory: yes; "
                + $"wizard: {wizard}; day view loader: {loader}; activity fetcher: {fetcher}", output.ToString());
            Assert.Contains($"source type {type}: {keys}.MenuItemText", output.ToString());
        }

        private GoogleCalendarTimeline Timeline(string key, params string[] calendars)
        {
            // The key picks the token file, and the calendars choose which calendars are loaded.
            var timeline = (GoogleCalendarTimeline)host.Registry.Create(Type, Type);
            timeline.TimelineKey = key;
            timeline.CalendarsToShow = calendars;
            return timeline;
        }

        [Fact]
        public void DayViewLoadsTheDaysEventsFromTheService()
        {
            var output = new StringWriter();

            Assert.Equal(0, Program.DayView(host, Type, settings, new DateTime(2026, 12, 15), output));

            // Overnight starts at 23:00 the evening before and is clipped to midnight. Late ends
            // exactly at midnight and is left out, as are the all-day Holiday, the next day's
            // event and the unchosen calendar; events keep calendar order, work before home.
            Assert.Equal(new[]
            {
                "Work | 2026-12-15 09:00 | 2026-12-15 09:15 | Standup (Room 1)",
                "Work | 2026-12-15 00:00 | 2026-12-15 01:00 | Overnight",
                "Home | 2026-12-15 18:00 | 2026-12-15 19:00 | Dinner",
            }, output.ToString().TrimEnd().Split(Environment.NewLine));
        }

        [Fact]
        public void EachChosenCalendarIsAGroupWithItsColour()
        {
            var activities = Load(Timeline("key1", "work", "home")).Single().Results.Values.Single().Activities.ToList();

            // Source ids are calendar id, dash, event id, so the same event id in two calendars
            // stays distinct. The colour is the backgroundColor hex read as a number: "#4986e7"
            // becomes 0x4986e7.
            Assert.Equal(new[] { "work-e1", "work-e3", "home-h1" }, activities.Select(a => a.SourceId));
            Assert.Equal(new[] { ("work", "Work", 0x4986e7), ("work", "Work", 0x4986e7), ("home", "Home", 0x16a765) },
                activities.Select(a => (a.Group.SourceId, a.Group.DisplayName, a.Group.Color)));
        }

        [Fact]
        public void FetcherWalksTheDaysNewestFirst()
        {
            var output = new StringWriter();

            Assert.Equal(0, Program.Fetch(host, Type, settings, Program.ParseDay("2026-12-15"), Program.ParseDay("2026-12-16"), output));

            // Lines are ordered by start, newest first, across calendars. Overnight is clipped to
            // the range's start at midnight, and Late, which ends right at it, is dropped.
            Assert.Equal(new[]
            {
                "Work | 2026-12-16 10:00 | 2026-12-16 11:00 | Next day",
                "Home | 2026-12-15 18:00 | 2026-12-15 19:00 | Dinner",
                "Work | 2026-12-15 09:00 | 2026-12-15 09:15 | Standup (Room 1)",
                "Work | 2026-12-15 00:00 | 2026-12-15 01:00 | Overnight",
            }, output.ToString().TrimEnd().Split(Environment.NewLine));
        }

        [Fact]
        public void FailingCalendarServiceReportsThatTimelineAndGoesOn()
        {
            // No token file exists under this key, so this timeline's calendar request fails.
            var notSignedIn = Timeline("no-such-key", "work");
            var signedIn = Timeline("key1", "home");

            var reports = Load(notSignedIn, signedIn);

            // Each timeline gets its own report: the failed one carries a null result and an error
            // naming the key, and the other still loads its calendar.
            var failed = reports.Single(r => r.Results.ContainsKey(notSignedIn));
            Assert.Null(failed.Results[notSignedIn]);
            Assert.Contains("no-such-key", failed.Error.Message);
            Assert.Equal("Dinner", reports.Single(r => r.Results.ContainsKey(signedIn)).Results[signedIn].Activities.Single().DisplayName);
        }

        [Fact]
        public void PluginRegistersItsTimelineAndSourceType() =>
            AssertTypeListed(host, Type, "AddGoogleCalendarTimelineViewModel", "GoogleCalendarDayViewLoader", "GoogleCalendarActivityFetcher");
    }
}
