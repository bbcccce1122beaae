/*
 * Lists calendars, fetches their items for a time range and reads the mailbox time-zone setting,
 * all through dataAccessApi using the shared credential's access token. Each public path runs
 * EnsureAuthenticated first, so the token is read only after that expiry check. When a timeline is
 * passed, the current credential is copied into it and saved through the messaging client.
 * GetSelectedCalendarsWithItems streams one CalendarWithItems per chosen calendar.
 */
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly Office365Authentication office365Authentication;
        /// <summary>
        /// Holds the access token, expiry and serialized token cache; it is read after every
        /// authentication call rather than stored separately.
        /// </summary>
        private readonly Office365Credentials credential;
        private readonly TimelinesMessageClient timelinesMessageClient;
        private readonly DataAccessApi dataAccessApi;

        public Office365CalendarService(
            Office365Credentials globCredentials,
            Office365Authentication authentication,
            TimelinesMessageClient timelinesMessageClient,
            DataAccessApi dataAccessApi)
        {
            credential = globCredentials;

            office365Authentication = authentication;
            this.timelinesMessageClient = timelinesMessageClient;
            this.dataAccessApi = dataAccessApi;
        }

        public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(
            DateTime from,
            DateTime to,
            ExchangeCalendarTimeline? timeline = null)
        {
            // GetCalendars also writes the credential into the timeline and saves it before
            // listing.
            var calendars = await GetCalendars(timeline).ConfigureAwait(false);

            var selectedCalendars = timeline?.SelectedCalendars;

            // If there is no selection, the predicate rejects every calendar; this query only runs
            // when the selection is non-empty.
            var onlyIncludedCalendars = calendars
                .Where(calendar => selectedCalendars != null && selectedCalendars.Contains(calendar.Id));

            // Example: selection [A, B] with calendars A and C yields only A; a null or empty
            // selection yields every calendar marked IsDefault.
            var filteredCalendars = !selectedCalendars.IsNullOrEmpty()
                ? onlyIncludedCalendars.ToList()
                : calendars.Where(calendar => calendar.IsDefault).ToList();

            foreach (var calendar in filteredCalendars)
            {
                // Calendars are fetched one after another, and each calendar's items are fully
                // collected into an array before its result is yielded.
                var manicTimeCalendarItems = await dataAccessApi
                    .GetCalendarItemsForCalendar(credential.AccessToken, calendar.Id, from, to)
                    .ToArrayAsync();

                yield return new CalendarWithItems(calendar, manicTimeCalendarItems);
            }
        }

        public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline? timeline = null)
        {
            await EnsureAuthenticated(timeline).ConfigureAwait(false);

            var calendars = await dataAccessApi.GetCalendars(credential.AccessToken).ConfigureAwait(false);

            return calendars;
        }

        public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
        {
            var calendars = await GetCalendars().ConfigureAwait(false);

            // Every item starts unchecked; a calendar with no color string gets the default
            // calendar color.
            var viewModelCollection = calendars.Select(calendar => new Office365CalendarViewModelItem
            {
                Id = calendar.Id,
                Name = calendar.Name,
                IsChecked = false,
                CalendarColor = ClientColorHelper.FromArgb(calendar.Color.IsNullOrEmpty()
                    ? Office365DefaultCalendarColor.Get()
                    : ColorHelper.ToArgb(calendar.Color))
            }).ToArray();

            return viewModelCollection;
        }

        public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline? timeline = null)
        {
            await EnsureAuthenticated(timeline).ConfigureAwait(false);

            var timeZone = await dataAccessApi.GetCalendarTimeZoneSetting(credential.AccessToken).ConfigureAwait(false);

            return timeZone;
        }

        private async Task EnsureAuthenticated(
            ExchangeCalendarTimeline? timeline,
            CancellationToken cancellation = default)
        {
            // The lookup value is in minutes, so the token is renewed before it actually expires.
            var refreshMargin = TimeSpan.FromMinutes(DataTables.GetInt(11));

            // Example: with a 5-minute margin, a token valid until 10:03 checked at 10:00 gives
            // 10:03 < 10:05, so it is renewed.
            if (credential.ValidUntilUtc < DateTimeOffset.UtcNow.Add(refreshMargin))
            {
                // Without a cached token, a full sign-in runs; otherwise a silent refresh is
                // attempted.
                if (credential.SerializedTokenCache == null)
                {
                    await office365Authentication.AuthenticateAsync(cancellation).ConfigureAwait(false);
                }
                else
                {
                    await office365Authentication.RefreshTokenSilentlyAsync(false, cancellation)
                        .ConfigureAwait(false);
                }
            }

            // The timeline is saved on every call that passes one, even when no renewal happened.
            if (timeline != null)
            {
                UpdateConfiguration(timeline);
            }
        }

        private void UpdateConfiguration(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = credential.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(credential.ValidUntilUtc);
            // Each cache element is stored as an int in the timeline's array.
            timeline.SerializedTokenCache = credential.SerializedTokenCache
                .Select(x => (int)x)
                .ToArray();
            timeline.SerializedTokenCacheFormat = credential.SerializedTokenCacheFormat;

            // Blocks until the save completes; copying back the returned Timestamp keeps the
            // caller's timeline in step with the saved copy.
            var updatedTimeline = timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;

            timeline.Timestamp = updatedTimeline.Timestamp;
        }
    }
}
