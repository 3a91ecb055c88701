// Stand-in for Microsoft Graph (not the real service): the calendar calls of the Exchange calendar plug-in
// (calendars, a calendar's view of a time range, the mailbox time zone), served from the file's "graph" part:
//     { "accessToken": "...", "timeZone": "<Windows time zone id>", "pageSize": 10,
//       "calendars": [ { "id", "name", "hexColor", "isDefaultCalendar", "events": [ <Graph events> ] } ] }
// A request without "Bearer <accessToken>" gets 401. Event times are answered in UTC, ten to a page by default.
using System.Globalization;
using System.Text.Json.Nodes;

public static class GraphEndpoints
{
    public static void MapGraph(this WebApplication app, JsonNode? graph)
    {
        if (graph == null)
        {
            return;
        }
        var accessToken = (string?)graph["accessToken"];
        var pageSize = (int?)graph["pageSize"] ?? 10;
        var calendars = graph["calendars"]!.AsArray().Select(calendar => calendar!).ToArray();

        var me = app.MapGroup("/v1.0/me").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers.Authorization == $"Bearer {accessToken}" ? await next(context) : Results.Unauthorized());

        me.MapGet("/calendars", (HttpRequest request) => Page(request, pageSize, calendars.Select(calendar => new JsonObject
        {
            ["id"] = calendar["id"]?.DeepClone(),
            ["name"] = calendar["name"]?.DeepClone(),
            ["hexColor"] = calendar["hexColor"]?.DeepClone(),
            ["isDefaultCalendar"] = calendar["isDefaultCalendar"]?.DeepClone() ?? false
        })));

        me.MapGet("/calendars/{id}/calendarView", (HttpRequest request, string id, string startDateTime, string endDateTime) =>
        {
            var calendar = calendars.FirstOrDefault(c => (string?)c["id"] == id);
            if (calendar == null)
            {
                return Results.NotFound();
            }
            var from = ParseUtc(startDateTime);
            var to = ParseUtc(endDateTime);
            var events = (calendar["events"]?.AsArray() ?? [])
                .Select(e => (Event: e!.DeepClone(), Start: ToUtc(e["start"]!), End: ToUtc(e["end"]!)))
                .Where(e => e.Start < to && e.End > from)
                .OrderBy(e => e.Start)
                .Select(e =>
                {
                    e.Event["start"] = UtcTime(e.Start);
                    e.Event["end"] = UtcTime(e.End);
                    return e.Event;
                });
            return Page(request, pageSize, events);
        });

        me.MapGet("/mailboxSettings/timeZone", () => Results.Json(new JsonObject { ["value"] = (string?)graph["timeZone"] }));
    }

    // One page of the items from $skip on, with a link to the next page while there are more.
    private static IResult Page(HttpRequest request, int pageSize, IEnumerable<JsonNode?> items)
    {
        var skip = int.TryParse(request.Query["$skip"], out var value) ? value : 0;
        var all = items.ToArray();
        var page = new JsonObject { ["value"] = new JsonArray(all.Skip(skip).Take(pageSize).ToArray()) };
        if (skip + pageSize < all.Length)
        {
            var query = QueryString.Create(request.Query.Where(q => q.Key != "$skip")
                .Select(q => KeyValuePair.Create(q.Key, (string?)q.Value.ToString()))
                .Append(KeyValuePair.Create("$skip", (string?)(skip + pageSize).ToString(CultureInfo.InvariantCulture))));
            page["@odata.nextLink"] = $"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}{query}";
        }
        return Results.Json(page);
    }

    // Graph reads a time without offset as UTC.
    private static DateTime ParseUtc(string value) =>
        DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).UtcDateTime;

    private static DateTime ToUtc(JsonNode time) =>
        TimeZoneInfo.ConvertTimeToUtc(
            DateTime.Parse((string)time["dateTime"]!, CultureInfo.InvariantCulture, DateTimeStyles.None),
            TimeZoneInfo.FindSystemTimeZoneById((string?)time["timeZone"] ?? "UTC"));

    private static JsonObject UtcTime(DateTime time) => new()
    {
        ["dateTime"] = time.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture),
        ["timeZone"] = "UTC"
    };
}
