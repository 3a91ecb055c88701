/*
 * Reads the mailbox's calendars, a calendar's events in an interval and the mailbox time zone from
 * Microsoft Graph with HTTP GET requests. Each public call builds its URL on _baseAddress and goes
 * through Get, which adds the bearer token, throws on a status that is not a success, and reads
 * the JSON body with the web defaults (camelCase, case-insensitive). List calls go through
 * GetPages, which follows each page's @odata.nextLink until a page has none. GetCalendars collects
 * every page into an array, while GetCalendarItemsForCalendar streams lazily, so no request is
 * sent until the caller enumerates.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

/// <summary>
/// The Microsoft Graph calendar calls, made with the bearer token given. The address of Graph comes from
/// the environment variable MICROSOFT_GRAPH_URL, by default Graph's v1.0 address.
/// </summary>
public class DataAccessApi
{
    public const string GraphUrlVariable = "MICROSOFT_GRAPH_URL";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient = new();

    private readonly string _baseAddress =
        (Environment.GetEnvironmentVariable(GraphUrlVariable) ?? "https://graph.microsoft.com/v1.0").TrimEnd('/');

    public Task<Office365CalendarData[]> GetCalendars(string accessToken) =>
        GetPages<Office365CalendarData>(accessToken, $"{_baseAddress}/me/calendars").ToArrayAsync().AsTask();

    /// <summary>The events of the calendar that overlap the interval (times without offset are UTC), page after page.</summary>
    public IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime from, DateTime to) =>
        GetPages<CalendarItem>(accessToken, $"{_baseAddress}/me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView" +
            $"?startDateTime={Uri.EscapeDataString(from.ToString("o"))}&endDateTime={Uri.EscapeDataString(to.ToString("o"))}");

    public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
        Get<Office365TimeZone>(accessToken, $"{_baseAddress}/me/mailboxSettings/timeZone");

    /// <summary>
    /// The next page is requested only when the consumer has taken every item of the current one; a
    /// null NextLink ends the loop after that page's items.
    /// </summary>
    private async IAsyncEnumerable<T> GetPages<T>(string accessToken, string url)
    {
        while (url != null)
        {
            var page = await Get<Page<T>>(accessToken, url).ConfigureAwait(false);
            foreach (var item in page.Value)
            {
                yield return item;
            }
            url = page.NextLink;
        }
    }

    private async Task<T> Get<T>(string accessToken, string url)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // With the web defaults the page's "value" array binds to Value case-insensitively, while
        // NextLink needs its explicit name because of the "@odata." prefix.
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions).ConfigureAwait(false);
    }

    private class Page<T>
    {
        /// <summary>
        /// The items of one page, in the order Graph returns them.
        /// </summary>
        public T[] Value { get; set; }

        [JsonPropertyName("@odata.nextLink")]
        public string NextLink { get; set; }
    }
}
