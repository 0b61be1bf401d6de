/*
 * Turns calendar events from the service into day-view activities for one time range. Each
 * calendar that comes back becomes a group built by the supplied factory, and each of its events
 * becomes an activity in that group. Timed events are clipped to the range. An all-day event is
 * kept only when it covers the range's shifted day, and it is then shown as inactive across the
 * whole range.
 */
using System;
using System.Linq;
using ManicTime.GoogleCalendar;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService googleCalendarService;
        private readonly GlobalAppSettings globalAppSettings;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService,
            GlobalAppSettings globalAppSettings)
        {
            this.googleCalendarService = googleCalendarService;
            this.globalAppSettings = globalAppSettings;
        }

        public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity,
            string[] calendarIds, DateTime from, DateTime to)
        {
            // Blocks on the asynchronous service call; a faulted task throws from here out to the
            // caller.
            var calendarEvents = googleCalendarService
                .GetCalendarEvents(timelineKey, from, to, calendarIds).Result;
            return calendarEvents.SelectMany(g =>
            {
                var group = createGroup();
                group.SourceId = g.Id;
                group.DisplayName = g.Title;
                group.DisplayKey = group.DisplayName;
                group.Color = g.Color;
                // The configured day-start shift is read again for each calendar.
                var shift = (TimeSpan)globalAppSettings.GetSnapshot(null, false).GetDayStartShift();
                return g.CalendarEvents
                    .Where(e =>
                    {
                        if (!e.IsAllDay)
                            return true;
                        // An all-day event is kept when it starts no later than the shifted start
                        // date of the range start and ends no earlier than the shifted start date
                        // of the range end.
                        return e.StartTime.DateTime.FromUnshiftedDateTime() <= from.AsStartDate(shift) &&
                               e.EndTime.DateTime.FromUnshiftedDateTime() >= to.AsStartDate(shift);
                    })
                    .Select(e =>
                    {
                        var activity = createActivity();
                        // Combines the created group's GroupId with the event id.
                        activity.SourceId = $"{group.GroupId}-{e.Id}";
                        activity.DisplayName = e.Summary + (string.IsNullOrEmpty(e.Location) ? "" : $" ({e.Location})");
                        activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(e.Description);
                        var description = e.Description;
                        activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
                        activity.Group = group;
                        if (!e.IsAllDay)
                        {
                            // Clips to the range: an event from 09:00 to 10:30 with a range of
                            // 10:00 to 18:00 gives 10:00 to 10:30.
                            activity.StartTime = from > e.StartTime.DateTime ? from : e.StartTime.DateTime;
                            activity.EndTime = to < e.EndTime.DateTime ? to : e.EndTime.DateTime;
                        }
                        else
                        {
                            activity.StartTime = from;
                            activity.EndTime = to;
                            // All-day events fill the whole requested range but are marked
                            // inactive.
                            activity.IsActive = false;
                        }

                        return activity;
                    });
            }).ToArray();
        }
    }
}
