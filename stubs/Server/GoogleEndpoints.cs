// Stand-in for the Google Calendar API v3 (not the real service): the calls of the Google calendar plug-in (the
// account's calendar list, a calendar's events in a time range), served from the file's "google" part:
//     { "accessToken": "...", "pageSize": 10,
//       "calendars": [ { "id", "summary", "backgroundColor", ..., "events": [ <Calendar events> ] } ] }
// A request without "Bearer <accessToken>" gets 401. Lists come in pages (nextPageToken: the index of the next item).
// An all-day event's "date" and a "dateTime" without offset are read in this machine's time zone (the calendars').
// With singleEvents=true a recurring event (recurrence "RRULE:FREQ=DAILY|WEEKLY;COUNT=n", optionally ";INTERVAL=k")
// is answered as its instances, else as itself.
using System.Globalization;
using System.Text.Json.Nodes;

public static class GoogleEndpoints
{
    public static void MapGoogle(this WebApplication app, JsonNode? google)
    {
        if (google == null)
        {
            return;
        }
        var accessToken = (string?)google["accessToken"];
        var pageSize = (int?)google["pageSize"] ?? 10;
        var calendars = google["calendars"]!.AsArray().Select(calendar => calendar!).ToArray();

        var api = app.MapGroup("/calendar/v3").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers.Authorization == $"Bearer {accessToken}" ? await next(context) : Results.Unauthorized());

        api.MapGet("/users/me/calendarList", (string? pageToken) => Page("calendar#calendarList", pageSize, pageToken, calendars.Select(calendar =>
        {
            var entry = calendar.DeepClone().AsObject();
            entry.Remove("events");
            entry["kind"] = "calendar#calendarListEntry";
            return (JsonNode)entry;
        })));

        api.MapGet("/calendars/{id}/events", (string id, string? timeMin, string? timeMax, bool? singleEvents, string? pageToken) =>
        {
            var calendar = calendars.FirstOrDefault(c => (string?)c["id"] == id);
            if (calendar == null)
            {
                return Results.NotFound();
            }
            var from = timeMin == null ? DateTimeOffset.MinValue : DateTimeOffset.Parse(timeMin, CultureInfo.InvariantCulture);
            var to = timeMax == null ? DateTimeOffset.MaxValue : DateTimeOffset.Parse(timeMax, CultureInfo.InvariantCulture);
            var events = (calendar["events"]?.AsArray() ?? [])
                .SelectMany(e => singleEvents == true ? Instances(e!) : [e!.DeepClone()])
                .Where(e => Time(e["start"]!) < to && Time(e["end"]!) > from)
                .OrderBy(e => Time(e["start"]!));
            return Page("calendar#events", pageSize, pageToken, events);
        });
    }

    private static IResult Page(string kind, int pageSize, string? pageToken, IEnumerable<JsonNode> items)
    {
        var skip = int.TryParse(pageToken, out var value) ? value : 0;
        var all = items.ToArray();
        var page = new JsonObject { ["kind"] = kind, ["items"] = new JsonArray(all.Skip(skip).Take(pageSize).ToArray()) };
        if (skip + pageSize < all.Length)
        {
            page["nextPageToken"] = (skip + pageSize).ToString(CultureInfo.InvariantCulture);
        }
        return Results.Json(page);
    }

    // The instances of a recurring event: ids "<id>_<start>", each moved by the rule's step; an event without a rule as it is.
    private static IEnumerable<JsonNode> Instances(JsonNode e)
    {
        var rule = e["recurrence"]?.AsArray().Select(r => (string?)r).FirstOrDefault(r => r?.StartsWith("RRULE:") == true);
        if (rule == null)
        {
            yield return e.DeepClone();
            yield break;
        }
        var parts = rule["RRULE:".Length..].Split(';').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);
        var step = (parts["FREQ"] == "WEEKLY" ? 7 : 1) * (parts.TryGetValue("INTERVAL", out var interval) ? int.Parse(interval) : 1);
        for (var i = 0; i < int.Parse(parts["COUNT"]); i++)
        {
            var instance = e.DeepClone().AsObject();
            instance.Remove("recurrence");
            instance["recurringEventId"] = (string?)e["id"];
            instance["start"] = Move(e["start"]!, i * step);
            instance["end"] = Move(e["end"]!, i * step);
            instance["id"] = $"{e["id"]}_{Time(instance["start"]!).UtcDateTime:yyyyMMdd'T'HHmmss'Z'}";
            yield return instance;
        }
    }

    private static JsonNode Move(JsonNode time, int days)
    {
        var moved = time.DeepClone();
        if (time["date"] != null)
        {
            moved["date"] = Time(time).AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        else
        {
            moved["dateTime"] = Time(time).AddDays(days).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
        }
        return moved;
    }

    private static DateTimeOffset Time(JsonNode time) =>
        DateTimeOffset.Parse((string?)time["dateTime"] ?? (string)time["date"]!, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
}
