/*
 * Produces the calendar appointments for one timeline and date range as timeline activities.
 * Enumerate turns the integer day range into a clock-shifted interval using the configured day
 * start shift. It then asks the Office 365 calendar service for appointments in that UTC window,
 * passing the timeline's config string and the stored credentials, and maps each appointment to an
 * Activity created for the timeline. The service call is waited on synchronously, and the
 * activities come back in order of latest end time first.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Fetches activities from server to DayView.
    /// </summary>
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        readonly ITimelineEntityFactory _timelineEntityFactory;
        readonly Office365Credentials _credentials;
        readonly Office365CalendarService _office365CalenderService;
        readonly IPE _iPe;
        readonly GlobalAppSettings _globalAppSettings;
        public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365CalendarService office365CalenderService,
            IPE iIpe,
            GlobalAppSettings globalAppSettings) 
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalenderService = office365CalenderService;
            _iPe = iIpe;
            _globalAppSettings = globalAppSettings;
        }

        #region IActivityFetcher Members

        /// <summary>
        /// Because this is an iterator, nothing is fetched until the caller starts enumerating. The
        /// first MoveNext runs the whole request and mapping, and the remaining items come from the
        /// finished array. The query and defaultNodeBehavior arguments do not affect the result.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            var (fromDateTimeOffset, toDateTimeOffset) = DayStartShift.GetClockShiftedStartEndInterval(startDate, endDate, _globalAppSettings.Calendar.DayStartShiftStartTime);

            var result = _office365CalenderService.GetCalendarAppointmentsAsync(
                timeline.GetConfigString(), _credentials, fromDateTimeOffset.UtcDateTime, toDateTimeOffset.UtcDateTime).Result;

            // A null result from the service leaves this empty, so the caller gets no activities
            // rather than an error.
            var activities = Array.Empty<Activity>();
            if (result != null)
            {
                // Reverse the ordering of items to maintain list ordering integrity
                // between Timeline (past states back in time), Day View and Slot Editor Dropdown list positions
                activities = result
                    .Select(a => new { Subject = a.ConversationTopic, a.Location, a.Start, a.End, a.FirstAttendee, a.Importance })
                    .OrderByDescending(a => a.End)
                    .Select(a =>
                        {
                            var activity = _timelineEntityFactory.Create<Activity>(timeline);
                            // True only when the appointment has a first attendee, the same
                            // condition that adds the Organizer part to the topic below.
                            activity.BoolProperty1 = (a.FirstAttendee == null) ? false : true;
                            activity.ContextId = 0;
                            activity.EndTime = a.End;
                            activity.OriginalTimezoneOffset = null;
                            activity.StartTime = a.Start;
                            activity.TagSet = null;
                            activity.TaskColor = null;
                            activity.TaskName = a.Subject;
                            activity.Title = a.Subject;

                            // The topic adds optional parts in a fixed order: importance in
                            // parentheses when it is not Normal, then the location's display name,
                            // then the first attendee's name. For example, subject S with
                            // non-Normal importance I, location L and attendee N gives "S (I), L,
                            // Organizer(N)". With Normal importance and neither location nor
                            // attendee, it stays just S.
                            string topic = a.Subject;
                            if (a.Importance != MyMeetings.Office365Services.OutlookServicev20.Importance.Normal)
                                topic += " (" + a.Importance + ")";

                            if (a.Location != null)
                                topic += ", " + a.Location.DisplayName;

                            if (a.FirstAttendee != null)
                            {
                                // hack way to seperate the first attendee as organizer
                                topic += ", Organizer(" + a.FirstAttendee.Name.ToString() + ")";
                            }
                            
                            activity.Topic = topic;

                            return activity;
                        })
                    .ToArray();
            }

            foreach (var activity in activities)
                yield return activity;
        }

        #endregion
    }
}
