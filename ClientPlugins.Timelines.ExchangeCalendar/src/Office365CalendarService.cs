using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// Service class for working with exchange calendar API.
/// </summary>
public class Office365CalendarService(
    Office365Credentials globCredentials,
    Office365Authentication authentication,
    TimelinesMessageClient timelinesMessageClient,
    DataAccessApi dataAccessApi)
{
    private readonly Office365Authentication _authentication = authentication;
    private readonly Office365Credentials _globCredentials = globCredentials;
    private readonly TimelinesMessageClient _timelinesMessageClient = timelinesMessageClient;
    private readonly DataAccessApi _dataAccessApi = dataAccessApi;

    /// <summary>
    /// Get selected calendars with their items from given interval.
    /// When the timeline has no selected calendars, the default calendar is used.
    /// </summary>
    /// <param name="from">The start of time interval.</param>
    /// <param name="to">The end of time interval.</param>
    /// <param name="timeline">The exchange calendar timeline with input settings.</param>
    /// <returns>Selected calendars with their items from given interval.</returns>
    public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(
        DateTime from,
        DateTime to,
        ExchangeCalendarTimeline? timeline = null)
    {
        await AuthenticateIfNeeded(CancellationToken.None, timeline).ConfigureAwait(false);
        var calendars = await _dataAccessApi.GetCalendars(_globCredentials.AccessToken).ConfigureAwait(false);

        var selectedCalendars = SelectCalendars(calendars, timeline?.SelectedCalendars).ToList();

        foreach (var calendar in selectedCalendars)
        {
            var activities = await GetItemsForCalendar(calendar.Id, from, to)
                .ToArrayAsync();

            yield return new CalendarWithItems(calendar, activities);
        }

        async IAsyncEnumerable<CalendarItem> GetItemsForCalendar(string calendarId, DateTime fromDate, DateTime toDate)
        {
            await foreach (var item in _dataAccessApi
                .GetCalendarItemsForCalendar(_globCredentials.AccessToken, calendarId, fromDate, toDate)
                .ConfigureAwait(false))
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Get all calendars for given timeline.
    /// </summary>
    /// <param name="timeline">The exchange calendar timeline with input settings.</param>
    /// <returns>All calendars for given timeline.</returns>
    public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline? timeline = null)
    {
        await AuthenticateIfNeeded(CancellationToken.None, timeline).ConfigureAwait(false);
        return await _dataAccessApi.GetCalendars(_globCredentials.AccessToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Get all calendars as view model items with their display color.
    /// </summary>
    /// <returns>All calendars as view model items.</returns>
    public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
    {
        var calendars = await GetCalendars().ConfigureAwait(false);
        return calendars.Select(item => new Office365CalendarViewModelItem
        {
            Id = item.Id,
            Name = item.Name,
            IsChecked = false,
            CalendarColor = 
                ClientColorHelper.FromArgb(
                    StringExtensions.IsNullOrEmpty(item.Color) ? 
                        Office365DefaultCalendarColor.Get() : 
                        ColorHelper.ToArgb(item.Color))
        }).ToArray();
    }

    /// <summary>
    /// Get timezone setting from exchange provider.
    /// </summary>
    /// <param name="timeline">The exchange calendar timeline with input settings.</param>
    /// <returns>Timezone setting from exchange provider.</returns>
    public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline? timeline = null)
    {
        await AuthenticateIfNeeded(CancellationToken.None, timeline).ConfigureAwait(false);
        return await _dataAccessApi.GetCalendarTimeZoneSetting(_globCredentials.AccessToken).ConfigureAwait(false);
    }

    private async Task AuthenticateIfNeeded(CancellationToken cancellationToken, ExchangeCalendarTimeline? timeline)
    {
        var expirationOffset = TimeSpan.FromMinutes(DataTables.GetInt(11));

        if (_globCredentials.ValidUntilUtc >= DateTime.UtcNow.Add(expirationOffset))
        {
            return; // token still valid.
        }

        if (_globCredentials.SerializedTokenCache is null)
        {
            await _authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await _authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
        }

        if (timeline is not null)
        {
            SaveCredentialsToTimeline(timeline);
        }
    }

    private void SaveCredentialsToTimeline(ExchangeCalendarTimeline timeline)
    {
        timeline.AccessToken = _globCredentials.AccessToken;
        timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_globCredentials.ValidUntilUtc);
        timeline.SerializedTokenCache = _globCredentials.SerializedTokenCache.Select(tc => (int)tc).ToArray();

        var timelineFromClient =
            _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;

        timeline.Timestamp = timelineFromClient.Timestamp;
        timeline.SerializedTokenCacheFormat = _globCredentials.SerializedTokenCacheFormat;
    }

    /// <summary>
    /// Get the events of the calendars that the timeline's config selects (the default calendar when none)
    /// from given interval.
    /// </summary>
    /// <param name="config">The timeline's properties as JSON (SelectedCalendars).</param>
    /// <param name="credentials">The credentials to call with.</param>
    /// <param name="fromUtc">The start of time interval.</param>
    /// <param name="toUtc">The end of time interval.</param>
    /// <returns>The events of the selected calendars.</returns>
    public async Task<CalendarAppointment[]> GetCalendarAppointmentsAsync(string config, Office365Credentials credentials, DateTime fromUtc, DateTime toUtc)
    {
        await AuthenticateIfNeeded(CancellationToken.None, null).ConfigureAwait(false);
        var calendars = await _dataAccessApi.GetCalendars(credentials.AccessToken).ConfigureAwait(false);

        var selectedCalendarIds = JsonNode.Parse(config)?["SelectedCalendars"]?.Deserialize<string[]>();

        var appointments = new List<CalendarAppointment>();
        foreach (var calendar in SelectCalendars(calendars, selectedCalendarIds))
        {
            await foreach (var item in _dataAccessApi
                .GetCalendarItemsForCalendar(credentials.AccessToken, calendar.Id, fromUtc, toUtc)
                .ConfigureAwait(false))
            {
                appointments.Add(new CalendarAppointment(item));
            }
        }

        return appointments.ToArray();
    }

    // The selected calendars, or the default calendar when none are selected.
    private static IEnumerable<Office365CalendarData> SelectCalendars(Office365CalendarData[] calendars, string[]? selectedCalendarIds) =>
        !EnumerableHelper.IsNullOrEmpty(selectedCalendarIds)
            ? calendars.Where(c => selectedCalendarIds!.Contains(c.Id))
            : calendars.Where(c => c.IsDefault);
}
