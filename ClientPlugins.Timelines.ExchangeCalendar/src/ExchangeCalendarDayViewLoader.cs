/*
 * Loads Office 365 calendar appointments for several timelines in the background and hands them to
 * the day view through a callback. BeginLoad queues a work item and returns at once. The worker
 * computes one clock-shifted day window from the requested start, then fetches and maps
 * appointments for each timeline in turn. It stores each timeline's Activity array in the caller's
 * dictionary before building the result map. Every outcome, including failure, is reported through
 * onLoadComplete, with every requested timeline as a key.
 */
using Finkit.ManicTime.Common.Exceptions;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Loads activities for day views.
    ///
    /// This day view loader is used by client side plugin ExchangeCalendarSourceTimeline.
    /// </summary>
    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        readonly ITimelineEntityFactory _timelineEntityFactory;
        readonly Office365Credentials _credentials;
        readonly Office365CalendarService _office365CalenderService;
        readonly IPE _iPe;
        readonly GlobalAppSettings _globalAppSettings;
        public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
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

        #region IDayViewLoader Members

        /// <summary>
        /// Initiates loading of data for day view. When the data is obtained asynchronous call should
        /// be made for the provided callback function with result parameter.
        /// </summary>
        /// <param name="timelinesWithTimestamps">Dictionary of relevant timelines with timestamps. Timestamp value is taken from <see cref="IDayViewManager.GetTimestamp"/> method.</param>
        /// <param name="fromLocalTime">Start time to load data for</param>
        /// <param name="toLocalTime">End time to load data for</param>
        /// <param name="onLoadComplete">Callback to invoke when data loading has been complete</param>
        public void BeginLoad(Dictionary<Timeline,object> timelinesWithTimestamps,
            DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline,DayViewLoadResult>, Exception> onLoadComplete)
        {
            // The callback runs on the queued worker thread, not on the caller's thread, so the
            // caller cannot assume it has run when BeginLoad returns.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    // The keys are copied first because the loop below writes each timeline's
                    // value back into the same dictionary. Iterating over the copy keeps those
                    // writes from disturbing the enumeration.
                    var timelines = timelinesWithTimestamps.Keys.ToArray();
                    // For Local or Unspecified DateTime values, the offset is the machine's local
                    // offset.
                    DateTimeOffset fromDateTimeOffset = new DateTimeOffset(fromLocalTime);
                    DateTimeOffset toDateTimeOffset = new DateTimeOffset(toLocalTime);

                    var fromClockShiftedDateTimeOffset = fromDateTimeOffset.GetClockShiftedStartOrEndDateTimeOffset(_globalAppSettings.Calendar.DayStartShiftStartTime);


                    // If shifting lands after the requested start, the window starts at the
                    // shifted time one day earlier. For example, if a 04:00 day start turns a
                    // 00:30 start into 04:00 the same day, the window begins at 04:00 the previous
                    // day. Otherwise the requested start is kept unchanged.
                    if (fromClockShiftedDateTimeOffset > fromDateTimeOffset)
                    {
                        fromDateTimeOffset = fromClockShiftedDateTimeOffset.AddDays(-1); 
                    }

                    // The end comes only from the computed start and the day start shift, so
                    // toLocalTime does not change the window.
                    toDateTimeOffset = fromDateTimeOffset.GetClockShiftedEndDateTimeOffset(_globalAppSettings.Calendar.DayStartShiftStartTime);

                    DateTime fromDateTime = fromDateTimeOffset.UtcDateTime;
                    DateTime toDateTime = toDateTimeOffset.UtcDateTime;
                    
                    foreach (var timeline in timelines)
                    {
                        // Timelines are fetched one after another, each with a blocking wait. An
                        // exception from any call abandons the remaining timelines and goes to the
                        // catch blocks below.
                        var result = _office365CalenderService.GetCalendarAppointmentsAsync(
                            timeline.GetConfigString(), _credentials, fromDateTime, toDateTime).Result;
                        
                        var activities = Array.Empty<Activity>();
                        if (result != null)
                        {
                            // Reverse the ordering of items to maintain list ordering integrity
                            // between Timeline (past states back in time), Day View and Slot Editor Dropdown list positions
                            activities = result
                                .Select(a => new { Subject = a.Subject, a.Location, a.Start, a.End, a.FirstAttendee, a.Importance })
                                .OrderByDescending(a => a.End)
                                .Select(a =>
                                    {
                                        var activity = _timelineEntityFactory.Create<Activity>(timeline);
                                        activity.BoolProperty1 = (a.FirstAttendee == null) ? false : true;
                                        activity.ContextId = 0;
                                        activity.EndTime = a.End;
                                        activity.OriginalTimezoneOffset = null;
                                        activity.StartTime = a.Start;
                                        activity.TagSet = null;
                                        activity.TaskColor = null;
                                        activity.TaskName = a.Subject;
                                        activity.Title = a.Subject;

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

                        // Replaces the caller's timestamp value with the Activity array. The cast
                        // below relies on every key being replaced here, which holds because the
                        // loop covers every key.
                        timelinesWithTimestamps[timeline] = activities;

                    }

                    var directResults = new Dictionary<Timeline, DayViewLoadResult>();

                    foreach (var timeline in timelinesWithTimestamps.Keys)
                        directResults[timeline] = new DayViewLoadResult((Activity[])timelinesWithTimestamps[timeline], new Folder[] { }, null);

                    onLoadComplete(directResults, null);
                }
                catch (UserException)
                {
                    // A UserException yields a null result for every timeline and no error, so the
                    // day view gets nothing to show and is not told of a failure.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult)null), null);

                }
                catch (Exception ex)
                {
                    // Any other exception also yields null results for every timeline, plus a
                    // wrapping exception that names the exception type and this assembly and keeps
                    // the original as its inner exception.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult)null),
                        new Exception("An " + ex.GetType().Name + " occured while loading " + GetType().Assembly.FullName + ".", ex));
                }
            });
        }

        #endregion
    }
}
