/*
 * Drives a single-page wizard step that lets the user pick Outlook calendar folders and then
 * creates or updates a calendar timeline from them. When the view loads, it lists every calendar
 * folder and ticks the ones that should start checked. When editing, it also copies the edited
 * timeline's title, interval and category flag into bindable properties. CanMoveToNextPage runs
 * Validate, which normalizes the interval and calls ConnectSources. ConnectSources builds calendar
 * records from the checked folders, fills a new or existing timeline, imports events, and adds or
 * updates that timeline in the wizard state. Failures leave the page open and surface through
 * Error or ConnectionStatusVisible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.TimeProviders;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Common;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        /// <summary>
        /// Interval in seconds, held as text. Validate replaces empty or non-integer text with
        /// "600" before ConnectSources parses it.
        /// </summary>
        private string _updateInterval;
        private string _title;
        private List<OutlookCalendarModelItem> _outlookCalendars;
        private bool _connectionStatusVisible;
        private Exception _error;
        private bool _useCategories;

        public string UpdateInterval
        {
            get { return _updateInterval; }
            set
            {
                if (_updateInterval == value)
                    return;
                _updateInterval = value;
                OnPropertyChanged("UpdateInterval");
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                if (_title == value)
                    return;
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        public List<OutlookCalendarModelItem> OutlookCalendars
        {
            get { return _outlookCalendars; }
            set
            {
                // Only assigning a different list instance raises the change. Ticking items inside
                // the same list does not notify through this property.
                if (ReferenceEquals(_outlookCalendars, value))
                    return;
                _outlookCalendars = value;
                OnPropertyChanged("OutlookCalendars");
            }
        }

        public bool ConnectionStatusVisible
        {
            get { return _connectionStatusVisible; }
            set
            {
                if (_connectionStatusVisible == value)
                    return;
                _connectionStatusVisible = value;
                OnPropertyChanged("ConnectionStatusVisible");
            }
        }

        public Exception Error
        {
            get { return _error; }
            set
            {
                if (ReferenceEquals(_error, value))
                    return;
                _error = value;
                OnPropertyChanged("Error");
            }
        }

        /// <summary>
        /// Derived from OutlookCalendars but not notified by its setter, so OnViewLoaded raises the
        /// change for it explicitly once the list is filled.
        /// </summary>
        public bool MultipleCalendars
        {
            get
            {
                if (OutlookCalendars != null)
                    return OutlookCalendars.Count > 1;
                return false;
            }
        }

        public bool UseCategories
        {
            get { return _useCategories; }
            set
            {
                if (_useCategories == value)
                    return;
                _useCategories = value;
                OnPropertyChanged("UseCategories");
            }
        }

        public AddOutlookCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            _timelineFactory = timelineFactory;
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;

            Name = Translation.Current["AddOutlookCalendarSourceTimelineWindowName"];
            Title = Translation.Current["AddOutlookCalendarSourceTimelineWindowName"];
            // Defaults for a new timeline are a 600-second interval (ten minutes) with categories
            // enabled.
            UpdateInterval = "600";
            HelpTopic = WebTopics.HelpAddOutlookTimeline;
            UseCategories = true;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            try
            {
                // If the folders cannot be listed, the error is shown and the wizard closes as
                // cancelled. The return stops the code below from reading a list that was never
                // set.
                var folders = OutlookCalendarImporter.GetAllCalendarFolders();
                OutlookCalendars = folders.Select(f => new OutlookCalendarModelItem { OutlookCalendarFolder = f }).ToList();
            }
            catch (Exception e)
            {
                ViewHelper.ShowError(WindowHost, e);
                OnCloseRequested(MessageButtons.Cancel);
                return;
            }

            // A lone folder is ticked automatically, so saving needs no extra click.
            if (OutlookCalendars.Count == 1)
                OutlookCalendars[0].IsChecked = true;

            if (State.EditedTimeline != null)
            {
                // Ticks each folder whose Id matches a calendar stored on the edited timeline.
                // Stored calendars with no matching folder stay unticked and are dropped on save,
                // because ConnectSources rebuilds the list from ticked items only.
                EnumerableHelper.Each(
                    OutlookCalendars.Where(v => ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(c => c.OutlookCalendarId == v.OutlookCalendarFolder.Id)),
                    v => v.IsChecked = true
                );

                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Outlook"] : State.EditedTimeline.DisplayName;
                // TotalSeconds is a double. For a 600-second interval this gives "600", which
                // round-trips through int parsing in Validate.
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
            }

            OnPropertyChanged("MultipleCalendars");
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // Task.Run moves the call off the caller, but Validate marshals its body back onto the
            // UI dispatcher. Property changes and the Outlook import therefore happen on the UI
            // thread.
            return Task.Run(() => Validate());
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // IsLastPage is true, so there is no following page to return.
            return null;
        }

        public override bool IsLastPage
        {
            get { return true; }
        }

        private bool Validate()
        {
            return Application.Current.Dispatcher.Invoke(() =>
            {
                // For example, "" or "abc" becomes "600". Any text that int.TryParse accepts is
                // kept as entered.
                if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
                    UpdateInterval = "600";

                if (ConnectSources())
                {
                    return true;
                }

                // Reached both when no calendar is ticked, where Error stays unchanged, and when
                // ConnectSources caught an exception.
                ConnectionStatusVisible = true;
                return false;
            });
        }

        private bool ConnectSources()
        {
            try
            {
                // GetCalendarColor runs inside this query, so anything it throws is caught below
                // like any other failure.
                var calendars = OutlookCalendars
                    .Where(v => v.IsChecked)
                    .Select(v => new OutlookCalendar
                    {
                        Name = v.OutlookCalendarFolder.Name,
                        OutlookCalendarId = v.OutlookCalendarFolder.Id,
                        Color = GetCalendarColor(v.OutlookCalendarFolder.Id),
                    })
                    .ToList();

                // With nothing ticked, no timeline is created or changed.
                if (!calendars.Any())
                {
                    return false;
                }

                OutlookCalendarTimeline timeline;
                if (State.EditedTimeline == null)
                {
                    timeline = (OutlookCalendarTimeline)_timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.TimelineTypeName);
                    timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
                }
                else
                {
                    timeline = (OutlookCalendarTimeline)State.EditedTimeline;
                }

                timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["Outlook"];
                // int.Parse cannot meet non-integer text here when called through Validate, which
                // has already normalized UpdateInterval.
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 600 : int.Parse(UpdateInterval));

                // Events are imported for a range that starts and ends on the current date, before
                // the calendar list is stored on the timeline. The import receives the new list
                // directly.
                GetAllSourceEvents(timeline, calendars);

                timeline.OutlookCalendars = calendars;
                timeline.SourceAddress = "";
                timeline.UseCategories = UseCategories;

                // EditedTimeline, not the local variable, decides between adding a new timeline
                // and updating the one being edited.
                if (State.EditedTimeline == null)
                {
                    State.AddTimeline(timeline);
                }
                else
                {
                    State.UpdateTimeline(timeline);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Keeping the exception lets the page show it; returning false keeps the wizard on
                // this page.
                Error = ex;
                return false;
            }
        }

        private void GetAllSourceEvents(OutlookCalendarTimeline timeline, List<OutlookCalendar> calendars)
        {
            // The configured day-start shift is taken from a settings snapshot so the import uses
            // the same day boundaries as the rest of the app.
            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

            OutlookCalendarImporter.GetEvents(
                calendars,
                UseCategories,
                () => _timelineEntityFactory.Create<Group>(timeline),
                () => _timelineEntityFactory.Create<Activity>(timeline),
                Clock.Now().Date,
                Clock.Now().AddDays(0).Date,
                dayStartShift
            );
        }

        private int GetCalendarColor(string key)
        {
            // A calendar already on the edited timeline keeps its stored color. SingleOrDefault
            // throws if two stored calendars share the same Id.
            if (State.EditedTimeline != null)
            {
                var existingCalendar = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars
                    .SingleOrDefault(v => v.OutlookCalendarId == key);
                if (existingCalendar != null)
                    return existingCalendar.Color;
            }

            // New calendars get the default color built from RGB 101, 165, 255.
            return ColorHelper.RgbValuesToColor(101, 165, 255);
        }
    }
}
