/*
 * Enumerates a timeline's Outlook calendar events lazily, newest day first. For each day number,
 * OutlookCalendarImporter builds that day's activities and groups, bound to the timeline through
 * the entity factory. Each day's events are yielded in descending end time.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Common;
using System.Collections.Generic;
using System.Linq;
using System;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        public OutlookCalendarActivityFetcher(
            ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(
            Timeline timeline,
            int startDate,
            int endDate,
            string query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            // This runs when iteration starts, so every day in one pass uses the same shift to
            // turn day numbers into local start and end times.
            DayStartShift dayStartShift = this.globalAppSettings.GetSnapshot().GetDayStartShift();
            // Counts down: startDate 5 and endDate 7 visits days 7, 6, then 5. If startDate
            // exceeds endDate, nothing is yielded.
            for (int i = endDate; i >= startDate; --i)
            {
                // The cast throws if the timeline is not an OutlookCalendarTimeline, but only once
                // the first day is reached.
                OutlookCalendarTimeline t = (OutlookCalendarTimeline)timeline;
                Activity[] events = OutlookCalendarImporter.GetEvents(t.OutlookCalendars, t.UseCategories, () => timelineEntityFactory.Create<Group>(t), () => timelineEntityFactory.Create<Activity>(t), i.AsStartDateTime(dayStartShift), i.AsEndDateTime(dayStartShift), dayStartShift);
                foreach (Activity activity in events.OrderByDescending(a => a.EndTime))
                    yield return activity;
            }
        }
    }
}
