using System.Globalization;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;

namespace ManicTime.GoogleCalendar;

/// <summary>
/// The Google Calendar calls of the timelines, each with the Google sign-in stored for its timeline key in a
/// <see cref="FileDataStore"/> in the plug-in's content folder. The address of the Calendar API comes from the
/// environment variable GOOGLE_CALENDAR_URL, by default Google's.
/// </summary>
public class GoogleCalendarService
{
    public const string CalendarUrlVariable = "GOOGLE_CALENDAR_URL";

    // The application's OAuth client (placeholders: the registered client is not part of this repository).
    private static readonly ClientSecrets Secrets = new() { ClientId = "00000000000-placeholder.apps.googleusercontent.com", ClientSecret = "placeholder" };

    private static readonly string[] Scopes = [CalendarService.Scope.CalendarReadonly];

    private readonly FileDataStore _dataStore;

    public GoogleCalendarService(string contentDir)
    {
        _dataStore = new FileDataStore(contentDir, true);
    }

    /// <summary>Signs in to Google in the browser (unless a sign-in is stored for the key) and stores the token under the key.</summary>
    public Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken) =>
        GoogleWebAuthorizationBroker.AuthorizeAsync(Secrets, Scopes, timelineKey, cancellationToken, _dataStore);

    public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
    {
        using var service = await CreateService(timelineKey).ConfigureAwait(false);
        return (await GetCalendars(service).ConfigureAwait(false))
            .Select(c => new GoogleCalendarListItem { Id = c.Id, Name = c.SummaryOverride ?? c.Summary, Color = c.BackgroundColor })
            .ToArray();
    }

    /// <summary>The asked calendars of the account with their events (recurring ones as single events) that overlap [from, to), in local time.</summary>
    public async Task<GoogleCalendarEvents[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
    {
        using var service = await CreateService(timelineKey).ConfigureAwait(false);
        var result = new List<GoogleCalendarEvents>();
        foreach (var calendar in (await GetCalendars(service).ConfigureAwait(false)).Where(c => calendarIds.Contains(c.Id)))
        {
            var events = new List<GoogleCalendarEvent>();
            string pageToken = null;
            do
            {
                var request = service.Events.List(calendar.Id);
                request.TimeMin = from;
                request.TimeMax = to;
                request.SingleEvents = true;
                request.PageToken = pageToken;
                var page = await request.ExecuteAsync().ConfigureAwait(false);
                events.AddRange(page.Items.Select(e => new GoogleCalendarEvent
                {
                    Id = e.Id,
                    Summary = e.Summary,
                    Location = e.Location,
                    Description = e.Description,
                    IsAllDay = e.Start.Date != null,
                    StartTime = ToLocalTime(e.Start),
                    EndTime = ToLocalTime(e.End)
                }));
                pageToken = page.NextPageToken;
            } while (pageToken != null);

            result.Add(new GoogleCalendarEvents
            {
                Id = calendar.Id,
                Title = calendar.SummaryOverride ?? calendar.Summary,
                Color = string.IsNullOrEmpty(calendar.BackgroundColor) ? 0 : ColorHelper.ToRgb(calendar.BackgroundColor),
                CalendarEvents = events.ToArray()
            });
        }
        return result.ToArray();
    }

    // The stored sign-in of the key; with none stored the timeline has to be authorized in its wizard first.
    private async Task<CalendarService> CreateService(string timelineKey)
    {
        var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer { ClientSecrets = Secrets, Scopes = Scopes, DataStore = _dataStore });
        var token = await flow.LoadTokenAsync(timelineKey, CancellationToken.None).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Google Calendar is not authorized for this timeline ({timelineKey}): authorize it in the timeline's settings.");
        return new CalendarService(new BaseClientService.Initializer
        {
            HttpClientInitializer = new UserCredential(flow, timelineKey, token),
            BaseUri = Environment.GetEnvironmentVariable(CalendarUrlVariable) ?? "https://www.googleapis.com/calendar/v3/"
        });
    }

    private static async Task<List<CalendarListEntry>> GetCalendars(CalendarService service)
    {
        var calendars = new List<CalendarListEntry>();
        string pageToken = null;
        do
        {
            var request = service.CalendarList.List();
            request.PageToken = pageToken;
            var page = await request.ExecuteAsync().ConfigureAwait(false);
            calendars.AddRange(page.Items);
            pageToken = page.NextPageToken;
        } while (pageToken != null);
        return calendars;
    }

    // An all-day event's date (its local midnight), else its time as local time.
    private static DateTimeOffset ToLocalTime(EventDateTime time) =>
        time.Date != null
            ? new DateTimeOffset(DateTime.ParseExact(time.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture))
            : DateTimeOffset.Parse(time.DateTimeRaw, CultureInfo.InvariantCulture).ToLocalTime();
}
