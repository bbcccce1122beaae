using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Shared.Plugins;
using System.Windows;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public partial class AddOutlookCalendarSourceTimelineView : ViewControl
    {
        /// <summary>
        /// Shows the title, the update interval, the calendars to tick, the use-categories option and
        /// the connection error of its view model.
        /// </summary>
        public AddOutlookCalendarSourceTimelineView()
        {
            InitializeComponent();

        }
    }
}
