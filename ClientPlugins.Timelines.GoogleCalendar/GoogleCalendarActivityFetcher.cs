/*
 * Supplies Google Calendar activities one day at a time, newest day first. For each day it asks
 * the importer for that day's events, within bounds shifted by the configured day start, and
 * yields them latest-ending first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory m_timelineEntityFactory;
    private readonly GoogleCalendarImporter m_googleCalendarImporter;
    private readonly GlobalAppSettings m_globalAppSettings;

    public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
        GoogleCalendarImporter googleCalendarImporter,
        GlobalAppSettings globalAppSettings)
    {
        m_timelineEntityFactory = timelineEntityFactory;
        m_googleCalendarImporter = googleCalendarImporter;
        m_globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// This is a lazy iterator: no settings or events are read until enumeration starts, and
    /// stopping early skips the remaining days. The timeline must be a GoogleCalendarTimeline, or
    /// the cast below throws.
    /// </summary>
    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
    {
        var dayStartShift = m_globalAppSettings.GetSnapshot().GetDayStartShift();
        // The loop walks backwards, so startDate 3 and endDate 5 import days 5, 4, 3; if startDate
        // exceeds endDate, nothing is yielded.
        for (var i = endDate; i >= startDate; i--)
        {
            var activities = m_googleCalendarImporter.GetEvents(
                timeline.TimelineKey,
                () => m_timelineEntityFactory.Create<Group>(timeline),
                () => m_timelineEntityFactory.Create<Activity>(timeline),
                ((GoogleCalendarTimeline)timeline).CalendarsToShow,
                i.AsStartDateTime(dayStartShift),
                i.AsEndDateTime(dayStartShift));
            // Sorting each day, together with the backward day loop, gives output that runs newest
            // to oldest.
            foreach (var activity in activities.OrderByDescending(a => a.EndTime))
            {
                yield return activity;
            }
        }
    }
}
