// Stand-in for the host application's date helpers (not the real host). A day starts at the day-start
// shift (a time of day, the setting DayStartShiftStartTime); days are numbered as DateOnly.DayNumber.
using System.Globalization;

namespace Finkit.ManicTime.Shared.Time
{
    /// <summary>The day-start shift: the time of day at which a day starts.</summary>
    public class DayStartShift(TimeSpan startTime)
    {
        public TimeSpan StartTime { get; } = startTime;

        public static implicit operator TimeSpan(DayStartShift shift) => shift.StartTime;

        /// <summary>From the start of the first day to the end of the last day, in local clock time.</summary>
        public static (DateTimeOffset From, DateTimeOffset To) GetClockShiftedStartEndInterval(int startDate, int endDate, TimeSpan dayStartTime) =>
            (new DateTimeOffset(DateOnly.FromDayNumber(startDate).ToDateTime(TimeOnly.MinValue) + dayStartTime),
             new DateTimeOffset(DateOnly.FromDayNumber(endDate + 1).ToDateTime(TimeOnly.MinValue) + dayStartTime));
    }

    public static class DayStartShiftExtensions
    {
        /// <summary>The day start on the date of <paramref name="value"/>.</summary>
        public static DateTimeOffset GetClockShiftedStartOrEndDateTimeOffset(this DateTimeOffset value, TimeSpan dayStartTime) =>
            new(value.Date + dayStartTime);

        /// <summary>The end of the day that <paramref name="value"/> lies in.</summary>
        public static DateTimeOffset GetClockShiftedEndDateTimeOffset(this DateTimeOffset value, TimeSpan dayStartTime) =>
            new((value.DateTime - dayStartTime).Date.AddDays(1) + dayStartTime);
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    public static class DayStartShiftingExtensions
    {
        /// <summary>A clock time as the time of its day-start-shifted day (a day start reads as midnight).</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }

    /// <summary>Days (numbered as DateOnly.DayNumber) and their bounds under the day-start shift.</summary>
    public static class WindowsDayStartShiftHelper
    {
        /// <summary>The start of the day, in local clock time.</summary>
        public static DateTime AsStartDateTime(this int date, TimeSpan dayStartShift) =>
            DateOnly.FromDayNumber(date).ToDateTime(TimeOnly.MinValue) + dayStartShift;

        /// <summary>The end of the day (the start of the next one), in local clock time.</summary>
        public static DateTime AsEndDateTime(this int date, TimeSpan dayStartShift) => AsStartDateTime(date + 1, dayStartShift);

        /// <summary>The date of the shifted day that <paramref name="time"/> lies in.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;

        /// <summary>The date of an unshifted (calendar) time, such as an all-day event's start.</summary>
        public static DateTime FromUnshiftedDateTime(this DateTime time) => time.Date;
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class ClockTimeExtensions
    {
        /// <summary>A UTC time as local clock time.</summary>
        public static DateTime ToClockLocalTime(this DateTime time) => time.ToLocalTime();
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset value) => value.ToString("o", CultureInfo.InvariantCulture);
    }
}
