/*
 * These are the results GoogleApiService returns: one group for each requested calendar, holding
 * that calendar's events already converted from the API's types.
 */
using System;

namespace ManicTime.GoogleCalendar
{
    /// <summary>One calendar's events.</summary>
    public class CalendarEventGroup
    {
        public string Id { get; set; }

        public string Title { get; set; }

        /// <summary>RGB, as ColorHelper makes it.</summary>
        public int Color { get; set; }

        public CalendarEvent[] CalendarEvents { get; set; }
    }

    public class CalendarEvent
    {
        public string Id { get; set; }

        public string Summary { get; set; }

        public string Location { get; set; }

        public string Description { get; set; }

        public bool IsAllDay { get; set; }

        /// <summary>
        /// A timed event carries this machine's offset; an all-day event starts at local midnight.
        /// </summary>
        public DateTimeOffset StartTime { get; set; }

        public DateTimeOffset EndTime { get; set; }
    }
}
