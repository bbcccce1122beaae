/*
 * Drives a one-page wizard that authorizes Google access and picks calendars for a new or edited
 * Google Calendar timeline. For an edit, OnViewLoaded loads the calendar list straight away using
 * the timeline's saved key. For a new timeline, the Authorize command first fetches credentials
 * under a cancellable token and then loads the list with this page's own key. When the wizard
 * advances, CanMoveToNextPage runs CheckCanMoveToNextPage on the UI dispatcher, which builds or
 * updates the timeline from Title and the ticked calendars. The credentials, the token source and
 * timelineKey are shared between these steps.
 */
namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
	using System;
	using System.ComponentModel;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Windows;
	using ClientPlugins.Timelines.GoogleCalendar;
	using Finkit.ManicTime.Client.Main.Views;
	using Finkit.ManicTime.Client.Views;
	using Finkit.ManicTime.Common;
	using Finkit.ManicTime.Common.Core;
	using Finkit.ManicTime.Common.Localization;
	using Finkit.ManicTime.Shared.Helpers;
	using Google.Apis.Auth.OAuth2;

	public partial class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
	{
		private readonly ITimelineFactory timelineFactory;
		private readonly GoogleCalendarService googleCalendarService;

		private DelegateCommand authorizeCommand;
		/// <summary>
		/// Created once per view model and used both to look up credentials and as the new
		/// timeline's key, so the saved timeline reads with the same credentials.
		/// </summary>
		private readonly string timelineKey = Guid.NewGuid().ToString();

		public DelegateCommand AuthorizeCommand
		{
			get => this.authorizeCommand;
			private set => this.authorizeCommand = value;
		}

		private string title;

		public string Title
		{
			get => this.title;
			set
			{
				if (this.title == value) return;
				this.title = value;
				this.OnPropertyChanged("Title");
			}
		}

		private bool connectionStatusVisible;

		public bool ConnectionStatusVisible
		{
			get => this.connectionStatusVisible;
			set
			{
				if (this.connectionStatusVisible == value) return;
				this.connectionStatusVisible = value;
				this.OnPropertyChanged("ConnectionStatusVisible");
				// ConnectionSuccessful is computed rather than stored, so it is raised here to
				// keep bindings current.
				this.OnPropertyChanged("ConnectionSuccessful");
			}
		}

		private Exception error;

		public Exception Error
		{
			get => this.error;
			set
			{
				if (this.error == value) return;
				this.error = value;
				this.OnPropertyChanged("Error");
				// Every change to a different value, including validation errors set in
				// CheckCanMoveToNextPage, is passed on to ViewHelper.ShowError.
				ViewHelper.ShowError(this.WindowHost, this.error);
			}
		}

		private GoogleCalendarListItem[] calendarList;

		public GoogleCalendarListItem[] CalendarList
		{
			get => this.calendarList;
			set
			{
				if (this.calendarList == value) return;
				this.calendarList = value;
				this.OnPropertyChanged("CalendarList");
			}
		}

		private bool calendarListVisible;

		public bool CalendarListVisible
		{
			get => this.calendarListVisible;
			set
			{
				if (this.calendarListVisible == value) return;
				this.calendarListVisible = value;
				this.OnPropertyChanged("CalendarListVisible");
			}
		}

		private string connectionErrorHelpTopic;

		public string ConnectionErrorHelpTopic
		{
			get => this.connectionErrorHelpTopic;
			set
			{
				if (this.connectionErrorHelpTopic == value) return;
				this.connectionErrorHelpTopic = value;
				this.OnPropertyChanged("ConnectionErrorHelpTopic");
			}
		}

		/// <summary>
		/// Edits need no fresh credentials. For example, a new timeline with null credentials gives
		/// false, and so does any state with a non-null Error.
		/// </summary>
		public bool ConnectionSuccessful => !(this.State.EditedTimeline == null && this.credentials == null) && this.Error == null;

		private UserCredential credentials;
		private CancellationTokenSource cancellationTokenSource;

		public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
		{
			this.timelineFactory = timelineFactory;
			this.googleCalendarService = googleCalendarService;
			this.Name = Translation.Current["Google_Title"];
			this.Title = Translation.Current["Google_Title"];
			this.HelpTopic = WebTopics.HelpAddGoogleTimeline;
			this.AuthorizeCommand = new DelegateCommand(this.Authorize);
			this.ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
		}

		public override async void OnViewLoaded(bool isReloaded)
		{
			base.OnViewLoaded(isReloaded);

			var isEditAction = this.State.EditedTimeline != null;

			if (isEditAction)
			{
				this.Title = string.IsNullOrEmpty(this.State.EditedTimeline.DisplayName) ? Translation.Current["Google_Title"] : this.State.EditedTimeline.DisplayName;
				try
				{
					await this.LoadCalendarList();
				}
				catch (Exception exception)
				{
					this.Error = exception;
					this.ConnectionStatusVisible = true;
				}
			}

			// Edited timelines keep their saved key, so authorization is only offered when
			// creating a timeline.
			this.AuthorizeCommand.CanExecute = !isEditAction;
		}

		/// <summary>
		/// Authorizes the google-user.
		/// </summary>
		private async void Authorize()
		{
			try { 
				this.IsRefreshing = true;
				this.ShowCancelButton = true;
				// Stored in a field so OnCancel can cancel the running authorization.
				this.cancellationTokenSource = new CancellationTokenSource();
				await this.AuthorizeAsync(this.cancellationTokenSource.Token);
			}
			catch (OperationCanceledException) { }
			catch (Exception exception)
			{
				this.credentials = null;
				this.Error = exception;
			}
			finally
			{
				this.ShowCancelButton = false;
				this.IsRefreshing = false;
				// Cleared so that OnCancel does not act on a finished authorization.
				this.cancellationTokenSource = null;
			}

			try
			{
				// Runs after success, cancellation or failure alike; a failure here also ends up
				// in Error.
				await this.LoadCalendarList();
			}
			catch (Exception exception)
			{
				this.Error = exception;
			}

			// Raised explicitly because the credentials field raises no change, and
			// ConnectionStatusVisible may already be true, in which case its setter returns early.
			this.OnPropertyChanged("ConnectionSuccessful");
			this.ConnectionStatusVisible = true;
		}

		/// <summary>
		/// Authorizes the user using the provided cancellation token.
		/// 
		/// </summary>
		/// <param name="ct">
		/// The cancellation token to request cancellation of the operation.
		/// </param>
		private async Task<bool> AuthorizeAsync(CancellationToken ct)
		{
			this.credentials = await this.googleCalendarService.GetCredentialsAsync(this.timelineKey, ct);
			// Authorize awaits this but does not use the result.
			return this.credentials != null;
		}

		public override async Task<bool> CanMoveToNextPage()
		{
			// A pool thread blocks on Dispatcher.Invoke so that the check, which sets bound
			// properties and may show an error dialog, runs on the UI thread.
			return await Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke<bool>(this.CheckCanMoveToNextPage));
		}

		private bool CheckCanMoveToNextPage()
		{
			// Hidden first, and shown again only when calendar validation fails.
			this.ConnectionStatusVisible = false;

			GoogleCalendarTimeline timeline;
			if (this.State.EditedTimeline == null)
			{
				// Without credentials a new timeline cannot advance, and no error is shown.
				if (this.credentials == null) return false;

				timeline = (GoogleCalendarTimeline)this.timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, string.Empty);
				timeline.SourceAddress = "";
				timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
				// Ties the timeline to the key the credentials were requested with.
				timeline.TimelineKey = this.timelineKey;
			}
			else
			{
				timeline = (GoogleCalendarTimeline)this.State.EditedTimeline;
			}

			timeline.DisplayName = !string.IsNullOrEmpty(this.Title) ? this.Title : Translation.Current["Google_TimelineDefaultName"];
			timeline.UpdateInterval = TimeSpan.FromMinutes(5);

			// A calendar list that never loaded counts as none ticked.
			var calendarsToShow = (this.CalendarList ?? new GoogleCalendarListItem[0]).Where(x => x.IsChecked).ToArray();
			// For example, three listed calendars with none ticked give an ArgumentException and
			// false, and the wizard state is left untouched.
			if (!calendarsToShow.Any())
			{
				this.Error = new ArgumentException("Select calendars to show.");
				this.ConnectionStatusVisible = true;
				return false;
			}

			// LoadCalendarList matches these ids to tick calendars again when the timeline is
			// edited.
			timeline.CalendarsToShow = calendarsToShow.Select(x => x.Id).ToArray();

			if (this.State.EditedTimeline == null)
			{
				this.State.AddTimeline(timeline);
			}
			else
			{
				this.State.UpdateTimeline(timeline);
			}
			return true;
		}

		public override WizardModel<TimelineEditorWizardState> GetNextPage()
		{
			// There is no following page; IsLastPage below makes this the final step.
			return null;
		}

		public override bool IsLastPage => true;

		protected override void OnCancel()
		{
			// The source is non-null only while Authorize is running, so cancelling at any other
			// time requests no close here.
			if (this.cancellationTokenSource != null)
			{
				this.cancellationTokenSource.Cancel();
				this.cancellationTokenSource.Dispose();

				this.OnCloseRequested(MessageButtons.Cancel);
			}
		}
	}
}
