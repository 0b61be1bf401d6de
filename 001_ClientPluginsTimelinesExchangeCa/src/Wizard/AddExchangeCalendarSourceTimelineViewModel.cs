/*
 * Drives the only and final wizard page for adding or editing an Exchange calendar timeline. It
 * signs in through Office365Authentication, loads calendars from Office365CalendarService, and
 * ticks those the edited timeline already has selected. On finishing, it writes the title,
 * interval, color, credentials and chosen calendar ids into a new or existing timeline in the
 * wizard state. TestConnection runs asynchronously and shares the cts field with OnCancel, so
 * cancel only acts while a test is in progress.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        /// <summary>
        /// Default update interval in seconds: 30 * 60 = 1800, or thirty minutes. It is used for a
        /// new timeline and whenever the entered interval is empty or isn't an integer.
        /// </summary>
        private const int UpdatedIntervalDefaultValue = 30 * 60;
        private readonly ITimelineFactory timelineFactory;
        private readonly Office365Authentication authentication;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalenderService;

        /// <summary>
        /// Set only in OnViewLoaded when an existing timeline is edited. TestConnection passes its
        /// negation to RefreshTokenSilentlyAsync, so a new timeline passes true and an edited one
        /// passes false.
        /// </summary>
        private bool isInitialized;
        private DelegateCommand testConnectionCommand;
        private string updateInterval;
        private string title;
        private bool connectionStatusVisible;
        private bool isAuthSuccess;
        private Exception error;
        private bool noCalendarsSelectedMessageVisible;
        private string connectionErrorHelpTopic;
        private bool calendarListVisible;
        private Office365CalendarViewModelItem[] calendarList;
        /// <summary>
        /// Created at the start of each test and set back to null in its finally block. OnCancel
        /// treats null as meaning no test is running.
        /// </summary>
        private CancellationTokenSource cts;

        public DelegateCommand TestConnectionCommand
        {
            get => testConnectionCommand;
            set => testConnectionCommand = value;
        }

        /// <summary>
        /// Kept as text for binding, and checked only when the page is finished. Like every
        /// property below, its setter raises a change notification only when the value differs.
        /// </summary>
        public string UpdateInterval
        {
            get => updateInterval;
            set
            {
                if (updateInterval == value)
                {
                    return;
                }

                updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get => title;
            set
            {
                if (title == value)
                {
                    return;
                }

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
                {
                    return;
                }

                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public bool IsAuthSuccess
        {
            get => isAuthSuccess;
            set
            {
                if (isAuthSuccess == value)
                {
                    return;
                }

                isAuthSuccess = value;
                OnPropertyChanged(nameof(IsAuthSuccess));
            }
        }

        public Exception Error
        {
            get => error;
            set
            {
                if (error == value)
                {
                    return;
                }

                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        public bool NoCalendarsSelectedMessageVisible
        {
            get => noCalendarsSelectedMessageVisible;
            set
            {
                if (noCalendarsSelectedMessageVisible == value)
                {
                    return;
                }

                noCalendarsSelectedMessageVisible = value;
                OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get => connectionErrorHelpTopic;
            set
            {
                if (connectionErrorHelpTopic == value)
                {
                    return;
                }

                connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        public bool CalendarListVisible
        {
            get => calendarListVisible;
            set
            {
                if (calendarListVisible == value)
                {
                    return;
                }

                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        /// <summary>
        /// Equality here compares array references, so ticking items through IsChecked raises no
        /// notification for this property.
        /// </summary>
        public Office365CalendarViewModelItem[] CalendarList
        {
            get => calendarList;
            set
            {
                if (calendarList == value)
                {
                    return;
                }

                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        /// <summary>
        /// A new timeline starts with the translated type name as title, "1800" as interval and the
        /// test button enabled; nothing connects until the user presses it.
        /// </summary>
        public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory,
            Office365Credentials credentials,
            Office365Authentication authentication,
            Office365CalendarService office365CalenderService)
        {
            this.timelineFactory = timelineFactory;
            this.credentials = credentials;
            this.authentication = authentication;
            this.office365CalenderService = office365CalenderService;
            Name = Translation.Current[Labels.TimelineType_ExchangeCalendar];
            Title = Translation.Current[Labels.TimelineType_ExchangeCalendar];
            UpdateInterval = UpdatedIntervalDefaultValue.ToString();
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = false;
            TestConnectionCommand = new DelegateCommand(TestConnection)
            {
                CanExecute = true
            };
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        /// <summary>
        /// Only when editing does loading prefill the fields and start a test. For a new timeline
        /// the user must start it.
        /// </summary>
        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            if (State.EditedTimeline != null)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current[Labels.AddExchangeCalendarTimelineTypeName] : State.EditedTimeline.DisplayName;
                // TotalSeconds is a double formatted invariantly, so 30 minutes becomes "1800". A
                // fractional value such as "1800.5" would later fail int.TryParse and be reset to
                // "1800".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);
                // The cast throws InvalidCastException if the edited timeline isn't an
                // ExchangeCalendarTimeline.
                var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                if (timeline.AccessToken != null)
                {
                    // The stored token is copied into the shared credentials only when the
                    // timeline has one, so an edit without a token keeps whatever credentials are
                    // already set.
                    credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
                }
                isInitialized = true;
                // Editing starts a test straight away, so the button is turned off first and stays
                // off unless that test fails, even at once.
                TestConnectionCommand.CanExecute = false;
                TestConnection();
            }
        }

        /// <summary>
        /// async void, so every exception must be caught here. Success leaves the test button
        /// disabled when it was disabled beforehand; only the catch enables it again.
        /// </summary>
        private async void TestConnection()
        {
            Error = null;
            ConnectionStatusVisible = NoCalendarsSelectedMessageVisible = false;
            try
            {
                cts = new CancellationTokenSource();
                IsRefreshing = true;
                ShowCancelButton = true;
                // Any exception from the refresh, including one raised by a cancelled token, skips
                // loading the calendars and goes to the catch.
                await authentication.RefreshTokenSilentlyAsync(!isInitialized, cts.Token).ConfigureAwait(false);

                await GetCalendarList().ConfigureAwait(false);
                IsAuthSuccess = true;
            }
            catch (Exception e)
            {
                Error = e;
                IsAuthSuccess = false;
                // After ConfigureAwait(false) this catch may run on a pool thread, so the command
                // state is changed through the UI dispatcher.
                Application.Current.Dispatcher.Invoke(() => TestConnectionCommand.CanExecute = true);
                ApplicationLog.WriteError(e);
                // Hiding the list and showing the status panel makes the error view replace the
                // calendars.
                CalendarListVisible = false;
                ConnectionStatusVisible = true;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Clearing the field tells OnCancel that no test is running any more.
                cts = null;
            }
        }

        /// <summary>
        /// Replaces the whole list, then ticks each item whose Id appears in the edited timeline's
        /// SelectedCalendars. For example, saved ids {a, c} against a list a, b, c tick a and c.
        /// For a new timeline the cast of null gives null, and nothing is ticked.
        /// </summary>
        private async Task GetCalendarList()
        {
            var currentTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;
            CalendarList = await office365CalenderService.GetCalendarViewModelItems();
            if (currentTimeline != null && currentTimeline.SelectedCalendars != null)
            {
                CalendarList.Each(d =>
                {
                    if (currentTimeline.SelectedCalendars.Contains(d.Id))
                    {
                        d.IsChecked = true;
                    }
                });
            }
            CalendarListVisible = true;
        }

        /// <summary>
        /// Validation touches bound properties and shows a message box, so it runs on the UI
        /// thread. Task.Run gives the caller a task while a pool thread waits on Dispatcher.Invoke.
        /// </summary>
        public override Task<bool> CanMoveToNextPage()
        {
            return Task.Run(() => Application.Current.Dispatcher.Invoke(ValidateAndCheckIfCanMoveToNextPage));
        }

        private bool ValidateAndCheckIfCanMoveToNextPage()
        {
            // An empty or non-integer interval, such as "abc", is replaced with "1800" before
            // anything is saved.
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
            {
                UpdateInterval = UpdatedIntervalDefaultValue.ToString();
            }

            if (CheckIfCanMoveToNextPage())
            {
                return true;
            }

            // On failure the connection status panel is shown only when the no-calendars message
            // isn't, so the two never appear together from this path.
            ConnectionStatusVisible = !NoCalendarsSelectedMessageVisible;
            return false;
        }

        private int GetEditedTimelineColor()
        {
            // A new timeline gets blue, RGB (0, 0, 255); an edited one keeps its own color.
            return State.EditedTimeline == null ? ColorHelper.RgbValuesToColor(0, 0, 255) : ((ExchangeCalendarTimeline)State.EditedTimeline).Color;
        }

        private bool CheckIfCanMoveToNextPage()
        {
            try
            {
                // When editing, the existing timeline object is changed in place. Otherwise a
                // fresh one comes from the factory.
                var timeline =
                    State.EditedTimeline == null
                        ? (ExchangeCalendarTimeline)timelineFactory.Create(Constants.SourceTypeName,
                            Constants.SourceTypeName)
                        : (ExchangeCalendarTimeline)State.EditedTimeline;

                timeline.SourceTypeName = Constants.SourceTypeName;
                timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current[Labels.ExchangeCalendarTimeLineShortTitle];
                // The value was already checked by int.TryParse in
                // ValidateAndCheckIfCanMoveToNextPage, so "900" here becomes 900 seconds, fifteen
                // minutes.
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? UpdatedIntervalDefaultValue : int.Parse(UpdateInterval));
                timeline.Color = GetEditedTimelineColor();
                // The old entry is removed first, then the new token is stored under the same key,
                // so the saved timeline keeps it.
                timeline.Properties.TryRemove("access_token", out _);
                timeline.AccessToken = credentials.AccessToken;
                timeline.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;
                // The expiry is stored as an ISO 8601 string.
                timeline.ValidUntilUtc = credentials.ValidUntilUtc.FormatIso8601();
                timeline.Properties.TryRemove("valid_until", out _);
                // When the credentials have no token cache, the timeline's previous cache value is
                // left as it was.
                if (credentials.SerializedTokenCache != null)
                {
                    // Each element of the cache is cast to int and stored as an int array.
                    timeline.SerializedTokenCache = credentials.SerializedTokenCache.Select(d => (int)d).ToArray();
                }
                timeline.SourceAddress = "";
                // If no test has loaded calendars, CalendarList is still null. Where then throws,
                // and the catch below reports the error through Error.
                var selectedCalendars = CalendarList.Where(x => x.IsChecked).ToArray();
                // With nothing ticked, the user is told and the page stays open. Neither
                // AddTimeline nor UpdateTimeline is called.
                if (!selectedCalendars.Any())
                {
                    Application.Current.MainWindow.ShowMessage(Translation.Current[Labels.ExchangeCalendarNoCalendarSelectedWarning], Translation.Current[Labels.InformationTitle], MessageButtons.Ok);
                    NoCalendarsSelectedMessageVisible = true;
                    return false;
                }
                NoCalendarsSelectedMessageVisible = false;
                // Only the ids of ticked calendars are saved; GetCalendarList uses these later to
                // tick them again.
                timeline.SelectedCalendars = selectedCalendars.Select(d => d.Id).ToArray();

                // The same object goes to AddTimeline for a new timeline or to UpdateTimeline for
                // an edited one.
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
            catch (Exception e)
            {
                // Any failure while building the timeline marks authentication as failed and shows
                // the exception. The caller then reveals the status panel.
                IsAuthSuccess = false;
                Error = e;
                return false;
            }
        }

        /// <summary>
        /// There is no following page; together with IsLastPage, finishing happens on this page.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage { get { return true; } }

        /// <summary>
        /// With no test running, cts is null and nothing happens here. During a test, this cancels
        /// it, disposes the source and closes the wizard with Cancel.
        /// </summary>
        protected override void OnCancel()
        {
            // Read once, since a finishing attempt clears the field on another thread.
            var source = cts;
            if (source != null)
            {
                source.Cancel();
                source.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }
    }
}
