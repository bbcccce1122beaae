/*
 * Drives the single wizard page that adds a Microsoft Exchange calendar timeline or edits one.
 * When an existing timeline is edited, loading the view fills in the title and interval, copies
 * the timeline's stored credentials into the shared credentials object and starts a connection
 * test. For a new timeline, the user starts the test with the command. The test refreshes the
 * token silently, fetches the calendars and ticks those already saved. Finishing goes through
 * CanMoveToNextPage, which validates on the UI thread and then saves credentials and the chosen
 * calendar ids into a new or reused timeline in the wizard state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly Office365Authentication _authentication;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _calendarService;
        /// <summary>
        /// Set to true only by OnViewLoaded when State holds an edited timeline, and read by Test
        /// to choose the argument for the silent token refresh.
        /// </summary>
        private bool _isEditingTimeline;
        private DelegateCommand _testConnectionCommand;
        private string _updateInterval;
        private string _title;
        private bool _connectionStatusVisible;
        private bool _isAuthSuccess;
        private Exception _error;
        private bool _noCalendarsSelectedMessageVisible;
        private string _connectionErrorHelpTopic;
        private bool _calendarListVisible;
        /// <summary>
        /// Filled by LoadCalendarList, and its items' IsChecked flags are read back by SaveTimeline
        /// to build the saved calendar id list.
        /// </summary>
        private Office365CalendarViewModelItem[] _calendarList;
        /// <summary>
        /// Is non-null only while Test is running, from its creation until the finally block clears
        /// it, so OnCancel can act only during a connection test.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        public DelegateCommand TestConnectionCommand
        {
            get => _testConnectionCommand;
            set => _testConnectionCommand = value;
        }

        public string UpdateInterval
        {
            get => _updateInterval;
            set
            {
                if (_updateInterval == value) return;
                _updateInterval = value;
                OnPropertyChanged("UpdateInterval");
            }
        }

        public string Title
        {
            get => _title;
            set
            {
                if (_title == value) return;
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        public bool ConnectionStatusVisible
        {
            get => _connectionStatusVisible;
            set
            {
                if (_connectionStatusVisible == value) return;
                _connectionStatusVisible = value;
                OnPropertyChanged("ConnectionStatusVisible");
            }
        }

        public bool IsAuthSuccess
        {
            get => _isAuthSuccess;
            set
            {
                if (_isAuthSuccess == value) return;
                _isAuthSuccess = value;
                OnPropertyChanged("IsAuthSuccess");
            }
        }

        public Exception Error
        {
            get => _error;
            set
            {
                if (_error == value) return;
                _error = value;
                OnPropertyChanged("Error");
            }
        }

        public bool NoCalendarsSelectedMessageVisible
        {
            get => _noCalendarsSelectedMessageVisible;
            set
            {
                if (_noCalendarsSelectedMessageVisible == value) return;
                _noCalendarsSelectedMessageVisible = value;
                OnPropertyChanged("NoCalendarsSelectedMessageVisible");
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get => _connectionErrorHelpTopic;
            set
            {
                if (_connectionErrorHelpTopic == value) return;
                _connectionErrorHelpTopic = value;
                OnPropertyChanged("ConnectionErrorHelpTopic");
            }
        }

        public bool CalendarListVisible
        {
            get => _calendarListVisible;
            set
            {
                if (_calendarListVisible == value) return;
                _calendarListVisible = value;
                OnPropertyChanged("CalendarListVisible");
            }
        }

        public Office365CalendarViewModelItem[] CalendarList
        {
            get => _calendarList;
            set
            {
                if (_calendarList == value) return;
                _calendarList = value;
                OnPropertyChanged("CalendarList");
            }
        }

        /// <summary>
        /// Sets the defaults for a new timeline: the localized calendar name as title and a
        /// 60-second interval. OnViewLoaded overwrites them when an existing timeline is edited.
        /// </summary>
        public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalenderService)
        {
            _timelineFactory = timelineFactory;
            _credentials = credentials;
            _authentication = authentication;
            _calendarService = office365CalenderService;
            Name = Translation.Current["Microsoft Exchange calendar"];
            Title = Translation.Current["Microsoft Exchange calendar"];
            UpdateInterval = "60";
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = false;
            TestConnectionCommand = new DelegateCommand(Test) { CanExecute = true };
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        /// <summary>
        /// Runs the connection test automatically only when editing, so the saved calendar
        /// selection can be shown and ticked at once. A new timeline waits for
        /// TestConnectionCommand.
        /// </summary>
        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            if (State.EditedTimeline != null)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Microsoft Exchange calendar"] : State.EditedTimeline.DisplayName;
                // TotalSeconds is a double written in invariant culture, so a one-hour interval
                // becomes "3600". Validate later accepts it because it parses as an int.
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);
                ExchangeCalendarTimeline exchangeCalendarTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                if (exchangeCalendarTimeline.AccessToken != null)
                {
                    // Loads the timeline's stored token into the shared credentials before Test
                    // runs, so the refresh and the calendar request use that account.
                    _credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);
                }
                _isEditingTimeline = true;
                // The command is turned off before Test starts, so a failure that re-enables it
                // before Test first yields is not overwritten.
                TestConnectionCommand.CanExecute = false;
                Test();
            }
        }

        /// <summary>
        /// Resets the error and status flags, refreshes the token, then loads the calendars. On
        /// success IsAuthSuccess becomes true and the command's CanExecute is left as it was. On
        /// failure the exception is shown and logged, the calendar list is hidden and the command
        /// is enabled again.
        /// </summary>
        private async void Test()
        {
            Error = null;
            ConnectionStatusVisible = false;
            NoCalendarsSelectedMessageVisible = false;
            try
            {
                IsRefreshing = true;
                ShowCancelButton = true;
                _cancellationTokenSource = new CancellationTokenSource();
                // When editing, the argument is false; when adding, it is true. Editing also turns
                // off TestConnectionCommand just before starting this call, so the saved token is
                // the one that gets refreshed.
                await _authentication.RefreshTokenSilentlyAsync(!_isEditingTimeline, _cancellationTokenSource.Token).ConfigureAwait(continueOnCapturedContext: false);
                await LoadCalendarList().ConfigureAwait(continueOnCapturedContext: false);
                IsAuthSuccess = true;
            }
            catch (Exception ex)
            {
                Error = ex;
                CalendarListVisible = false;
                ApplicationLog.WriteError(ex);
                IsAuthSuccess = false;
                // Because the awaits use ConfigureAwait(false), this catch block may run off the
                // UI thread, so the command state is changed through the dispatcher.
                Application.Current.Dispatcher.Invoke(() => TestConnectionCommand.CanExecute = true);
                ConnectionStatusVisible = true;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Clearing the field after each run makes OnCancel do nothing once no test is in
                // progress.
                _cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Replaces CalendarList with a fresh list from the service. For example, if the saved
        /// SelectedCalendars are "a" and "b" and the service returns "a" and "c", only "a" is
        /// ticked.
        /// </summary>
        private async Task LoadCalendarList()
        {
            ExchangeCalendarTimeline timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
            Office365CalendarViewModelItem[] calendarList = await _calendarService.GetCalendarViewModelItems();
            CalendarList = calendarList;
            // A new timeline has no EditedTimeline, so every calendar starts unticked.
            if (timeline != null && timeline.SelectedCalendars != null)
            {
                CalendarList.Each(d =>
                {
                    if (timeline.SelectedCalendars.Contains(d.Id)) d.IsChecked = true;
                });
            }
            CalendarListVisible = true;
        }

        /// <summary>
        /// An edited timeline keeps its own color; a new one gets the fixed RGB value 149, 189,
        /// 227.
        /// </summary>
        private int GetTimelineColor()
        {
            if (State.EditedTimeline != null)
            {
                return ((ExchangeCalendarTimeline)State.EditedTimeline).Color;
            }
            return ColorHelper.RgbValuesToColor(149, 189, 227);
        }

        /// <summary>
        /// Fills in a new or reused ExchangeCalendarTimeline from the page fields and the shared
        /// credentials, then adds it to State or updates it there. It returns false when no
        /// calendar is ticked or when any step throws; the exception is stored in Error.
        /// </summary>
        private bool SaveTimeline()
        {
            try
            {
                ExchangeCalendarTimeline exchangeCalendarTimeline;
                if (State.EditedTimeline == null)
                {
                    // The new timeline is built from the plug-in's timeline type, and
                    // SourceTypeName is the plug-in's source type.
                    exchangeCalendarTimeline = (ExchangeCalendarTimeline)_timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName);
                    exchangeCalendarTimeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
                }
                else
                {
                    exchangeCalendarTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                }
                exchangeCalendarTimeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["Microsoft Exchange calendar"] : Title;
                // Validate has already checked that UpdateInterval parses as an int, so int.Parse
                // here gets, for example, "90" and yields a 90-second TimeSpan. An empty value
                // falls back to 60 seconds.
                exchangeCalendarTimeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 60 : int.Parse(UpdateInterval));
                exchangeCalendarTimeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;
                exchangeCalendarTimeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_credentials.ValidUntilUtc);
                ((ConcurrentDictionary<string, object>)exchangeCalendarTimeline.Properties).TryRemove("SelectedOffice365CalendarId", out var _);
                exchangeCalendarTimeline.Color = GetTimelineColor();
                exchangeCalendarTimeline.AccessToken = _credentials.AccessToken;
                ((ConcurrentDictionary<string, object>)exchangeCalendarTimeline.Properties).TryRemove("OwnerEmailAddress", out var _);
                if (_credentials.SerializedTokenCache != null)
                {
                    // Each element of the credential token cache is cast to int before it is
                    // stored on the timeline.
                    exchangeCalendarTimeline.SerializedTokenCache = _credentials.SerializedTokenCache.Select(d => (int)d).ToArray();
                }
                exchangeCalendarTimeline.SourceAddress = "";
                // Only calendars with IsChecked set are saved. If none is ticked, a message box
                // appears, the inline message is shown and nothing is added or updated in State.
                Office365CalendarViewModelItem[] selectedCalendars = CalendarList.Where(c => c.IsChecked).ToArray();
                if (!selectedCalendars.Any())
                {
                    ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current["You have not selected any calendars"], Translation.Current["Error"], MessageButtons.Ok);
                    NoCalendarsSelectedMessageVisible = true;
                    return false;
                }
                NoCalendarsSelectedMessageVisible = false;
                exchangeCalendarTimeline.SelectedCalendars = selectedCalendars.Select(c => c.Id).ToArray();
                // The same null check as at the top decides between adding a new timeline and
                // updating the edited one.
                if (State.EditedTimeline == null)
                {
                    State.AddTimeline(exchangeCalendarTimeline);
                }
                else
                {
                    State.UpdateTimeline(exchangeCalendarTimeline);
                }
                return true;
            }
            catch (Exception error)
            {
                IsAuthSuccess = false;
                Error = error;
                return false;
            }
        }

        /// <summary>
        /// Runs validation on a pool thread that waits on the UI dispatcher, so Validate,
        /// SaveTimeline and the message box run on the UI thread while the caller receives a Task.
        /// </summary>
        public override Task<bool> CanMoveToNextPage()
        {
            return Task.Run(ValidateOnDispatcher);
        }

        /// <summary>
        /// Returns null because this is the only page, as IsLastPage also says.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        /// <summary>
        /// Cancels the token passed to the silent refresh and closes the wizard with Cancel, but
        /// only while a test is running. Test's finally block then sets the field to null.
        /// </summary>
        protected override void OnCancel()
        {
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
                base.OnCloseRequested(MessageButtons.Cancel);
            }
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the calling pool thread until Validate returns on the UI thread
        /// and then passes its result back.
        /// </summary>
        private bool ValidateOnDispatcher()
        {
            return Application.Current.Dispatcher.Invoke(Validate);
        }

        /// <summary>
        /// Checks the interval first, so SaveTimeline's int.Parse only ever sees text that parses.
        /// For example, "abc" fails here and nothing is saved.
        /// </summary>
        private bool Validate()
        {
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out var _))
            {
                // The error text is written into the bound UpdateInterval field itself, so the
                // user sees it in the input box.
                UpdateInterval = "Invalid interval. Value must be an integer.";
                return false;
            }
            if (!SaveTimeline())
            {
                // When the save failed because no calendar was ticked, the inline message is
                // already shown and the connection status stays hidden. For any other failure, the
                // status is shown with the Error set by SaveTimeline.
                ConnectionStatusVisible = !NoCalendarsSelectedMessageVisible;
                return false;
            }
            return true;
        }
    }
}
