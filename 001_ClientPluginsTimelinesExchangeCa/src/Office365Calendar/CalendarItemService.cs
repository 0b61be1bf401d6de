using System;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    public static class CalendarItemService
    {
        /// <summary>
        /// The event's times on this machine's clock, converted from the mailbox's time zone and
        /// clipped to the window; null when the event lies outside the window.
        /// </summary>
        public static CalendarItemTimes GetTimes(CalendarItem item, TimeZoneInfo timeZone, DateTime from, DateTime to)
        {
            var start = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(item.Start.DateTime, DateTimeKind.Unspecified), timeZone, TimeZoneInfo.Local);
            var end = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(item.End.DateTime, DateTimeKind.Unspecified), timeZone, TimeZoneInfo.Local);
            if (end <= from || start >= to)
            {
                return null;
            }

            return new CalendarItemTimes
            {
                StartTime = start < from ? from : start,
                EndTime = end > to ? to : end
            };
        }
    }
}
