/*
 * Timeline subclass that keeps its selected calendars and the use-categories flag in the base
 * Properties dictionary, keyed by property name. Each getter reads the stored value and, when it
 * is missing, writes a default back through its own setter.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendarTimeline : Timeline
    {
        public List<OutlookCalendar> OutlookCalendars
        {
            get
            {
				var outlookCalendars = GetPropertyValueOrDefault<List<OutlookCalendar>>(nameof(OutlookCalendars));
				if (outlookCalendars == null)
					outlookCalendars = OutlookCalendars = new List<OutlookCalendar>();
				return outlookCalendars;

			}
            set => this.Properties[nameof(OutlookCalendars)] = value;
        }

		public bool UseCategories
        {
            get
            {
                var useCategories = GetPropertyValueOrDefault<bool?>(nameof(UseCategories));
                if (useCategories == null)
                    UseCategories = false;
                return useCategories.GetValueOrDefault();
            }
            set => this.Properties[nameof(UseCategories)] = value;
        }

        /// <summary>
        /// Passes every argument straight to the base Timeline constructor and adds nothing of its
        /// own.
        /// </summary>
        public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
