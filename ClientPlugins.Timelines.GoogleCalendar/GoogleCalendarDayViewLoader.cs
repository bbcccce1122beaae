/*
 * Loads Google Calendar events for the day view inside a queued work item. Each timeline's events
 * for the requested local range are reported through the callback, one call per timeline, with no
 * folders. Failures go through the same callback with a null result and the exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory m_timelineEntityFactory;
    private readonly GoogleCalendarImporter m_googleCalendarImporter;

    public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
        GoogleCalendarImporter googleCalendarImporter)
    {
        m_timelineEntityFactory = timelineEntityFactory;
        m_googleCalendarImporter = googleCalendarImporter;
    }

    public void BeginLoad(
        Dictionary<Timeline, object> timelinesWithTimestamps,
        DateTime fromLocalTime, DateTime toLocalTime,
        Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        // Everything below runs inside the queued work item, including every callback invocation.
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    // The per-timeline try lets one failing timeline be reported while the rest
                    // still load. Because each call carries a single-entry dictionary, the
                    // callback may fire several times per BeginLoad.
                    try
                    {
                        onLoadComplete(
                            new[] { timeline }
                                .ToDictionary(a => a,
                                    a =>
                                    {
                                        // The range is passed unshifted, unlike the fetcher, which
                                        // applies the day start shift per day. A timeline that is
                                        // not a GoogleCalendarTimeline fails the cast and ends up
                                        // in the catch below.
                                        var activities = m_googleCalendarImporter.GetEvents(
                                            a.TimelineKey,
                                            () => m_timelineEntityFactory.Create<Group>(timeline),
                                            () => m_timelineEntityFactory.Create<Activity>(timeline),
                                            ((GoogleCalendarTimeline)a).CalendarsToShow,
                                            fromLocalTime,
                                            toLocalTime);
                                        // Calendar timelines supply no folders, so an empty array
                                        // is passed.
                                        return new DayViewLoadResult(activities, new Folder[0], null);
                                    }), null);
                    }
                    catch (Exception ex)
                    {
                        // Reports the failure for this timeline alone with a null result; the loop
                        // then moves on to the next key.
                        onLoadComplete(
                            new[] { timeline }
                                .ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // This catches failures outside the per-timeline handling. It reports every
                // timeline as null with the exception, so timelines already reported are reported
                // a second time.
                onLoadComplete(
                    timelinesWithTimestamps.Keys
                        .ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
            }
        });
    }
}
