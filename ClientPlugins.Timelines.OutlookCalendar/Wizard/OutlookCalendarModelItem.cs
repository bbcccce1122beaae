/*
 * Bindable wizard row pairing an Outlook calendar folder with a checked flag for selection. Both
 * setters return early when the value is unchanged and raise PropertyChanged only on a real
 * change.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        private bool _isChecked;
        private OutlookCalendarFolder _outlookCalendarFolder;

        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                if (_isChecked == value) return;
                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        public OutlookCalendarFolder OutlookCalendarFolder
        {
            get
            {
                return _outlookCalendarFolder;
            }
            set
            {
                if (_outlookCalendarFolder == value) return;
                _outlookCalendarFolder = value;
                OnPropertyChanged(nameof(OutlookCalendarFolder));
            }
        }

		protected void OnPropertyChanged(string propertyName) => PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		/// <summary>
		/// The empty delegate lets OnPropertyChanged invoke the event without a null check when
		/// nothing has subscribed.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged = delegate { };
	}
}
