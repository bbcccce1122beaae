/*
 * Code-behind for a view control whose constructor only loads its XAML-defined content.
 */
using System.Windows.Controls;

using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public partial class AddGoogleCalendarTimelineView : ViewControl
    {
        public AddGoogleCalendarTimelineView()
        {
            this.InitializeComponent();

        }
    }
}
