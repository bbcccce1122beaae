/*
 * Turns calendar data from GoogleCalendarService into timeline activities. GetEvents waits on the
 * service for the given timeline, calendars and range. It creates one group per returned calendar
 * through the caller's factory. Each calendar's timed events that overlap the range become
 * activities tied to that group, clamped to the range and flattened into one array.
 */
using ManicTime.GoogleCalendar;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using System;
using System.Linq;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter
{
    private readonly GoogleCalendarService _googleCalendarService;
    private readonly GlobalAppSettings _globalAppSettings;

    public GoogleCalendarImporter(GoogleCalendarService googleCalendarService,
        GlobalAppSettings globalAppSettings)
    {
        _googleCalendarService = googleCalendarService;
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// The caller supplies fresh instances: createGroup runs once per calendar and createActivity
    /// once per kept event, and this method fills them in.
    /// </summary>
    public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity,
        string[] calendarIds, DateTime from, DateTime to)
    {
        // Result blocks the calling thread until the service's task completes, and any failure
        // surfaces wrapped in an AggregateException.
        return _googleCalendarService
            .GetCalendarEvents(timelineKey, from, to, calendarIds)
            .Result
            .SelectMany(g =>
            {
                // A fresh settings snapshot is read for each calendar, and its day start shift
                // moves the range bounds used by the filter.
                var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
                var group = createGroup();
                group.DisplayName = g.Title;
                group.DisplayKey = group.DisplayName;

                group.Color = g.Color;
                group.SourceId = g.Id;

                return g.CalendarEvents
                    .Where(e =>
                    {
                        // All-day events are dropped here, before any activity is built.
                        if (e.IsAllDay) return false;

                        // Keeps events that overlap the range: they end after the shifted range
                        // start and start before the shifted range end. An event only touching a
                        // boundary from outside is left out.
                        return !(DateTimeHelper.FromUnshiftedDateTime(e.EndTime.DateTime) <= from.AsStartDate(dayStartShift) ||
                                 DateTimeHelper.FromUnshiftedDateTime(e.StartTime.DateTime) >= to.AsStartDate(dayStartShift));
                    })
                    .Select(e =>
                    {
                        var activity = createActivity();

                        // The calendar's id is prefixed to the event id, so calendar "work" and
                        // event "e1" give "work-e1".
                        activity.SourceId = group.SourceId + "-" + e.Id;

                        var name = e.Summary;

                        if (!string.IsNullOrEmpty(e.Location))
                        {
                            // For example, summary "Standup" with location "Room 2" becomes
                            // "Standup (Room 2)"; a null or empty location leaves the summary
                            // unchanged.
                            name += $" ({e.Location})";
                        }
                        
                        activity.DisplayName = name;
                        activity.Group = group;

                        var description = e.Description;

                        if (e.IsAllDay)
                        {
                            activity.StartTime = from;
                            activity.EndTime = to;
                            activity.IsActive = true;
                        }
                        else
                        {
                            // The range is applied unshifted here: with from 09:00 and to 17:00,
                            // an event from 08:00 to 10:00 becomes 09:00 to 10:00.
                            activity.StartTime = from > e.StartTime.DateTime ? from : e.StartTime.DateTime;
                            activity.EndTime = to < e.EndTime.DateTime ? to : e.EndTime.DateTime;
                        }

                        activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
                        activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);

                        return activity;
                    });
            })
            .ToArray();
    }
}
