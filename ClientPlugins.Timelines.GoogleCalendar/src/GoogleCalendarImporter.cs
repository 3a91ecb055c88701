/*
 * Turns Google Calendar events for a time range into timeline activities. It waits on the calendar
 * service for groups of events and builds one group per calendar from the supplied factory. Each
 * event that is kept becomes an activity tied to that group. Timed events are clipped to the
 * requested range, while all-day events are kept only when they cover the whole range.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter
{
    private readonly GoogleCalendarService _googleCalendarService;
    private readonly GlobalAppSettings _globalAppSettings;

    public GoogleCalendarImporter(
        GoogleCalendarService googleCalendarService,
        GlobalAppSettings globalAppSettings)
    {
        _googleCalendarService = googleCalendarService;
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// Blocks on the service's task through Result, so callers see a synchronous call. The query
    /// stays lazy until ToArray, so createGroup and createActivity run only then, once per calendar
    /// and once per kept event.
    /// </summary>
    public Activity[] GetEvents(
        string timelineKey,
        Func<Group> createGroup,
        Func<Activity> createActivity,
        string[] calendarIds,
        DateTime from,
        DateTime to)
    {
        var calendarEventGroups = _googleCalendarService
            .GetCalendarEvents(timelineKey, from, to, calendarIds)
            .Result;

        var activities = calendarEventGroups.SelectMany(
            a =>
            {
                // Read once per calendar group inside the projection, so each group uses the
                // settings snapshot that is current when it is enumerated.
                var dayStartShift = _globalAppSettings
                    .GetSnapshot()
                    .GetDayStartShift();

                var group = createGroup();
                group.Color = a.Color;
                group.SourceId = a.Id;
                group.DisplayName = a.Title;
                group.DisplayKey = group.DisplayName;

                // Timed events always pass. An all-day event passes only if its unshifted start is
                // on or before the start date of from, and its end is on or after the start date
                // of to, under the day-start shift.
                return a.CalendarEvents
                   .Where(
                        d => !d.IsAllDay ||
                             (d.StartTime.DateTime.FromUnshiftedDateTime() <=
                              from.AsStartDate(dayStartShift) &&
                              d.EndTime.DateTime.FromUnshiftedDateTime() >=
                              to.AsStartDate(dayStartShift)))
                   .Select(
                        c =>
                        {
                            var activity = createActivity();
                            // Prefixing the calendar id keeps ids distinct across calendars:
                            // calendar "a" and event "7" give "a_7".
                            activity.SourceId =
                                $"{group.SourceId}_{c.Id}";
                            // A non-empty location is appended in parentheses, so "Standup" at
                            // "Room 2" becomes "Standup (Room 2)"; the details and tooltip are
                            // built from this name.
                            activity.DisplayName = c.Summary +
                                                   (!string.IsNullOrEmpty(c.Location)
                                                       ? $" ({c.Location})"
                                                       : "");


                            activity.Group = group;
                            var description = c.Description;

                            activity.DetailsDescription =
                                activity.DisplayName.GetPluginDetailsDescription(description);
                            activity.TooltipDescription
                                = activity.DisplayName.GetPluginTooltipDescription(description);

                            if (c.IsAllDay)
                            {
                                // All-day events fill the whole requested range and are marked
                                // inactive.
                                activity.StartTime = from;
                                activity.EndTime = to;
                                activity.IsActive = false;
                            }
                            else
                            {
                                // Clamps to the range: with from at 09:00 and an event from 08:00
                                // to 10:00, the start becomes 09:00 and the end stays 10:00 if to
                                // is later.
                                activity.StartTime = from > c.StartTime.DateTime
                                    ? from
                                    : c.StartTime.DateTime;

                                activity.EndTime = to < c.EndTime.DateTime
                                    ? to
                                    : c.EndTime.DateTime;
                            }

                            return activity;
                        });
            });

        return activities.ToArray();
    }
}
