using ClientPlugins.Timelines.Alarm.DayView;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Common.Dialogs;
using Finkit.ManicTime.Common.TimeDurationPickerViewControl;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Client.ResourceManagement;
using Finkit.ManicTime.Plugins.Client.Services;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Processing.Timelines.Timelines;
using Finkit.ManicTime.Processing.Timelines.TimeZoneSplit;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Time;
using ManicTime;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin{
		/// <summary>
		/// Source type and timeline type share one string; code matching on either name picks up
		/// both.
		/// </summary>
		public const string SourceTypeName = $"ManicTime/OutlookCalendar";
		public const string TimelineTypeName = "ManicTime/OutlookCalendar";
		/// <summary>
		/// Used as a resource key for the display name, so changing it breaks the lookup.
		/// </summary>
		private const string TimelineGenericTypeName = "ManicTime.Plugin.OutlookCalendar.Name";
	}
}
