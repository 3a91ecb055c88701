// Stand-in for an Exchange server's Exchange Web Services (not the real service): FindItem on the calendar folder with
// a CalendarView (SOAP 1.1, POST /EWS/Exchange.asmx; clients reach it on the HTTPS port), served from the file's "ews" part:
//     { "userName": "...", "password": "...",
//       "calendarItems": [ { "id", "subject", "location", "categories": [ ... ], "start", "end", "isAllDayEvent" } ] }
// A request without Basic credentials of that user name and password gets 401. Item times without an offset are this
// machine's local time (the mailbox's time zone); the items that overlap the view are answered, in UTC.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

public static class EwsEndpoints
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";

    public static void MapEws(this WebApplication app, JsonNode? ews)
    {
        if (ews == null)
        {
            return;
        }
        var credentials = $"{(string?)ews["userName"]}:{(string?)ews["password"]}";
        var items = ews["calendarItems"]!.AsArray()
            .Select(item => (Item: item!, Start: Utc((string)item!["start"]!, DateTimeStyles.AssumeLocal), End: Utc((string)item["end"]!, DateTimeStyles.AssumeLocal)))
            .ToArray();

        app.MapPost("/EWS/Exchange.asmx", async (HttpContext context) =>
        {
            var authorization = context.Request.Headers.Authorization.ToString();
            if (!authorization.StartsWith("Basic ") || Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..])) != credentials)
            {
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"EWS\"";
                return Results.Unauthorized();
            }
            var request = await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted);
            var findItem = request.Root?.Element(Soap + "Body")?.Element(M + "FindItem");
            var view = findItem?.Element(M + "CalendarView");
            if (view == null || (string?)findItem!.Element(M + "ParentFolderIds")?.Element(T + "DistinguishedFolderId")?.Attribute("Id") != "calendar")
            {
                return Results.BadRequest("Only FindItem on the calendar folder with a CalendarView is served here.");
            }
            // EWS reads a view time without offset as UTC.
            var from = Utc((string)view.Attribute("StartDate")!, DateTimeStyles.AssumeUniversal);
            var to = Utc((string)view.Attribute("EndDate")!, DateTimeStyles.AssumeUniversal);
            var found = items.Where(i => i.Start < to && i.End > from).OrderBy(i => i.Start)
                .Take((int?)view.Attribute("MaxEntriesReturned") ?? int.MaxValue)
                .Select(i => new XElement(T + "CalendarItem",
                    new XElement(T + "ItemId", new XAttribute("Id", (string)i.Item["id"]!)),
                    new XElement(T + "Subject", (string?)i.Item["subject"]),
                    i.Item["categories"]?.AsArray().Count > 0
                        ? new XElement(T + "Categories", i.Item["categories"]!.AsArray().Select(c => new XElement(T + "String", (string?)c)))
                        : null,
                    new XElement(T + "Start", XmlTime(i.Start)),
                    new XElement(T + "End", XmlTime(i.End)),
                    new XElement(T + "IsAllDayEvent", (bool?)i.Item["isAllDayEvent"] ?? false),
                    string.IsNullOrEmpty((string?)i.Item["location"]) ? null : new XElement(T + "Location", (string?)i.Item["location"])))
                .ToArray();
            var response = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap),
                new XElement(Soap + "Body",
                    new XElement(M + "FindItemResponse", new XAttribute(XNamespace.Xmlns + "m", M), new XAttribute(XNamespace.Xmlns + "t", T),
                        new XElement(M + "ResponseMessages",
                            new XElement(M + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                                new XElement(M + "ResponseCode", "NoError"),
                                new XElement(M + "RootFolder", new XElement(T + "Items", found)))))));
            return Results.Text(response.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
        });
    }

    private static DateTime Utc(string value, DateTimeStyles style) =>
        DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, style).UtcDateTime;

    private static string XmlTime(DateTime utc) => utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
}
