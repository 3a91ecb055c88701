using System.Text.Json.Serialization;

namespace ManicTime.Office365Calendar.Models;

/// <summary>A calendar of the mailbox (Microsoft Graph calendar).</summary>
public class Office365CalendarData
{
    public string Id { get; set; }
    public string Name { get; set; }

    /// <summary>The calendar's colour as "#RRGGBB"; null when it has none (Graph's empty hexColor).</summary>
    [JsonPropertyName("hexColor")]
    public string Color
    {
        get => color;
        set => color = string.IsNullOrEmpty(value) ? null : value;
    }

    private string color;

    [JsonPropertyName("isDefaultCalendar")]
    public bool IsDefault { get; set; }
}

/// <summary>An event of a calendar view (Microsoft Graph event).</summary>
public class CalendarItem
{
    public string Id { get; set; }
    public string Subject { get; set; }
    public bool IsAllDay { get; set; }
    public DateTimeTimeZone Start { get; set; }
    public DateTimeTimeZone End { get; set; }
    public Location Location { get; set; }
    public List<string> Categories { get; set; }
    public string Importance { get; set; }
    public Attendee[] Attendees { get; set; }
}

public class DateTimeTimeZone
{
    public DateTime DateTime { get; set; }
    public string TimeZone { get; set; }
}

public class Location
{
    public string DisplayName { get; set; }
}

public class Attendee
{
    public EmailAddress EmailAddress { get; set; }
}

public class EmailAddress
{
    public string Name { get; set; }
}

/// <summary>The mailbox's time zone.</summary>
public class Office365TimeZone
{
    [JsonPropertyName("value")]
    public string TimeZone { get; set; }
}

public record CalendarWithItems(Office365CalendarData CalendarData, CalendarItem[] Items);
