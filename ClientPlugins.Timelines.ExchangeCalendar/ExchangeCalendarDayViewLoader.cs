/*
 * Loads calendar activities for the day view inside a queued work item, imports events for each
 * requested timeline, and reports all results through one callback. Each timeline's range comes
 * from the local from and to times, adjusted by the configured day-start shift. Each result
 * carries the imported activities with an empty folder array. Any failure replaces every
 * timeline's result with null and passes the exception to the callback.
 */
using System.Collections.Generic;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Client.Views.DayView;
using Timeline = Finkit.ManicTime.Plugins.Timelines.Timeline;
using System;
using System.Linq;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Office365Calendar;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalenderService;
        private readonly IPE iIpe;
        private readonly GlobalAppSettings globalAppSettings;

        public ExchangeCalendarDayViewLoader(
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

        public void BeginLoad(
            Dictionary<Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // The work is queued through ThreadHelper, and onLoadComplete is called only from
            // inside the queued delegate.
            ThreadHelper.QueueUserWorkItem(delegate
            {
                var results = new Dictionary<Timeline, DayViewLoadResult>();

                try
                {
                    foreach (var pair in timelinesWithTimestamps)
                    {
                        var dayStartShift = globalAppSettings.DayStartTimeSpan;

                        // The day-start shift is subtracted before the date is taken, so the range
                        // follows days that begin at the day start. The end gets one extra day so
                        // that the whole last day is covered. Casting to ExchangeCalendarTimeline
                        // throws for any other kind of timeline, which lands in the catch below.
                        var activities = ExchangeCalendarImporter.GetEvents(
                            (ExchangeCalendarTimeline)pair.Key,
                            () => timelineEntityFactory.Create<Group>(pair.Key),
                            () => timelineEntityFactory.Create<Activity>(pair.Key),
                            (fromLocalTime - dayStartShift).ToUTCDate(),
                            (toLocalTime - dayStartShift).ToUTCDate().AddDays(1),
                            office365CalenderService,
                            iIpe.Decrypt,
                            dayStartShift);

                        results[pair.Key] = new DayViewLoadResult(activities, new Folder[0], null);
                    }
                }
                catch (Exception ex)
                {
                    // Results gathered so far are discarded and every requested timeline maps to
                    // null. The return keeps the success callback from also running.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                    return;
                }

                // The callback is called once: after every timeline has been processed with a
                // null exception, or on the first failure with every timeline's result null.
                onLoadComplete(results, null);
            });
        }
    }
}
