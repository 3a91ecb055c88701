/*
 * Wizard page that signs in to Office 365, loads the user's calendars and saves the chosen ones,
 * along with a title, an update interval and the current credential data, into a new or existing
 * calendar timeline in the wizard state. The constructor sets defaults and wires the
 * test-connection command to TryInitializeAuthenticationAsync. When an existing timeline is being
 * edited, OnViewLoaded copies its values into the bound properties and starts authentication on
 * its own. On success, LoadCalendarList fills CalendarList. CanMoveToNextPage then runs
 * SetEditedTimeline on the UI dispatcher, which reads the checked items and adds or updates the
 * timeline. The cancellation token source is shared between the running sign-in attempt and
 * OnCancel.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory timelineFactory;

    private readonly Office365Authentication office365Authentication;
    
    private readonly Office365Credentials credentials;

    private readonly Office365CalendarService office365CalendarService;
    
    /// <summary>
    /// Set only by OnViewLoaded for an existing timeline. Its negation is passed to
    /// RefreshTokenSilentlyAsync, so a new timeline passes true and an edited one passes false.
    /// </summary>
    private bool isEditSourceMode;

    private DelegateCommand testConnectionCommand;
    public DelegateCommand TestConnectionCommand
    {
        get { return this.testConnectionCommand; }
        set { this.testConnectionCommand = value; }
    }

    /// <summary>
    /// Holds the interval in whole seconds as text for binding, defaulting to "30".
    /// CanMoveToNextPage resets it to "30" when it is not an integer.
    /// </summary>
    private string updateInterval;
    public string UpdateInterval
    {
        get { return this.updateInterval; }
        set
        {
            if (this.updateInterval == value)
            {
                return;
            }

            this.updateInterval = value;
            this.OnPropertyChanged(nameof(this.UpdateInterval));
        }
    }

    private string title;
    public string Title
    {
        get { return this.title; }
        set
        {
            if (this.title == value)
            {
                return;
            }

            this.title = value;
            this.OnPropertyChanged(nameof(this.Title));
        }
    }

    private bool connectionStatusVisible;
    public bool ConnectionStatusVisible
    {
        get { return this.connectionStatusVisible; }
        set
        {
            if (this.connectionStatusVisible == value)
            {
                return;
            }

            this.connectionStatusVisible = value;
            this.OnPropertyChanged(nameof(this.ConnectionStatusVisible));
        }
    }

    private bool isAuthSuccess;
    public bool IsAuthSuccess
    {
        get { return this.isAuthSuccess; }
        set
        {
            if (this.isAuthSuccess == value)
            {
                return;
            }

            this.isAuthSuccess = value;
            this.OnPropertyChanged(nameof(this.IsAuthSuccess));
        }
    }

    private Exception error;
    public Exception Error
    {
        get { return this.error; }
        set
        {
            if (this.error == value)
            {
                return;
            }

            this.error = value;
            this.OnPropertyChanged(nameof(this.Error));
        }
    }

    /// <summary>
    /// Set when a save is attempted with no calendar checked. CanMoveToNextPage uses it to keep the
    /// connection status hidden in that case.
    /// </summary>
    private bool noCalendarsSelectedMessageVisible;
    public bool NoCalendarsSelectedMessageVisible
    {
        get { return this.noCalendarsSelectedMessageVisible; }
        set
        {
            if (this.noCalendarsSelectedMessageVisible == value)
            {
                return;
            }

            this.noCalendarsSelectedMessageVisible = value;
            this.OnPropertyChanged(nameof(this.NoCalendarsSelectedMessageVisible));
        }
    }

    private string connectionErrorHelpTopic;
    public string ConnectionErrorHelpTopic
    {
        get { return this.connectionErrorHelpTopic; }
        set
        {
            if (this.connectionErrorHelpTopic == value)
            {
                return;
            }

            this.connectionErrorHelpTopic = value;
            this.OnPropertyChanged(nameof(this.ConnectionErrorHelpTopic));
        }
    }

    private bool calendarListVisible;
    public bool CalendarListVisible
    {
        get { return this.calendarListVisible; }
        set
        {
            if (this.calendarListVisible == value)
            {
                return;
            }

            this.calendarListVisible = value;
            this.OnPropertyChanged(nameof(this.CalendarListVisible));
        }
    }

    /// <summary>
    /// Replaced as a whole by LoadCalendarList and read by SetEditedTimeline. If it was never
    /// loaded, the Where call throws inside SetEditedTimeline's try block, so the exception becomes
    /// Error and the save returns false.
    /// </summary>
    private Office365CalendarViewModelItem[] calendarList;
    public Office365CalendarViewModelItem[] CalendarList
    {
        get { return this.calendarList; }
        set
        {
            if (this.calendarList == value)
            {
                return;
            }

            this.calendarList = value;
            this.OnPropertyChanged(nameof(this.CalendarList));
        }
    }

    public AddExchangeCalendarSourceTimelineViewModel(
        ITimelineFactory timelineFactory,
        Office365Credentials credentials,
        Office365Authentication authentication,
        Office365CalendarService office365CalenderService)
    {
        this.timelineFactory = timelineFactory;
        this.credentials = credentials;
        this.office365Authentication = authentication;
        this.office365CalendarService = office365CalenderService;

        Name = Translation.Current["LID_EXCHANGECALENDAR_PLUGIN"];
        Title = Translation.Current["LID_EXCHANGECALENDAR_PLUGIN"];
        UpdateInterval = "30";

        HelpTopic = WebTopics.HelpAddExchangeTimeline;

        IsAuthSuccess = false;
        // The command starts enabled. OnViewLoaded disables it when editing, and the failure path
        // of TryInitializeAuthenticationAsync enables it again so the user can retry.
        TestConnectionCommand = new DelegateCommand(this.TryInitializeAuthenticationAsync)
        {
            CanExecute = true
        };

        ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
    }

    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);

        // A null EditedTimeline means a new timeline is being created, and the defaults set in the
        // constructor stay.
        if (this.State.EditedTimeline != null)
        {
            var timeline = this.State.EditedTimeline as ExchangeCalendarTimeline;
        
            Title = String.IsNullOrEmpty(this.State.EditedTimeline.DisplayName) 
                ? Translation.Current["LID_EXCHANGECALENDAR_PLUGIN"] : this.State.EditedTimeline.DisplayName;

            // The stored TimeSpan becomes whole-second text in the invariant culture, for example
            // 5 minutes gives "300".
            UpdateInterval = this.State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);

            // Stored credentials are pushed into the shared credentials object only when the
            // timeline holds a token, so the sign-in that follows can reuse them.
            if (timeline.AccessToken != null)
            {
                this.credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
            }

            this.isEditSourceMode = true;

            // Authentication starts without being awaited, because the method is async void.
            this.TryInitializeAuthenticationAsync();

            this.TestConnectionCommand.CanExecute = false; 
        }
    }

    /// <summary>
    /// The check runs through the dispatcher because it touches bound properties and may show a
    /// message box. Task.Run lets the caller await it without blocking. For example, "" or "abc"
    /// becomes "30", while "-5" parses and is kept.
    /// </summary>
    public override Task<bool> CanMoveToNextPage()
    {
        return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
        {
            if (String.IsNullOrEmpty(this.UpdateInterval) || !int.TryParse(this.UpdateInterval, out _))
            {
                this.UpdateInterval = "30";
            }

            if (this.SetEditedTimeline())
            {
                return true;
            }

            // An exception in SetEditedTimeline shows the connection status with the Error. An
            // empty calendar selection keeps it hidden, since its own message is already visible.
            this.ConnectionStatusVisible = !this.NoCalendarsSelectedMessageVisible;
            return false;
        }));
    }

    /// <summary>
    /// An edited timeline keeps its stored color, and a new one gets RGB(66, 133, 244).
    /// </summary>
    private int GetTimelineColor()
    {
        if (this.State.EditedTimeline != null)
        {
            var timeline = this.State.EditedTimeline as ExchangeCalendarTimeline;

            return timeline.Color;
        }

        return ColorHelper.RgbValuesToColor(66, 133, 244);
    }

    /// <summary>
    /// Any exception while building the timeline is caught: Error is set, IsAuthSuccess is cleared
    /// and false is returned, so the wizard stays on this page.
    /// </summary>
    private bool SetEditedTimeline()
    {
        try
        {
            ExchangeCalendarTimeline timeline;
            if (this.State.EditedTimeline == null)
            {
                // The factory receives the same type name as both arguments, and that name is also
                // stored as the source type.
                timeline = (ExchangeCalendarTimeline)this.timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName);
                timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;
            }
            else
            {
                timeline = (ExchangeCalendarTimeline)this.State.EditedTimeline;
            }

            timeline.DisplayName = String.IsNullOrEmpty(this.Title) ? Translation.Current["LID_EXCHANGECALENDAR_PLUGIN"] : this.Title;
            // CanMoveToNextPage has already replaced non-numeric text, so the parse normally
            // succeeds. A failure would end in the catch below.
            timeline.UpdateInterval = TimeSpan.FromSeconds(String.IsNullOrEmpty(this.UpdateInterval) ? 30 : int.Parse(this.UpdateInterval));

            // The credential state comes from the shared credentials object that the sign-in
            // refreshed. Its expiry is written as an ISO 8601 string.
            timeline.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(credentials.ValidUntilUtc);
            timeline.Color = GetTimelineColor();
            timeline.AccessToken = credentials.AccessToken;

#pragma warning disable 618
            ((ConcurrentDictionary<string, object>)timeline.Properties).TryRemove("UserToken", out _);
            ((ConcurrentDictionary<string, object>)timeline.Properties).TryRemove("CardAccessToken", out _);
#pragma warning restore 618

            // When no token cache is present, the timeline keeps its previous cache value.
            // Otherwise each element is cast to int and stored in a new array.
            if (credentials.SerializedTokenCache != null)
            {
                timeline.SerializedTokenCache = credentials.SerializedTokenCache.Select(d => (int)d).ToArray();
            }

            timeline.SourceAddress = "";

            var selectedCalendarList = this.CalendarList.Where(d => d.IsChecked).ToArray();
            
            // For an edited timeline, the fields above are already written to the same object even
            // when this branch returns false.
            if (!selectedCalendarList.Any())
            {
                ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current["LID_EXCHANGECALENDAR_PLUGIN"], 
                    Translation.Current["LID_EXCHANGECALENDAR_SELECT_CALENDARS"], MessageButtons.Ok);
                this.NoCalendarsSelectedMessageVisible = true;
                return false;
            }
            else
            {
                this.NoCalendarsSelectedMessageVisible = false;
                
                // Only the calendar Ids are stored. LoadCalendarList later matches them to
                // re-check items.
                timeline.SelectedCalendars = selectedCalendarList.Select(d => d.Id).ToArray();
            
                // A new timeline is added to the wizard state, and an edited one is updated in
                // place.
                if (this.State.EditedTimeline == null)
                {
                    this.State.AddTimeline(timeline);
                }
                else
                {
                    this.State.UpdateTimeline(timeline);
                }
            }
        }
        catch (Exception e)
        {
            IsAuthSuccess = false;
            Error = e;
            return false;
        }

        return true;
    }

    public override WizardModel<TimelineEditorWizardState> GetNextPage()
    {
        return null;
    }

    public override bool IsLastPage
    {
        get { return true; }
    }

    /// <summary>
    /// This acts only while a sign-in attempt is running, which is when the token source is
    /// non-null. It then cancels and disposes that source and closes the wizard with Cancel. At
    /// other times the override does nothing.
    /// </summary>
    protected override void OnCancel()
    {
        var cancellationTokenSource = this.cancellationTokenSource;
        if (cancellationTokenSource != null)
        {
            cancellationTokenSource.Cancel();
            cancellationTokenSource.Dispose();

            OnCloseRequested(MessageButtons.Cancel);
        }
    }

    /// <summary>
    /// The fetched list replaces CalendarList, and then ids saved on an edited timeline are checked
    /// again. For example, saved {"a","c"} with fetched a, b, c checks a and c and leaves b
    /// unchecked. The list is shown only after this step.
    /// </summary>
    private async Task LoadCalendarList()
    {
        var timeline = (ExchangeCalendarTimeline)this.State.EditedTimeline;

        this.CalendarList = await this.office365CalendarService.GetCalendarViewModelItems();
        
        if (timeline != null && timeline.SelectedCalendars != null)
        {
            this.CalendarList.Each(d =>
            {
                if (timeline.SelectedCalendars.Contains(d.Id))
                {
                    d.IsChecked = true;
                }
            });
        }

        this.CalendarListVisible = true;
    }

    /// <summary>
    /// A new source is created for each sign-in attempt and set back to null in its finally block.
    /// OnCancel reads it to know whether an attempt is running.
    /// </summary>
    private CancellationTokenSource cancellationTokenSource;

    /// <summary>
    /// Previous status flags are reset first. Then the token is refreshed and calendars are loaded,
    /// in that order, because the calendar service uses the refreshed credentials. After
    /// ConfigureAwait(false) the rest can run off the UI thread, which is why the command's
    /// CanExecute is set through the dispatcher.
    /// </summary>
    private async void TryInitializeAuthenticationAsync()
    {
        this.Error = null;
        this.ConnectionStatusVisible = false;
        this.NoCalendarsSelectedMessageVisible = false;

        try
        {
            this.IsRefreshing = true;
            this.cancellationTokenSource = new CancellationTokenSource();
            this.ShowCancelButton = true;

            await this.office365Authentication.RefreshTokenSilentlyAsync(!this.isEditSourceMode, this.cancellationTokenSource.Token).ConfigureAwait(false);
            await this.LoadCalendarList().ConfigureAwait(false);

            this.IsAuthSuccess = true;
        }
        catch (Exception e)
        {
            // A failure is recorded and logged, the test command is enabled again for a retry, the
            // calendar list is hidden and the connection status is shown.
            this.Error = e;
            ApplicationLog.WriteError(e);
            Application.Current.Dispatcher.Invoke(() => this.TestConnectionCommand.CanExecute = true);
            this.IsAuthSuccess = false;
            this.CalendarListVisible = false;
            this.ConnectionStatusVisible = true;
        }
        finally
        {
            this.ShowCancelButton = false;
            this.IsRefreshing = false;
            // Clearing the source here means a later OnCancel no longer cancels a finished
            // attempt. Only OnCancel disposes it.
            this.cancellationTokenSource = null;
        }
    }
}
