/*
 * GetCalendarEventsAsync is the entry point. It reads the whole calendar list once, then handles
 * the requested calendar ids one after another, each with its own paged event query. A calendar's
 * colour comes from its own background colour, or else from its colour id looked up in the table
 * that GetColorsAsync returns. ToLocalTime turns each event's start and end into DateTimeOffsets
 * on the local clock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar
{
    /// <summary>
    /// Reads the user's calendar list, the calendar colours and the calendars' events through the
    /// Calendar v3 client, following the next-page tokens.
    /// </summary>
    public static class GoogleApiService
    {
        /// <summary>The calendar colours by colour id.</summary>
        public static async Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService service)
        {
            // Colors.Calendar maps a colour id to its definition; callers pass this map into
            // GetCalendarEventsAsync.
            var colors = await service.Colors.Get().ExecuteAsync().ConfigureAwait(false);
            return colors.Calendar;
        }

        public static async Task<CalendarList> GetCalendarListAsync(CalendarService service)
        {
            var entries = new List<CalendarListEntry>();
            // A null token asks for the first page, and the loop stops when a page has no
            // NextPageToken. A page whose Items is null adds nothing.
            string pageToken = null;
            do
            {
                var request = service.CalendarList.List();
                request.PageToken = pageToken;
                var page = await request.ExecuteAsync().ConfigureAwait(false);
                entries.AddRange(page.Items ?? new List<CalendarListEntry>());
                pageToken = page.NextPageToken;
            } while (pageToken != null);

            return new CalendarList { Items = entries };
        }

        /// <summary>
        /// One group for each calendar, with the calendar's title and colour, holding its events
        /// that overlap the window, recurring ones as their occurrences. Times are on this
        /// machine's clock; an all-day event runs from its first date's midnight to its end date's.
        /// </summary>
        public static async Task<CalendarEventGroup[]> GetCalendarEventsAsync(CalendarService service, DateTime from, DateTime to,
            string[] calendarIds, IDictionary<string, ColorDefinition> colors)
        {
            // The list is read once per call and reused for every calendar id.
            var calendarList = await GetCalendarListAsync(service).ConfigureAwait(false);
            var groups = new List<CalendarEventGroup>();
            // A null calendarIds gives an empty array.
            foreach (var calendarId in calendarIds ?? new string[0])
            {
                // An id missing from the list still gets a group: its title falls back to the id
                // and its colour to 0.
                var entry = calendarList.Items.FirstOrDefault(c => c.Id == calendarId);
                // The colours table is only read when the entry has no background colour but has a
                // colour id.
                var color = entry?.BackgroundColor ?? (entry?.ColorId != null && colors.TryGetValue(entry.ColorId, out var definition) ? definition.Background : null);
                groups.Add(new CalendarEventGroup
                {
                    Id = calendarId,
                    Title = entry?.Summary ?? calendarId,
                    Color = color != null ? ColorHelper.ToRgb(color) : 0,
                    CalendarEvents = await GetEventsAsync(service, calendarId, from, to).ConfigureAwait(false)
                });
            }

            return groups.ToArray();
        }

        private static async Task<CalendarEvent[]> GetEventsAsync(CalendarService service, string calendarId, DateTime from, DateTime to)
        {
            var events = new List<CalendarEvent>();
            string pageToken = null;
            do
            {
                var request = service.Events.List(calendarId);
                // A DateTime that is not UTC takes the local offset; the API filters on TimeMin
                // against each event's end and on TimeMax against its start, so overlapping events
                // are included.
                request.TimeMin = new DateTimeOffset(from);
                request.TimeMax = new DateTimeOffset(to);
                // SingleEvents makes the API expand recurring events into their single
                // occurrences.
                request.SingleEvents = true;
                request.PageToken = pageToken;
                var page = await request.ExecuteAsync().ConfigureAwait(false);
                events.AddRange((page.Items ?? new List<Event>()).Select(e => new CalendarEvent
                {
                    Id = e.Id,
                    Summary = e.Summary,
                    Location = e.Location,
                    Description = e.Description,
                    IsAllDay = e.Start.Date != null,
                    StartTime = ToLocalTime(e.Start),
                    EndTime = ToLocalTime(e.End)
                }));
                pageToken = page.NextPageToken;
            } while (pageToken != null);

            return events.ToArray();
        }

        private static DateTimeOffset ToLocalTime(EventDateTime time)
        {
            // A date must be exactly yyyy-MM-dd and becomes local midnight. A timed value is
            // parsed with its own offset and then moved to local time, so "...T09:00:00Z" on a
            // UTC+02:00 machine gives 11:00+02:00.
            return time.Date != null
                ? new DateTimeOffset(DateTime.ParseExact(time.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture))
                : DateTimeOffset.Parse(time.DateTimeRaw, CultureInfo.InvariantCulture).ToLocalTime();
        }
    }
}
