/*
 * Plain settable record holding a calendar's name, integer color and Outlook calendar id.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendar 
	{
		public string Name { get; set; }
		public int Color { get; set; }
		public string OutlookCalendarId { get; set; }
	}
}
