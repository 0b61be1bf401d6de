/*
 * These are the shapes that DataAccessApi deserializes Graph's event JSON into, matching names
 * case-insensitively; Location, Start and End mirror Graph's nested objects.
 */
using System;
using System.Collections.Generic;

namespace ManicTime.Office365Calendar.Models
{
    /// <summary>An event as Graph gives it.</summary>
    public class CalendarItem
    {
        public string Id { get; set; }

        public string Subject { get; set; }

        public CalendarItemLocation Location { get; set; }

        public List<string> Categories { get; set; }

        public bool IsAllDay { get; set; }

        public CalendarItemTime Start { get; set; }

        public CalendarItemTime End { get; set; }
    }

    public class CalendarItemLocation
    {
        public string DisplayName { get; set; }
    }

    /// <summary>A time in the time zone that it names.</summary>
    public class CalendarItemTime
    {
        /// <summary>
        /// The value carries no offset of its own and is to be read in TimeZone.
        /// </summary>
        public DateTime DateTime { get; set; }

        public string TimeZone { get; set; }
    }

    public class CalendarItemTimes
    {
        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }
    }
}
