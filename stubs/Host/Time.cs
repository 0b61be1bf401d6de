// Stand-in for the host's time types: day numbers (DateOnly.DayNumber) and durations.
namespace Finkit.ManicTime.Shared.Time
{
    public readonly record struct Duration(TimeSpan Value)
    {
        public TimeSpan ToTimeSpan() => Value;
    }

    /// <summary>An instant at the finest precision the host keeps.</summary>
    public readonly record struct HighestPrecisionInterval(DateTimeOffset Start)
    {
        public DateTimeOffset ToDateTimeOffset() => Start;
    }

    public static class TimeExtensions
    {
        public static DateOnly Days(this int dayNumber) => DateOnly.FromDayNumber(dayNumber);

        /// <summary>The local midnight at which the day starts.</summary>
        public static DateTimeOffset ToExclusiveDateTimeOffset(this DateOnly date) => new(date.ToDateTime(TimeOnly.MinValue));

        public static HighestPrecisionInterval ToHighestPrecisionInterval(this DateTimeOffset time) => new(time);

        public static DateTimeOffset ToDate(this DateTimeOffset time) => new(time.Date, time.Offset);

        public static DateTimeOffset ToNextDate(this DateTimeOffset time) => time.ToDate().AddDays(1);
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    public static class ClockExtensions
    {
        /// <summary>The time on this machine's clock.</summary>
        public static DateTime ToClockLocalTime(this DateTime time) => time.ToLocalTime();
    }
}
