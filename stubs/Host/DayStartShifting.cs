// Stand-in for the host's day-start shift helpers. A day can start later than midnight by the
// "day-start-shift" setting: a day's window runs from its midnight plus the shift to the next
// midnight plus the shift. Day numbers are DateOnly.DayNumber.
namespace Finkit.ManicTime.Shared.DayStartShifting
{
    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(this int date, TimeSpan dayStartShift) =>
            DateOnly.FromDayNumber(date).ToDateTime(TimeOnly.MinValue).Add(dayStartShift);

        public static DateTime AsEndDateTime(this int date, TimeSpan dayStartShift) => (date + 1).AsStartDateTime(dayStartShift);

        /// <summary>The clock time as a time of the shifted day: 05:00 with a 4-hour shift is 01:00.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;

        /// <summary>The date of the shifted day that the clock time falls on.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => time.GetShiftedTime(dayStartShift).Date;
    }

    public static class DateTimeHelper
    {
        /// <summary>The date of an unshifted time (such as an all-day event's), as a shifted day's date.</summary>
        public static DateTime FromUnshiftedDateTime(this DateTime time) => time.Date;
    }
}
