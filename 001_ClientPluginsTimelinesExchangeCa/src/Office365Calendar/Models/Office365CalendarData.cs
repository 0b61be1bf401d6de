namespace ManicTime.Office365Calendar.Models
{
    public class Office365CalendarData
    {
        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>"#rrggbb", or null when the calendar has no colour of its own.</summary>
        public string Color { get; set; }

        public bool IsDefault { get; set; }
    }

    public class CalendarWithItems
    {
        public CalendarWithItems(Office365CalendarData calendarData, CalendarItem[] items)
        {
            CalendarData = calendarData;
            Items = items;
        }

        public Office365CalendarData CalendarData { get; }

        public CalendarItem[] Items { get; }
    }

    /// <summary>The mailbox's time zone, as a system time zone id.</summary>
    public class Office365TimeZone
    {
        public string TimeZone { get; set; }
    }

    public static class Office365DefaultCalendarColor
    {
        /// <summary>The ARGB colour of a calendar without one of its own.</summary>
        public static int Get()
        {
            return unchecked((int)0xFF0078D4);
        }
    }
}
