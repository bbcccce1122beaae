using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Shared.Plugins;
using System.Windows;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public partial class AddOutlookCalendarSourceTimelineView : ViewControl
    {
        /// <summary>
        /// Has no content of its own; the view is only a host for the wizard step.
        /// </summary>
        public AddOutlookCalendarSourceTimelineView()
        {
            InitializeComponent();

        }
    }
}
