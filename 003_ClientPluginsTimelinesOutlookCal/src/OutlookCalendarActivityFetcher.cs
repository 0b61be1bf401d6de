/*
 * Supplies a timeline's calendar activities one day at a time, newest day first. Enumerate reads
 * the day start shift once, then walks each date from endDate back to startDate, asks
 * OutlookCalendarImporter for that shifted day's events, and yields them ordered by end time,
 * latest first. Because it is an iterator, no events are fetched until the caller enumerates, and
 * stopping early skips the older days.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Plugins.Attributes;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // The cast throws if the timeline passed in is not an OutlookCalendarTimeline.
            var outlookTimeline = (OutlookCalendarTimeline) timeline;
            
            var dayStartShift = _globalAppSettings.GetSnapshot(null, true).GetDayStartShift();

            // Both ends are inclusive; when startDate is greater than endDate the loop body never
            // runs and nothing is yielded.
            for (var date = endDate; date >= startDate; date--)
            {
                // The two factories create Group and Activity entities tied to this timeline for
                // the importer to fill.
                var activities = OutlookCalendarImporter.GetEvents(outlookTimeline.OutlookCalendars, outlookTimeline.UseCategories,
                    () => _timelineEntityFactory.Create<Group>(outlookTimeline),
                    () => _timelineEntityFactory.Create<Activity>(outlookTimeline),
                    WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartShift),
                    WindowsDayStartShiftHelper.AsEndDateTime(date, dayStartShift),
                    dayStartShift);

                foreach (var activity in activities.OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
