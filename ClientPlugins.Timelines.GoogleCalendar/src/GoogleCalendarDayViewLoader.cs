/*
 * Loads Google Calendar events for the day view on a worker thread and reports them through a
 * callback. For each requested timeline, it asks the importer for events between the given local
 * times. It wraps them in a DayViewLoadResult with no folders and calls onLoadComplete with a
 * one-entry dictionary. A failing timeline is reported with a null result and its exception, and
 * the loop moves on to the next one.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using System;
using Google.Apis.Calendar.v3.Data;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Folders;
using System.Linq;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GoogleCalendarImporter googleCalendarImporter;

        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // BeginLoad returns immediately; onLoadComplete is invoked on the worker thread, once
            // per timeline in the normal case.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (Timeline timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // Only the dictionary keys are used; the timestamp values are ignored,
                            // and the result's third argument is always null here.
                            onLoadComplete(new[] { timeline }.ToDictionary(t => t, t => new DayViewLoadResult(googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)t).TimelineKey, () => timelineEntityFactory.Create<Group>(timeline), () => timelineEntityFactory.Create<Activity>(timeline), ((GoogleCalendarTimeline)t).CalendarsToShow, fromLocalTime, toLocalTime), new Folder[0], null)), null);
                        }
                        catch (Exception ex)
                        {
                            onLoadComplete(new[] { timeline }.ToDictionary(t => t, t => (DayViewLoadResult)null), ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached if something escapes the inner handler, such as onLoadComplete
                    // itself throwing there; every timeline then gets a null result, including
                    // ones already reported.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult)null), ex);
                }
            });
        }
    }
}
