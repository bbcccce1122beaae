/*
 * Reads a user's Google calendars and their events for a timeline. GetCredentialsAsync must have
 * run once for a timeline key, because GetAccessToken only loads the token saved under that key
 * and throws when none exists. GetCalendarList and GetCalendarEvents both fetch a token and then
 * the calendar list through GetItems, which follows page tokens and gathers raw JSON items.
 * GetCalendarEvents then sends one events query per chosen calendar and maps each item, using Text
 * for optional strings and Time for start and end. All requests share one HttpClient whose base
 * address is fixed when the service is constructed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Signs in to Google, keeping each timeline's token in the plug-in's content folder under the
    /// timeline key, and reads calendars and events from the Calendar v3 REST API.
    /// </summary>
    public class GoogleCalendarService
    {
        /// <summary>The environment variable that sets the Calendar API address.</summary>
        public const string ApiAddressSetting = "GOOGLE_CALENDAR_API_URL";
        private const string ClientId = "YOUR-GOOGLE-CLIENT-ID";
        private const string ClientSecret = "YOUR-GOOGLE-CLIENT-SECRET";
        private static readonly string[] Scopes = { "https://www.googleapis.com/auth/calendar.readonly" };

        private readonly FileDataStore tokenStore;
        /// <summary>
        /// Relative paths such as users/me/calendarList resolve against this address, so a value
        /// set in the variable needs a trailing slash to keep its last segment.
        /// </summary>
        private readonly HttpClient httpClient = new()
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable(ApiAddressSetting) ?? "https://www.googleapis.com/calendar/v3/")
        };

        public GoogleCalendarService(string contentDir)
        {
            // true makes FileDataStore use contentDir as given, not as a folder under the user's
            // application data.
            tokenStore = new FileDataStore(contentDir, true);
        }

        private ClientSecrets Secrets => new ClientSecrets { ClientId = ClientId, ClientSecret = ClientSecret };

        /// <summary>Asks the user to sign in in the browser and keeps the token under timelineKey.</summary>
        public Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken) =>
            GoogleWebAuthorizationBroker.AuthorizeAsync(Secrets, Scopes, timelineKey, cancellationToken, tokenStore);

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            var calendars = await GetCalendars(await GetAccessToken(timelineKey).ConfigureAwait(false)).ConfigureAwait(false);
            return calendars.Select(calendar => new GoogleCalendarListItem { Id = calendar.Id, Title = calendar.Title, Color = calendar.Color }).ToArray();
        }

        /// <summary>The chosen calendars, each with its events that overlap from..to.</summary>
        public async Task<IEnumerable<GoogleCalendarModel>> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            var accessToken = await GetAccessToken(timelineKey).ConfigureAwait(false);
            // A null calendarIds yields no calendars and so no event requests; ids missing from
            // the account's list are dropped without error.
            var calendars = (await GetCalendars(accessToken).ConfigureAwait(false))
                .Where(calendar => calendarIds != null && calendarIds.Contains(calendar.Id))
                .ToList();

            foreach (var calendar in calendars)
            {
                // singleEvents=true returns recurring events as separate occurrences, which
                // orderBy=startTime sorts. A Utc from or to gets offset +00:00, while a Local or
                // Unspecified one gets the machine's offset, and escaping keeps the + of an offset
                // from being read as a space.
                var query = $"calendars/{Uri.EscapeDataString(calendar.Id)}/events?singleEvents=true&orderBy=startTime"
                    + $"&timeMin={Uri.EscapeDataString(new DateTimeOffset(from).ToString("o"))}&timeMax={Uri.EscapeDataString(new DateTimeOffset(to).ToString("o"))}";
                // Calendars are queried one after another, and each result replaces the empty
                // default array; an all-day event is recognised by its start having a date
                // property instead of dateTime.
                calendar.CalendarEvents = (await GetItems(accessToken, query).ConfigureAwait(false)).Select(item => new GoogleCalendarEvent
                {
                    Id = item.GetProperty("id").GetString(),
                    Summary = Text(item, "summary"),
                    Location = Text(item, "location"),
                    Description = Text(item, "description"),
                    IsAllDay = item.GetProperty("start").TryGetProperty("date", out _),
                    StartTime = Time(item.GetProperty("start")),
                    EndTime = Time(item.GetProperty("end"))
                }).ToArray();
            }

            return calendars;
        }

        /// <summary>
        /// A calendar without backgroundColor gets the fixed fallback colour before
        /// ColorHelper.ToRgb turns it into the int Color.
        /// </summary>
        private async Task<List<GoogleCalendarModel>> GetCalendars(string accessToken) =>
            (await GetItems(accessToken, "users/me/calendarList").ConfigureAwait(false))
                .Select(item => new GoogleCalendarModel
                {
                    Id = item.GetProperty("id").GetString(),
                    Title = Text(item, "summary"),
                    Color = ColorHelper.ToRgb(Text(item, "backgroundColor") ?? "#9FC6E7")
                })
                .ToList();

        /// <summary>The stored token of the timeline, refreshed by Google's token service when it has expired.</summary>
        private async Task<string> GetAccessToken(string timelineKey)
        {
            var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = Secrets,
                Scopes = Scopes,
                DataStore = tokenStore
            });
            // LoadTokenAsync gives null when nothing is stored under the key, and that is turned
            // into an error here.
            var token = await flow.LoadTokenAsync(timelineKey, CancellationToken.None).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"No Google sign-in is stored for timeline {timelineKey}.");
            return await new UserCredential(flow, timelineKey, token).GetAccessTokenForRequestAsync().ConfigureAwait(false);
        }

        /// <summary>The items of every page of a list request.</summary>
        private async Task<List<JsonElement>> GetItems(string accessToken, string address)
        {
            var items = new List<JsonElement>();
            string pageToken = null;
            do
            {
                // The page token is appended with ? or & depending on whether the address already
                // has a query: the calendar list gets ?pageToken=, an events query gets
                // &pageToken=.
                using var request = new HttpRequestMessage(HttpMethod.Get,
                    pageToken == null ? address : address + (address.Contains('?') ? "&" : "?") + "pageToken=" + Uri.EscapeDataString(pageToken));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                using var response = await httpClient.SendAsync(request).ConfigureAwait(false);
                // A failing status on any page throws, and the items gathered so far are lost.
                response.EnsureSuccessStatusCode();
                var page = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false)).RootElement;
                // A page without items adds nothing but can still supply a nextPageToken.
                if (page.TryGetProperty("items", out var pageItems))
                    items.AddRange(pageItems.EnumerateArray());
                // The loop ends on the first page that has no nextPageToken.
                pageToken = page.TryGetProperty("nextPageToken", out var next) ? next.GetString() : null;
            }
            while (pageToken != null);
            return items;
        }

        /// <summary>
        /// Null when the property is absent; GetString also gives null for a JSON null.
        /// </summary>
        private static string Text(JsonElement item, string name) =>
            item.TryGetProperty(name, out var value) ? value.GetString() : null;

        /// <summary>A timed event's moment on the local clock; an all-day event's date at local midnight.</summary>
        private static DateTimeOffset Time(JsonElement time) =>
            time.TryGetProperty("dateTime", out var dateTime)
                ? DateTimeOffset.Parse(dateTime.GetString()).ToLocalTime()
                : new DateTimeOffset(DateTime.Parse(time.GetProperty("date").GetString()));
    }

    /// <summary>A calendar in the wizard's list.</summary>
    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        private bool isChecked;

        public string Id { get; set; }
        public string Title { get; set; }
        public int Color { get; set; }

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                // PropertyChanged fires only on a real change and is never null, because it holds
                // an empty delegate from the start.
                if (isChecked == value) return;
                isChecked = value;
                PropertyChanged(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}

namespace ManicTime.GoogleCalendar
{
    public class GoogleCalendarModel
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Color { get; set; }
        /// <summary>
        /// Starts empty, so a calendar whose events were never read still enumerates to nothing.
        /// </summary>
        public GoogleCalendarEvent[] CalendarEvents { get; set; } = Array.Empty<GoogleCalendarEvent>();
    }

    public class GoogleCalendarEvent
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
    }
}
