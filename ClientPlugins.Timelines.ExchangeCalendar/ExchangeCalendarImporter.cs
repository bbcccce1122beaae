/*
 * Turns calendar events into ManicTime activities for the window from..to. GetEvents picks the
 * source: if the timeline properties hold a stored user ID and password, it uses the legacy
 * Exchange service with the decrypted password; otherwise an access token routes it through
 * Office365CalendarService; with neither it throws. Both paths fetch an extra day on each side. An
 * all-day event is kept only when it starts at the shifted start of from, and then spans the whole
 * window as inactive; timed events are fitted to the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.TimeProviders;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar {
	public static class ExchangeCalendarImporter {
		/// <summary>
		/// Both legacy properties must be present for the legacy path; if only one is set, the
		/// access token is tried instead.
		/// </summary>
		public static Activity[] GetEvents(
			ExchangeCalendarTimeline timeline,
			Func<Group> getNewGroup,
			Func<Activity> getNewActivity,
			DateTime from,
			DateTime to,
			Office365CalendarService office365CalenderService,
			Func<string, string> decryptPassword,
			TimeSpan dayStartShift) {
			if (timeline.Properties.TryGetValue("ExOver2013.UserPassword", out var password)) {
				if (timeline.Properties.TryGetValue("ExOver2013.UserId", out var userAccount)) {
					// The window is widened by one day on each side before fetching, and the
					// filters below narrow the events back to from..to.
					var events = ExchangeCalendarService.GetCalendarItems((string)userAccount,
						decryptPassword((string)password),
						from.AddDays(-1),
						to.AddDays(1)).ToArray();

					return GetActivitiesFromLegacyApi(getNewActivity, getNewGroup, events, from, to, dayStartShift);
				}
			}

			if (timeline.AccessToken != null) {
				// Both requests start before either Result is read, so they run together; reading
				// Result then blocks this thread until each finishes.
				var calendarsWithItemsTask = office365CalenderService.GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline).ToArrayAsync();
				var timeZoneSettingTask = office365CalenderService.GetTimezoneSetting(timeline);

				var timeZone = timeZoneSettingTask.Result;
				var calendarsWithItems = calendarsWithItemsTask.Result;
				// With no calendars selected, every calendar's items go into the fixed Exchange
				// Calendar group instead of a group named after the calendar.
				var areAllCalendarsSelected = timeline.SelectedCalendars.IsNullOrEmpty();

				return GetActivitiesFromAccessToken(getNewActivity, getNewGroup, calendarsWithItems, from, to, dayStartShift, timeZone, areAllCalendarsSelected);
			}

			throw new Exception("Credentials for exchange legacy api were not found.");
		}

		private static Activity[] GetActivitiesFromAccessToken(
			Func<Activity> createActivity,
			Func<Group> createGroup,
			CalendarWithItems[] calendars,
			DateTime from,
			DateTime to,
			TimeSpan dayStartShift,
			Office365TimeZone timeZone,
			bool selectAllCalendars) {
			var activities = new List<Activity>();

			// FindSystemTimeZoneById throws when the mailbox time zone id is unknown to the
			// system.
			var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZone.TimeZone);

			for (var i = 0; i < calendars.Length; i++) {
				var calendar = calendars[i];

				// A new group object is made for each calendar, even when all of them share the
				// fixed Exchange Calendar name and source id.
				var group = selectAllCalendars ? createGroup().GetOutlookGroup() : createGroup().GetSimpleGroup(calendar.CalendarData.Name, calendar.CalendarData.Color);
				var items = calendar.Items;

				for (var j = 0; j < items.Length; j++) {
					var item = items[j];

					// An all-day item is kept only when its start equals the shifted start of
					// from, so one spanning several days shows only on the day it starts.
					if (item.IsAllDay && from.GetShiftedTime(dayStartShift) != item.Start.DateTime) {
						continue;
					}

					var times = CalendarItemService.GetTimes(item, timeZoneInfo,
						from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));

					// A null result from GetTimes drops a timed item; all-day items never use the
					// times.
					if (!item.IsAllDay && times == null) {
						continue;
					}

					var activity = createActivity();
					activity.SourceId = item.Id;
					// For subject Standup, location Room 4 and categories Work and Team, the name
					// becomes Standup (Room 4) [Work • Team].
					activity.DisplayName = item.Subject +
					                       ((string.IsNullOrEmpty(item.Location?.DisplayName)) ? "" : " (" + item.Location.DisplayName+ ")") +
					                       ((item.Categories != null && item.Categories.Count > 0) ? " [" + string.Join(" • ", item.Categories) + "]" : "");

					activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(item.Subject);
					activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(item.Subject);
					activity.Group = group;

					if (item.IsAllDay) {
						activity.StartTime = from;
						activity.EndTime = to;
						activity.IsActive = false;
					} else {
						activity.StartTime = times.StartTime;
						activity.EndTime = times.EndTime;
					}
					activities.Add(activity);
				}
			}

			return activities.ToArray();
		}

		private static Group GetOutlookGroup(this Group group) {
			group.DisplayName = "Exchange Calendar";
			group.SourceId = "Exchange Calendar";
			group.Color = ColorHelper.RgbValuesToColor(120, 100, 70);
			group.DisplayKey = group.DisplayName;

			return group;
		}

		private static Group GetSimpleGroup(this Group group, string displayName, string color = null) {
			group.DisplayName = displayName;
			group.DisplayKey = group.DisplayName;

			// A null calendar colour falls back to the same RGB value the other groups use.
			group.Color = color != null ? ColorHelper.ToRgb(color) : ColorHelper.RgbValuesToColor(120, 100, 70);

			group.SourceId = displayName;

			return group;
		}

		private static Activity[] GetActivitiesFromLegacyApi(
			Func<Activity> createActivity,
			Func<Group> createGroup,
			CalendarItemType[] events,
			DateTime from,
			DateTime to,
			TimeSpan dayStartShift) {
			// This single group is set on every legacy activity.
			var group = createGroup();

			group.DisplayName = "Sessions and School Meetings";
			group.DisplayKey = group.DisplayName;
			group.Color = ColorHelper.RgbValuesToColor(120, 100, 70);
			group.SourceId = "Sessions and School Meetings";

			var activities = new List<Activity>();

			for (var i = 0; i < events.Length; i++) {
				var clientEvent = events[i];

				if (clientEvent.IsAllDayEvent) {
					if (from.GetShiftedTime(dayStartShift) != clientEvent.Start.ToClockLocalTime()) {
						continue;
					}
				} else if (clientEvent.End.ToClockLocalTime() <= from || clientEvent.Start.ToClockLocalTime() >= to) {
					// Timed events fetched by the widened window that lie wholly outside from..to
					// are dropped.
					continue;
				}

				var activity = createActivity();
				activity.SourceId = clientEvent.ItemId.Id;

				activity.DisplayName = clientEvent.Subject +
				                       ((!string.IsNullOrEmpty(clientEvent.Location)) ? " (" + clientEvent.Location + ")" : "") +
				                       ((clientEvent.Categories != null && clientEvent.Categories.Length > 0) ? " [" + String.Join(" • ", clientEvent.Categories) + "]" : "");

				var details = clientEvent.Subject;
				activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(details);
				activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(details);

				activity.Group = group;

				if (clientEvent.IsAllDayEvent) {
					activity.StartTime = from;
					activity.EndTime = to;
					activity.IsActive = false;
				} else {
					// Timed events are clipped to the window: with from..to of 00:00..24:00, an
					// event from 23:30 to 00:30 the next day becomes 23:30..24:00.
					activity.StartTime = from > clientEvent.Start.ToClockLocalTime()
						? from
						: clientEvent.Start.ToClockLocalTime();

					activity.EndTime = to < clientEvent.End.ToClockLocalTime()
						? to
						: clientEvent.End.ToClockLocalTime();
				}

				activities.Add(activity);
			}

			return activities.ToArray();
		}
	}
}
