/*
 * Holds a timeline's group colour and its list of calendars to show in the inherited Properties
 * dictionary, keyed by each property's name. Getters read through the base class helper, and
 * setters overwrite the entry.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        public int GroupColor
        {
            get { return GetPropertyValueOrDefault<int>(nameof(GroupColor)); }
            // The key comes from nameof, so the setter writes under the same key the getter reads.
            set { Properties[nameof(GroupColor)] = value; }
        }

        public string[] CalendarsToShow
        {
            get { return GetPropertyValueOrDefault<string[]>(nameof(CalendarsToShow)); }
            set { Properties[nameof(CalendarsToShow)] = value; }
        }

        /// <summary>
        /// All constructor arguments pass straight to the base Timeline.
        /// </summary>
        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
