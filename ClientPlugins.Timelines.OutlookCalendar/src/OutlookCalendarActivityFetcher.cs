/*
 * Yields the activities of an Outlook calendar timeline for a range of days, one day at a time
 * from the last day back to the first. It reads the day-start shift once and turns each day number
 * into shifted start and end times. It passes these to OutlookCalendarImporter.GetEvents, along
 * with factories that create groups and activities tied to the timeline. Within each day, events
 * come out latest end time first.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly ITimelineEntityFactory _timelineEntityFactory;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// This is an iterator, so the importer is only called for a day when the caller reaches
        /// it, and a caller that stops early never queries the earlier days.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // The shift comes from one settings snapshot taken at the start, so every day in a
            // single enumeration uses the same shift.
            var dayStartShift = _globalAppSettings.GetSnapshot(null, false).GetDayStartShift();
            // A timeline of any other type makes this cast throw InvalidCastException on the first
            // MoveNext.
            var derivedTimeline = (OutlookCalendarTimeline)timeline;
            // With startDate 10 and endDate 12, days 12, 11 and 10 are queried in that order. When
            // startDate is greater than endDate, nothing is yielded.
            int date = endDate;
            while (date >= startDate)
            {
                IEnumerable<Activity>? events =
                    OutlookCalendarImporter.GetEvents(derivedTimeline.OutlookCalendars,
                    derivedTimeline.UseCategories,
                    () => _timelineEntityFactory.Create<Group>(derivedTimeline),
                    () => _timelineEntityFactory.Create<Activity>(derivedTimeline),
                    WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartShift),
                    WindowsDayStartShiftHelper.AsEndDateTime(date, dayStartShift),
                    dayStartShift);

                foreach (var ev in events.OrderByDescending(a => a.EndTime))
                    yield return ev;

                date -= 1;
            }
        }
    }
}
