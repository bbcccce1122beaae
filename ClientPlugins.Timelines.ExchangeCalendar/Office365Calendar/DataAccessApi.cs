using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    /// <summary>Reads calendars, calendar views and the mailbox time zone from Microsoft Graph's REST API.</summary>
    public class DataAccessApi
    {
        private const string GraphAddress = "https://graph.microsoft.com/v1.0/";
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
        private readonly HttpClient httpClient = new() { BaseAddress = new Uri(GraphAddress) };

        public async Task<Office365CalendarData[]> GetCalendars(string accessToken)
        {
            var calendars = new List<Office365CalendarData>();
            await foreach (var calendar in GetPages<Office365CalendarData>(accessToken, "me/calendars"))
                calendars.Add(calendar);
            return calendars.ToArray();
        }

        /// <summary>The events of the calendar that overlap from..to, with times in UTC.</summary>
        public IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime from, DateTime to) =>
            GetPages<CalendarItem>(accessToken,
                $"me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView?startDateTime={Uri.EscapeDataString(from.ToString("o"))}&endDateTime={Uri.EscapeDataString(to.ToString("o"))}");

        public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
            Get<Office365TimeZone>(accessToken, "me/mailboxSettings/timeZone");

        /// <summary>Follows @odata.nextLink until the collection ends.</summary>
        private async IAsyncEnumerable<T> GetPages<T>(string accessToken, string address)
        {
            while (address != null)
            {
                var page = await Get<JsonElement>(accessToken, address).ConfigureAwait(false);
                foreach (var value in page.GetProperty("value").EnumerateArray())
                    yield return value.Deserialize<T>(JsonOptions);
                address = page.TryGetProperty("@odata.nextLink", out var next) ? next.GetString() : null;
            }
        }

        private async Task<T> Get<T>(string accessToken, string address)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, address);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await httpClient.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false), JsonOptions);
        }
    }

    public static class CalendarItemService
    {
        /// <summary>
        /// The item's times on the mailbox's clock, clipped to from..to; null when the item lies
        /// outside that range.
        /// </summary>
        public static CalendarItemTimes GetTimes(CalendarItem item, TimeZoneInfo timeZone, DateTime from, DateTime to)
        {
            var start = ToZone(item.Start, timeZone);
            var end = ToZone(item.End, timeZone);
            if (start >= to || end <= from)
                return null;

            return new CalendarItemTimes { StartTime = start < from ? from : start, EndTime = end > to ? to : end };
        }

        private static DateTime ToZone(DateTimeTimeZone time, TimeZoneInfo timeZone) =>
            string.Equals(time.TimeZone, "UTC", StringComparison.OrdinalIgnoreCase)
                ? TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(time.DateTime, DateTimeKind.Unspecified), timeZone)
                : time.DateTime;
    }

    public static class Office365DefaultCalendarColor
    {
        /// <summary>The ARGB colour of a calendar that has none of its own.</summary>
        public static int Get() => unchecked((int)0xFF95BDE3);
    }

    /// <summary>
    /// A hidden table of values: it is not shipped with this build (see README), so every lookup,
    /// and with it every Office 365 call, fails here.
    /// </summary>
    public static class DataTables
    {
        public static int GetInt(int id) =>
            throw new NotSupportedException($"Value {id} is in a hidden table that is not shipped with this build.");
    }
}
