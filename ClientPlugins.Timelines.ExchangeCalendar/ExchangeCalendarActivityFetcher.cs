/*
 * Supplies calendar activities for a timeline over a range of day numbers. It asks
 * ExchangeCalendarImporter for events in a window that is one unit wider on each side. It then
 * yields only the events whose end time falls within the requested range, measured with the
 * configured day-start shift. Group and activity objects come from the timeline entity factory,
 * and iIpe.Decrypt is passed to the importer as a delegate.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Office365Calendar;
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalenderService;
        private readonly IPE iIpe;
        private readonly GlobalAppSettings globalAppSettings;

        public ExchangeCalendarActivityFetcher(
            ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365CalendarService office365CalenderService,
            IPE iIpe,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.credentials = credentials;
            this.office365CalenderService = office365CalenderService;
            this.iIpe = iIpe;
            this.globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            var dayStartShift = globalAppSettings.DayStartTimeSpan;
            // Because this is an iterator, the import runs only when enumeration starts, and a
            // timeline that is not an ExchangeCalendarTimeline makes the cast throw at that point.
            // The fetch window uses a zero shift and is widened by one on each side, so events
            // near the edges reach the exact filter below.
            var calendar = ExchangeCalendarImporter.GetEvents(
                (ExchangeCalendarTimeline)timeline,
                () => timelineEntityFactory.Create<Group>(timeline),
                () => timelineEntityFactory.Create<Activity>(timeline),
                TimeSpan.Zero.AddShift(startDate - 1).ToUTCDate(),
                TimeSpan.Zero.AddShift(endDate + 1).ToUTCDate(),
                office365CalenderService,
                iIpe.Decrypt,
                dayStartShift);

            foreach (var a in calendar)
            {
                // Only EndTime is tested, against bounds that include the day-start shift. An end
                // equal to either bound is kept, and an activity that starts before startDate but
                // ends inside the range is still returned.
                if (a.EndTime > dayStartShift.AddShift(endDate).ToUniversalTime()
                    || dayStartShift.AddShift(startDate).ToUniversalTime() > a.EndTime)
                {
                    continue;
                }

                yield return a;
            }
        }
    }
}
