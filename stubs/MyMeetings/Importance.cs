// Stand-in for the outside library MyMeetings.Office365Services (no registry serves it): the importance of
// a calendar event.
namespace MyMeetings.Office365Services.OutlookServicev20;

public enum Importance
{
    Low,
    Normal,
    High
}
