/*
 * Loads Outlook calendar events for the day view off the calling thread. BeginLoad returns at
 * once. A queued work item imports each requested timeline's events across the whole from-to
 * range. It reports each timeline separately through onLoadComplete, so the callback runs once per
 * timeline, on the worker thread, with a one-entry dictionary.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Time;
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        public OutlookCalendarDayViewLoader(
            ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var current in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            OutlookCalendarTimeline calendarTimeline = (OutlookCalendarTimeline)current;
                            // ToDictionary runs the import eagerly, so import errors surface
                            // before onLoadComplete is called and go to the catch below. The
                            // result carries no folders.
                            onLoadComplete(new[] { current }.ToDictionary(a => a, a =>
                            {
                                // The day start shift comes from a fresh settings snapshot for
                                // each timeline.
                                Activity[] events = OutlookCalendarImporter.GetEvents(calendarTimeline.OutlookCalendars, calendarTimeline.UseCategories, () => timelineEntityFactory.Create<Group>(calendarTimeline), () => timelineEntityFactory.Create<Activity>(calendarTimeline), fromLocalTime, toLocalTime, globalAppSettings.GetSnapshot().GetDayStartShift());
                                return new DayViewLoadResult(events, new Folder[0], null);
                            }), null);
                        }
                        catch (Exception ex)
                        {
                            // A failure for one timeline is reported as a null result with its
                            // exception, and the loop moves on to the next timeline.
                            ApplicationLog.WriteError(ex);
                            onLoadComplete(new[] { current }.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached for errors outside one timeline's handling, such as onLoadComplete
                    // throwing inside the per-timeline catch. Every requested timeline is then
                    // reported as null.
                    ApplicationLog.WriteError(ex);
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                }
            });
        }
    }
}
