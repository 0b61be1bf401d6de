/*
 * Connects a Google Calendar account and lets the user choose which calendars a new or edited
 * timeline shows. When adding, the Authorize command gets an OAuth credential for a key made per
 * page and then loads the calendar list. When editing, the list is loaded on view load with the
 * existing timeline's key, and its saved selection is pre-checked. When the wizard asks to move
 * on, TryFinish runs on the UI dispatcher, builds or updates the timeline from the title and
 * checked calendars, and hands it to the wizard state. ConnectionSuccessful is derived from
 * userCredential, State.EditedTimeline and Error.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService googleCalendarService;
        /// <summary>
        /// Made once per page instance. It is used both to request the credential and as the
        /// TimelineKey of a new timeline, so both use the same key.
        /// </summary>
        private readonly string timelineKey = Guid.NewGuid().ToString();
        private DelegateCommand authorizeCommand;
        private string title;
        private bool connectionStatusVisible;
        private Exception error;
        private GoogleCalendarListItem[] calendarList;
        private bool calendarListVisible;
        private string connectionErrorHelpTopic;
        private UserCredential userCredential;
        /// <summary>
        /// Non-null only while Authorize awaits the credential; OnCancel uses it to abort that
        /// wait.
        /// </summary>
        private CancellationTokenSource authorizationRequestCancellationTokenSource;

        public DelegateCommand AuthorizeCommand
        {
            get => authorizeCommand;
            private set => authorizeCommand = value;
        }

        public string Title
        {
            get => title;
            set
            {
                if (title == value)
                    return;
                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value)
                    return;
                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
                // ConnectionSuccessful has no field of its own, so setters that touch its inputs
                // raise its notification.
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }

        public Exception Error
        {
            get => error;
            set
            {
                if (error == value)
                    return;
                error = value;
                // A different exception is shown at once through the window host, before bindings
                // are told that ConnectionSuccessful changed.
                ViewHelper.ShowError(WindowHost, error);
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }
        public GoogleCalendarListItem[] CalendarList
        {
            get => calendarList;
            set
            {
                if (calendarList == value)
                    return;
                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public bool CalendarListVisible
        {
            get => calendarListVisible;
            set
            {
                if (calendarListVisible == value)
                    return;
                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get => connectionErrorHelpTopic;
            set
            {
                if (connectionErrorHelpTopic == value)
                    return;
                connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }
        /// <summary>
        /// True when there is an edited timeline or a credential, and no error. For example, when
        /// adding after authorization succeeds: (true &amp;&amp; false) == false gives true, and
        /// with Error null the result is true.
        /// </summary>
        public bool ConnectionSuccessful => (State.EditedTimeline == null && userCredential == null) == false && Error == null;

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;
            Name = Translation.Current[WizardPage.AddGoogleTimelineWizardPage];
            Title = Translation.Current[WizardPage.AddGoogleTimelineWizardPage];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;
            AuthorizeCommand = new DelegateCommand(Authorize);
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            if (State.EditedTimeline != null)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current[WizardPage.AddGoogleTimelineWizardPage]
                    : State.EditedTimeline.DisplayName;
                // Async void, so a failure to load the list is shown through Error, not thrown.
                try
                {
                    await LoadCalendarList();
                }
                catch (Exception exception)
                {
                    Error = exception;
                }
            }
            // Authorization is offered only when adding; an edited timeline already has its key
            // and calendars.
            AuthorizeCommand.CanExecute = State.EditedTimeline == null;
        }

        /// <summary>
        /// Handles every exception itself because it is async void. A cancelled authorization is
        /// ignored, but the calendar list load below still runs. A failed one clears the
        /// credential, and a later list failure replaces Error.
        /// </summary>
        private async void Authorize()
        {
            try
            {
                IsRefreshing = true;
                ShowCancelButton = true;
                authorizationRequestCancellationTokenSource = new CancellationTokenSource();
                await AuthorizeUser(authorizationRequestCancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                // ignore
            }
            catch (Exception exception)
            {
                userCredential = null;
                Error = exception;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Cleared after every outcome, so OnCancel no longer finds a pending request once
                // authorization has ended.
                authorizationRequestCancellationTokenSource = null;
            }
            try
            {
                await LoadCalendarList();
            }
            catch (Exception exception)
            {
                Error = exception;
            }
            // Raised explicitly because userCredential is a plain field with no notifying setter.
            OnPropertyChanged(nameof(ConnectionSuccessful));
            ConnectionStatusVisible = true;
        }

        private async Task LoadCalendarList()
        {
            // Throws InvalidCastException if the edited timeline is another type; both callers
            // catch that into Error.
            var timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            CalendarList = timeline == null
                ? await googleCalendarService.GetCalendarList(this.timelineKey)
                : await googleCalendarService.GetCalendarList(timeline.TimelineKey);

            // Pre-checks saved calendars by Id. Saved Ids missing from the returned list are not
            // in the new selection when finishing.
            if (timeline != null && timeline.CalendarsToShow != null)
                CalendarList.Each(calendar =>
                {
                    if (timeline.CalendarsToShow.Contains(calendar.Id))
                        calendar.IsChecked = true;
                });
            CalendarListVisible = true;
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // TryFinish sets bound properties and can show errors, so it is marshalled
            // synchronously onto the UI dispatcher from a pool task.
            return await Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(TryFinish));
        }

        private async Task<bool> AuthorizeUser(CancellationToken cancellationToken)
        {
            // The service may return null; ConnectionSuccessful then stays false.
            userCredential = await googleCalendarService.GetCredentialsAsync(timelineKey, cancellationToken);
            return userCredential != null;
        }

        private bool TryFinish()
        {
            // Hidden first so the status shows again only with the selection error below.
            ConnectionStatusVisible = false;
            // Finishing needs either an existing timeline or a fresh credential, and a loaded
            // calendar list.
            if ((State.EditedTimeline != null || userCredential != null) == false || CalendarList == null)
                return false;

            GoogleCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                // The new timeline's key and type are filled in here, so the saved timeline
                // matches the credential that was requested.
                timeline = (GoogleCalendarTimeline)timelineFactory.Create(GoogleCalendarTimeline.SourceTypeName, WizardPage.AddGoogleCalendarAccountWizardPage);
                ((Timeline)timeline).SourceTypeName = GoogleCalendarTimeline.SourceTypeName;
                timeline.TimelineKey = timelineKey;
                timeline.SourceAddress = "";
            }
            else
                timeline = (GoogleCalendarTimeline)State.EditedTimeline;

            timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current[WizardPage.AddGoogleCalendarAccountWizardPage] : Title;
            // The same fixed 5-minute refresh applies to both new and edited timelines.
            timeline.UpdateInterval = TimeSpan.FromMinutes(5);

            var selectedCalendars = CalendarList.Where(x => x.IsChecked).ToArray();
            // A list of, say, three calendars all unchecked leaves selectedCalendars empty, so the
            // page refuses to finish and shows the error.
            if (selectedCalendars.Any() == false)
            {
                Error = new ArgumentException(TranslationKeys.PleaseSelectAtLeastOneCalendar);
                ConnectionStatusVisible = true;
                return false;
            }
            // The checked Ids replace the previous CalendarsToShow entirely rather than being
            // merged with it.
            timeline.CalendarsToShow = selectedCalendars.Select(x => x.Id).ToArray();

            // Add or update is chosen by the same EditedTimeline test used to create the timeline.
            if (State.EditedTimeline == null)
                State.AddTimeline(timeline);
            else
                State.UpdateTimeline(timeline);

            return true;
        }

        /// <summary>
        /// There is no next page, so finishing this page ends the wizard.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState>? GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        protected override void OnCancel()
        {
            // Acts only while a credential request is pending. It signals the token given to
            // GetCredentialsAsync, disposes the source and asks the host to close with Cancel.
            // Authorize's finally then clears the field.
            if (authorizationRequestCancellationTokenSource != null)
            {
                authorizationRequestCancellationTokenSource.Cancel();
                authorizationRequestCancellationTokenSource.Dispose();
                base.OnCloseRequested(MessageButtons.Cancel);
            }
        }
    }
}
