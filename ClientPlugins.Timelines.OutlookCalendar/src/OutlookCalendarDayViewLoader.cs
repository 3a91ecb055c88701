/*
 * Loads day view entries for Outlook calendar timelines on a work item queued through
 * ThreadHelper, so BeginLoad returns before any loading is done. Each timeline is loaded on its
 * own and reported through a separate onLoadComplete call with a one-entry dictionary, from the
 * worker thread. The events come from OutlookCalendarImporter.GetEvents for the timeline's
 * calendars and category setting, with groups and activities created for that timeline through the
 * entity factory and the day-start shift read from a snapshot of the global settings.
 */
using Finkit.ManicTime.Client.Views.DayView;
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Plugins.Folders;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly Finkit.ManicTime.Shared.AppSettings.GlobalAppSettings _globalAppSettings;
        private readonly ITimelineEntityFactory _timelineEntityFactory;

        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Finkit.ManicTime.Shared.AppSettings.GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (Timeline timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // A timeline of another type makes this cast throw; the inner catch
                            // logs it, reports that timeline with a null result and the exception,
                            // and the loop goes on with the next timeline.
                            var derivedTimeline = (OutlookCalendarTimeline)timeline;
                            // The load result carries no folders, and null as its third argument.
                            onLoadComplete(new[] { timeline }.ToDictionary(
                                a => a,
                                a => new DayViewLoadResult(OutlookCalendarImporter.GetEvents(derivedTimeline.OutlookCalendars, derivedTimeline.UseCategories,
                                    () => _timelineEntityFactory.Create<Group>(derivedTimeline),
                                    () => _timelineEntityFactory.Create<Activity>(derivedTimeline),
                                    fromLocalTime, toLocalTime,
                                    _globalAppSettings.GetSnapshot(null, false).GetDayStartShift()),
                                    new Folder[0], null)), null);
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.WriteError(ex);
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This handler catches what escapes the per-timeline handling, such as a
                    // failure while enumerating the keys, and reports every timeline of the
                    // request with a null result and the exception.
                    ApplicationLog.WriteError(ex);
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                }
            });
        }
    }
}
