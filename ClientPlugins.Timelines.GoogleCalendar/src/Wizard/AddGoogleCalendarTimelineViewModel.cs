/*
 * Drives the single wizard page that connects a Google Calendar timeline and chooses which of its
 * calendars to show. For a new timeline, the authorize command gets OAuth credentials under a key
 * generated per instance and then loads the calendar list. For an existing timeline, the list is
 * loaded when the view loads, using that timeline's own key, with its saved calendars pre-checked.
 * Moving next applies the choice on the UI dispatcher, either creating and adding the timeline or
 * updating it. Authorize and OnCancel share _cancellationTokenSource, which is non-null only while
 * authorization is running.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel
        : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;

        private readonly GoogleCalendarService _googleCalendarService;

        /// <summary>
        /// Made once per view model. The same key is passed to GetCredentialsAsync and
        /// GetCalendarList and becomes the new timeline's TimelineKey, which ties the credentials
        /// and the created timeline together.
        /// </summary>
        private readonly string _timelineKey = Guid.NewGuid().ToString();

        private DelegateCommand _authorizeCommand;

        private string _title;

        private bool _connectionStatusVisible;

        private Exception _error;

        private GoogleCalendarListItem[] _calendarList;

        private bool _calendarListVisible;

        private string _connectionErrorHelpTopic;

        /// <summary>
        /// Set by AuthorizeAsync. For a new timeline, ConnectionSuccessful, Authorize and
        /// ApplyTimeline all treat a null value here as "not authorized".
        /// </summary>
        private UserCredential _credential;

        /// <summary>
        /// Non-null only between the start of AuthorizeAsync and Authorize's finally block, so
        /// OnCancel does nothing outside that window.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        public DelegateCommand
            AuthorizeCommand
        {
            get
            {
                return _authorizeCommand;
            }
            private set
            {
                _authorizeCommand = value;
            }
        }

        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                if (_title == value) 
                    return;
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        public bool ConnectionStatusVisible
        {
            get
            {
                return _connectionStatusVisible;
            }
            set
            {
                if (_connectionStatusVisible == value) 
                    return;
                _connectionStatusVisible = value;
                // Raises notices for StatusText and StatusIcon rather than for this property, so
                // the bound status text and icon are re-read whenever visibility changes.
                OnPropertyChanged("StatusText");
                OnPropertyChanged("StatusIcon");
            }
        }

        public Exception
            Error
        {
            get
            {
                return _error;
            }
            set
            {
                if (_error == value)
                    return;
                _error = value;
                // Every change passes the new value to ShowError, including a change to null.
                ViewHelper.ShowError(
                    base.WindowHost,
                    _error);
                OnPropertyChanged(
                    "StatusText");
            }
        }

        public GoogleCalendarListItem[]
            CalendarList
        {
            get
            {
                return _calendarList;
            }
            set
            {
                if (_calendarList == value)
                    return;
                _calendarList = value;
                OnPropertyChanged(
                    "CalendarList");
            }
        }

        public bool CalendarListVisible
        {
            get
            {
                return _calendarListVisible;
            }
            set
            {
                if (_calendarListVisible == value)
                    return;
                _calendarListVisible = value;
                OnPropertyChanged(
                    "CalendarListVisible");
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get
            {
                return _connectionErrorHelpTopic;
            }
            set
            {
                if (_connectionErrorHelpTopic == value)
                    return;
                _connectionErrorHelpTopic = value;
                OnPropertyChanged("ConnectionErrorHelpTopic");
            }
        }

        public bool ConnectionSuccessful
        {
            get
            {
                // True when the page has something to work with (an edited timeline or a
                // credential) and no error is set. For example, when editing a timeline whose
                // calendar list failed to load, Error is set, so this is false.
                return base.State.EditedTimeline != null || _credential != null ? Error == null : false;
            }
        }

        public AddGoogleCalendarTimelineViewModel(
          ITimelineFactory timelineFactory,
          GoogleCalendarService googleCalendarService)
        {
            _timelineFactory = timelineFactory;
            _googleCalendarService = googleCalendarService;
            Name = Translation.Current["MTGCalendar"];
            Title = Translation.Current["MTGCalendar"];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;
            AuthorizeCommand = new DelegateCommand(Authorize);
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        /// <summary>
        /// Only existing timelines load their list here. New ones must authorize first, because no
        /// credential exists yet for the fresh key.
        /// </summary>
        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            bool isNewTimeline = base.State.EditedTimeline == null;
            if (!isNewTimeline)
            {
                Title = string.IsNullOrEmpty(
                    base.State.EditedTimeline.DisplayName)
                      ? Translation.Current["MTGCalendar"]
                : base.State.EditedTimeline.DisplayName;
                try
                {
                    await LoadCalendarList();
                }
                catch (Exception ex)
                {
                    Error = ex;
                }
            }

            // Authorization is only offered for new timelines; an edited timeline keeps using its
            // stored key.
            AuthorizeCommand.CanExecute = isNewTimeline;
        }

        private async void Authorize()
        {
            try
            {
                try
                {
                    // Cleared through the field, so the setter's ShowError call and StatusText
                    // notice are skipped for this reset.
                    _error = null;
                    IsRefreshing = true;
                    ShowCancelButton = true;
                    _cancellationTokenSource = new CancellationTokenSource();
                    await AuthorizeAsync(_cancellationTokenSource.Token);
                }
                catch (OperationCanceledException)
                {

                }
                catch (Exception ex)
                {
                    // Drops any previous credential so ConnectionSuccessful and ApplyTimeline
                    // treat the page as unauthorized.
                    _credential = null;
                    Error = ex;
                }
            }
            finally
            {
                // Always runs, so the busy state ends, and the source is nulled so a later
                // OnCancel returns early.
                ShowCancelButton = false;
                IsRefreshing = false;
                _cancellationTokenSource = null;
            }

            // Checks the field rather than AuthorizeAsync's result. After a cancellation, the
            // field keeps whatever value it held before.
            if (_credential != null)
            {
                try
                {
                    await LoadCalendarList();
                }
                catch (Exception ex)
                {
                    Error = ex;
                }
            }

            // ConnectionSuccessful has no setter, so its change must be announced here once the
            // credential and error are settled.
            OnPropertyChanged(
                "ConnectionSuccessful");
            ConnectionStatusVisible = true;
        }

        /// <summary>
        /// Uses _timelineKey for a new timeline and the edited timeline's key otherwise. Exceptions
        /// propagate to the callers, which store them in Error.
        /// </summary>
        private async Task LoadCalendarList()
        {
            GoogleCalendarTimeline editedTimeline = (GoogleCalendarTimeline)base.State.EditedTimeline;
            if (editedTimeline == null)
            {
                CalendarList = await _googleCalendarService.GetCalendarList(
                    _timelineKey);
            }
            else
            {
                CalendarList = await _googleCalendarService.GetCalendarList(
                    editedTimeline.TimelineKey);
                // Pre-checks saved calendars. For example, with CalendarsToShow ["a","c"] and a
                // loaded list a, b, c, items a and c are checked and b is left as loaded.
                if (editedTimeline.CalendarsToShow != null)
                    CalendarList.Each(
                        u =>
                        {
                    if (
                    !
                        editedTimeline.CalendarsToShow.Contains(
                            u.Id))
                                return;
                    u.IsChecked = true;
                        });
            }

            CalendarListVisible = true;
        }

        /// <summary>
        /// Starts a task that in turn runs ApplyTimeline synchronously on the application
        /// dispatcher. The bool result decides whether the wizard may proceed.
        /// </summary>
        public override async Task<bool> CanMoveToNextPage()
        {
            return await Task.Factory.StartNew(
                ApplyTimelineOnDispatcher);
        }

        /// <summary>
        /// Authorize ignores this return value and reads _credential directly.
        /// </summary>
        private async Task<bool> AuthorizeAsync(
          CancellationToken cancellationToken)
        {
            _credential = await _googleCalendarService.GetCredentialsAsync(
                _timelineKey, cancellationToken);
            return _credential != null;
        }

        private bool ApplyTimeline()
        {
            // Hidden first, so the status reappears only when validation below fails.
            ConnectionStatusVisible = false;
            GoogleCalendarTimeline googleCalendarTimeline;
            if (base.State.EditedTimeline == null)
            {
                // A new timeline without credentials is refused silently; no error is set.
                if (_credential == null)
                    return false;
                // The timeline is built before the selection check, so when the check fails it is
                // discarded without being added to the state.
                googleCalendarTimeline = (GoogleCalendarTimeline)_timelineFactory.Create(
                    GoogleCalendarPlugin.TimelineTypeName,
                    "Google");
                googleCalendarTimeline.TimelineKey = _timelineKey;
                googleCalendarTimeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
                googleCalendarTimeline.SourceAddress = "";
            }
            else
            {
                googleCalendarTimeline = (GoogleCalendarTimeline)
                    base.State.EditedTimeline;
            }

            // An empty or null Title falls back to the default translated name.
            googleCalendarTimeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["DefaultTimelineName"];
            googleCalendarTimeline.UpdateInterval = TimeSpan.FromMinutes(
                5.0);
            // A null CalendarList counts as empty, so an unloaded list fails the check below
            // instead of throwing.
            GoogleCalendarListItem[] selectedCalendars =
                (CalendarList ?? []).Where(
                    u => u.IsChecked).ToArray();
            if (!selectedCalendars.Any())
            {
                // Going through the setter shows the error, and ConnectionStatusVisible then
                // refreshes the status display.
                Error = new ArgumentException(
                    "Please select at least one calendar.");
                ConnectionStatusVisible = true;
                return false;
            }

            googleCalendarTimeline.CalendarsToShow = selectedCalendars.Select(
                u => u.Id).ToArray();
            // Whether to add or update depends on whether the page started from an existing
            // timeline.
            if (base.State.EditedTimeline == null)
                base.State.AddTimeline(googleCalendarTimeline);
            else
                base.State.UpdateTimeline(googleCalendarTimeline);
            return true;
        }

        /// <summary>
        /// Returning null here, together with IsLastPage returning true, makes this the wizard's
        /// final page.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState>
            GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage
        {
            get
            {
                return true;
            }
        }

        protected override void OnCancel()
        {
            // Read once into a local, so the null check, Cancel and Dispose all act on the same
            // instance. Outside authorization nothing happens, and no close is requested.
            var cancellationTokenSource = _cancellationTokenSource;
            if (cancellationTokenSource == null)
                return;
            // Signals the token passed to GetCredentialsAsync. The resulting cancellation reaches
            // Authorize's empty OperationCanceledException handler.
            cancellationTokenSource.Cancel();
            cancellationTokenSource.Dispose();
            base.OnCloseRequested(
                MessageButtons.Cancel);
        }

        /// <summary>
        /// Invoke blocks the calling task's thread until ApplyTimelineCore finishes on the
        /// dispatcher thread. This keeps property notifications and ShowError on the UI thread.
        /// </summary>
        private bool ApplyTimelineOnDispatcher()
        {
            return
                Application.Current.Dispatcher.Invoke<bool>(
                    ApplyTimelineCore);
        }

        private bool ApplyTimelineCore()
        {
            return ApplyTimeline();
        }
    }
}
