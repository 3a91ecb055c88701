// Stand-in for the host application's date helpers (not the real host). A day starts at the day-start
// shift (a time of day, the setting DayStartShiftStartTime); days are numbered as DateOnly.DayNumber.
using System.Globalization;

namespace Finkit.ManicTime.Shared.Time
{
    public class DayStartShift
    {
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
