using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using ClientPlugins.Timelines.GoogleCalendar;
using Example;
using Xunit;

namespace Tests
{
    [CollectionDefinition("servers")]
    public class ServersCollection : ICollectionFixture<ServersFixture>
    {
    }

    /// <summary>Starts the calendar services' stand-in on a data file for the tests that need it.</summary>
    public sealed class ServersFixture : IDisposable
    {
        public const int Port = 8791;
        private readonly Process process;

        public ServersFixture()
        {
            // A new GUID per fixture keeps runs that share the temp folder from reading each
            // other's data.
            var data = Path.Combine(Path.GetTempPath(), $"calendar-data-{Guid.NewGuid()}.json");
            // The items sit around the loaded day: one inside it, one crossing in from the evening
            // before, an all-day item on the day, an all-day item ending at its start, and three
            // fully on other days. The google calendars add an event ending exactly at midnight
            // and a third calendar that no settings choose.
            File.WriteAllText(data, """
                {
                  "ews": {
                    "user": "alice@example.org",
                    "password": "secret",
                    "items": [
                      { "id": "ev1", "subject": "Review", "location": "Room 4", "categories": ["Work", "Team"], "start": "2026-12-15T09:00:00Z", "end": "2026-12-15T10:30:00Z" },
                      { "id": "ev2", "subject": "Night shift", "start": "2026-12-14T22:00:00Z", "end": "2026-12-15T02:00:00Z" },
                      { "id": "ev3", "subject": "Holiday", "isAllDay": true, "start": "2026-12-15T00:00:00Z", "end": "2026-12-16T00:00:00Z" },
                      { "id": "ev4", "subject": "Trip", "isAllDay": true, "start": "2026-12-14T00:00:00Z", "end": "2026-12-15T00:00:00Z" },
                      { "id": "ev5", "subject": "Later", "start": "2026-12-18T09:00:00Z", "end": "2026-12-18T10:00:00Z" },
                      { "id": "ev6", "subject": "Day before", "start": "2026-12-14T09:00:00Z", "end": "2026-12-14T10:00:00Z" },
                      { "id": "ev7", "subject": "Day after", "start": "2026-12-17T09:00:00Z", "end": "2026-12-17T10:00:00Z" }
                    ]
                  },
                  "google": {
                    "token": "google-test-token",
                    "calendars": [
                      { "id": "work", "summary": "Work", "backgroundColor": "#4986e7", "events": [
                        { "id": "e1", "summary": "Standup", "location": "Room 1", "start": { "dateTime": "2026-12-15T09:00:00Z" }, "end": { "dateTime": "2026-12-15T09:15:00Z" } },
                        { "id": "e2", "summary": "Holiday", "start": { "date": "2026-12-15" }, "end": { "date": "2026-12-16" } },
                        { "id": "e3", "summary": "Overnight", "start": { "dateTime": "2026-12-14T23:00:00Z" }, "end": { "dateTime": "2026-12-15T01:00:00Z" } },
                        { "id": "e5", "summary": "Late", "start": { "dateTime": "2026-12-14T22:00:00Z" }, "end": { "dateTime": "2026-12-15T00:00:00Z" } },
                        { "id": "e4", "summary": "Next day", "start": { "dateTime": "2026-12-16T10:00:00Z" }, "end": { "dateTime": "2026-12-16T11:00:00Z" } } ] },
                      { "id": "home", "summary": "Home", "backgroundColor": "#16a765", "events": [
                        { "id": "h1", "summary": "Dinner", "start": { "dateTime": "2026-12-15T18:00:00Z" }, "end": { "dateTime": "2026-12-15T19:00:00Z" } } ] },
                      { "id": "other", "summary": "Other", "backgroundColor": "#000000", "events": [
                        { "id": "o1", "summary": "Not chosen", "start": { "dateTime": "2026-12-15T12:00:00Z" }, "end": { "dateTime": "2026-12-15T13:00:00Z" } } ] }
                    ]
                  }
                }
                """);
            // Servers.dll is expected beside the test assembly; both paths are quoted so a folder
            // with spaces stays one argument.
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Servers.dll")}\" \"{data}\" {Port}")
            {
                RedirectStandardOutput = true
            });
            process.StandardOutput.ReadLine();
            // These settings are process-wide, so every test and both services read the same
            // addresses; HttpsAddressIsRequestedOverTls swaps this one and then puts it back.
            Environment.SetEnvironmentVariable(ExchangeCalendarService.EndpointSetting, $"http://127.0.0.1:{Port}/EWS/Exchange.asmx");
            Environment.SetEnvironmentVariable(GoogleCalendarService.ApiAddressSetting, $"http://127.0.0.1:{Port}/calendar/v3/");
        }

        public void Dispose() => process.Kill();
    }

    [Collection("servers")]
    public class ExchangeTests
    {
        private const string Type = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own host.
        /// </summary>
        private readonly PluginHost host = new PluginHost();

        /// <summary>
        /// Writes the JSON to a unique temp file and returns its path, which the Program commands
        /// take as their settings argument.
        /// </summary>
        private static string Settings(string json)
        {
            var path = Path.Combine(Path.GetTempPath(), $"exchange-{Guid.NewGuid()}.json");
            File.WriteAllText(path, json);
            return path;
        }

        // The stored password is "secret" in the host's protected form.
        private static readonly string Credentials = Settings("""{ "ExOver2013.UserId": "alice@example.org", "ExOver2013.UserPassword": "c2VjcmV0" }""");

        [Fact]
        public void DayViewLoadsTheDaysItemsFromTheService()
        {
            var output = new StringWriter();

            // DayView returns 0 on success and prints one line per activity as group | start | end
            // | name, with the location in parentheses and the categories in square brackets
            // joined by " • ".
            Assert.Equal(0, Program.DayView(host, Type, Credentials, new DateTime(2026, 12, 15), output));

            // Night shift runs from 22:00 the evening before to 02:00, so its start is clipped to
            // the day's midnight. The all-day Holiday ends a day after its stored end and is
            // marked inactive. Trip, which ends exactly at the day's start, and the items on other
            // days are left out.
            Assert.Equal(new[]
            {
                "Sessions and School Meetings | 2026-12-15 09:00 | 2026-12-15 10:30 | Review (Room 4) [Work • Team]",
                "Sessions and School Meetings | 2026-12-15 00:00 | 2026-12-15 02:00 | Night shift",
                "Sessions and School Meetings | 2026-12-15 00:00 | 2026-12-17 00:00 | Holiday (inactive)",
            }, output.ToString().TrimEnd().Split(Environment.NewLine));

            // This is a second route to the same loader: a timeline built through the registry,
            // with its properties set directly instead of read from a settings file.
            var timeline = host.Registry.Create(Type, Type);
            timeline.Properties["ExOver2013.UserId"] = "alice@example.org";
            timeline.Properties["ExOver2013.UserPassword"] = "c2VjcmV0";
            // LoadDay yields one report per timeline, so Single takes the only report; only the
            // distinct group keys are compared.
            Assert.Equal(new[] { "Sessions and School Meetings" },
                GoogleTests.LoadDay(host, Type, timeline).Single().Results[timeline].Activities.Select(a => a.Group.DisplayKey).Distinct());
        }

        [Fact]
        public void FetcherKeepsItemsByEndTime()
        {
            var output = new StringWriter();

            Assert.Equal(0, Program.Fetch(host, Type, Credentials, Program.ParseDay("2026-12-15"), Program.ParseDay("2026-12-16"), output));

            // Unlike the day view, Night shift keeps its unclipped 22:00 start because it ends
            // inside the range. The all-day items and the items ending before or after the range
            // are not printed.
            Assert.Equal(new[]
            {
                "Sessions and School Meetings | 2026-12-15 09:00 | 2026-12-15 10:30 | Review (Room 4) [Work • Team]",
                "Sessions and School Meetings | 2026-12-14 22:00 | 2026-12-15 02:00 | Night shift",
            }, output.ToString().TrimEnd().Split(Environment.NewLine));
        }

        [Fact]
        public void ImportFailsWithTheServicesErrorOrWithoutCredentials()
        {
            // Each failure prints to its own writer, so each message is checked alone.
            var wrongPassword = new StringWriter();
            var wrongPasswordDayView = new StringWriter();
            var noCredentials = new StringWriter();
            var wrongPasswordSettings = Settings("""{ "ExOver2013.UserId": "alice@example.org", "ExOver2013.UserPassword": "d3Jvbmc=" }""");

            Assert.Equal(1, Program.Fetch(host, Type, wrongPasswordSettings,
                Program.ParseDay("2026-12-15"), Program.ParseDay("2026-12-15"), wrongPassword));
            Assert.Equal(1, Program.DayView(host, Type, wrongPasswordSettings, new DateTime(2026, 12, 15), wrongPasswordDayView));
            // An empty settings object carries no credentials at all, a failure separate from a
            // rejected password.
            Assert.Equal(1, Program.Fetch(host, Type, Settings("{}"), Program.ParseDay("2026-12-15"), Program.ParseDay("2026-12-15"), noCredentials));

            // Fetch passes the service's message through, so only the word is required, not a
            // fixed text.
            Assert.Contains("unauthorized", wrongPassword.ToString());
            // The day view loader reports the failure through its callback.
            Assert.StartsWith("error: The HTTP request is unauthorized", wrongPasswordDayView.ToString());
            Assert.Equal("error: Credentials for exchange legacy api were not found.", noCredentials.ToString().TrimEnd());
        }

        [Fact]
        public void HttpsAddressIsRequestedOverTls()
        {
            // The stand-in speaks plain http, so a TLS request to it fails in the transport
            // rather than being refused before it is sent.
            var address = Environment.GetEnvironmentVariable(ExchangeCalendarService.EndpointSetting);
            Environment.SetEnvironmentVariable(ExchangeCalendarService.EndpointSetting, $"https://127.0.0.1:{ServersFixture.Port}/EWS/Exchange.asmx");
            try
            {
                // IsAssignableFrom also accepts any subclass of CommunicationException. ToArray
                // reads the whole result inside the lambda, so a request made only on enumeration
                // still fails there and is recorded.
                Assert.IsAssignableFrom<CommunicationException>(Record.Exception(() =>
                    ExchangeCalendarService.GetCalendarItems("alice@example.org", "secret", new DateTime(2026, 12, 15), new DateTime(2026, 12, 16)).ToArray()));
            }
            finally
            {
                // Restored in finally because the variable is process-wide and the other tests in
                // the collection need the plain http address.
                Environment.SetEnvironmentVariable(ExchangeCalendarService.EndpointSetting, address);
            }
        }

        [Fact]
        public void RestoredCredentialsWithoutSavedExpiryDoNotThrow()
        {
            // The cast throws unless the registry's factory for this type makes
            // ExchangeCalendarTimeline objects.
            var timeline = (ExchangeCalendarTimeline)host.Registry.Create(Type, Type);
            // A token and a token cache are set but no expiry, which is the state of credentials
            // restored without a saved expiry.
            timeline.AccessToken = "token";
            timeline.SerializedTokenCache = new[] { 1, 2, 3 };

            // Record.Exception returns null when the call completes, so any exception fails the
            // test.
            Assert.Null(Record.Exception(() => new Office365Credentials().SetGlobalCredentialsFromTimelineOptions(timeline)));
        }

        /// <summary>
        /// Checks that the Types command lists this timeline type with the given wizard, loader and
        /// fetcher names.
        /// </summary>
        [Fact]
        public void PluginRegistersItsTimelineAndSourceType() =>
            GoogleTests.AssertTypeListed(host, Type, "AddExchangeCalendarSourceTimelineViewModel", "ExchangeCalendarDayViewLoader", "ExchangeCalendarActivityFetcher");
    }
}
