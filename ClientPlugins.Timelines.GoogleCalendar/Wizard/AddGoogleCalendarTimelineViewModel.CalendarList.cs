using System;
using System.Windows;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
	using System.Threading.Tasks;

	public partial class AddGoogleCalendarTimelineViewModel
	{
		/// <summary>
		/// Loads calendar list.
		/// </summary>
		private async Task LoadCalendarList()
		{
			var editedTimeline = (GoogleCalendarTimeline)this.State.EditedTimeline;

			// New timelines read with this page's key, edited ones with the key saved on the
			// timeline.
			var calendarItems = editedTimeline == null
				? await this.googleCalendarService.GetCalendarList(this.timelineKey)
				: await this.googleCalendarService.GetCalendarList(editedTimeline.TimelineKey);

			this.CalendarList = calendarItems;

			// Timelines saved without a selection show every calendar unticked.
			if (editedTimeline != null && editedTimeline.CalendarsToShow != null)
			{

				// Check previously checked calendars.
				EnumerableHelper.Each(this.CalendarList, x =>
					{
						if (editedTimeline.CalendarsToShow.Contains(x.Id))
						{
							x.IsChecked = true;
						}
					});
			}

			this.CalendarListVisible = true;
		}
	}
}
