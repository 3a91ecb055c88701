using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using MyMeetings.Office365Services.OutlookServicev20;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>An event as the day view and the activity fetcher read it: local times, first attendee, importance.</summary>
public class CalendarAppointment(CalendarItem item)
{
    public string Subject => item.Subject;

    /// <summary>The subject: Graph has no other topic for an event.</summary>
    public string ConversationTopic => item.Subject;

    public Location Location => item.Location;
    public DateTime Start => CalendarItemService.ToTimeZone(item.Start, TimeZoneInfo.Local);
    public DateTime End => CalendarItemService.ToTimeZone(item.End, TimeZoneInfo.Local);
    public EmailAddress FirstAttendee => item.Attendees?.FirstOrDefault()?.EmailAddress;
    public Importance Importance => Enum.Parse<Importance>(item.Importance ?? nameof(Importance.Normal), true);
}
