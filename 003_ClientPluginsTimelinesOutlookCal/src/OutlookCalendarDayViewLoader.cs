/*
 * Loads calendar events for the day view away from the calling thread. BeginLoad queues one work
 * item that handles each requested timeline in turn, fetching events for the whole fromLocalTime
 * to toLocalTime range through OutlookCalendarImporter and reporting each timeline through its own
 * onLoadComplete call. The callback can therefore fire several times for one load, from the queued
 * work item, and BeginLoad returns before any of that work runs.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            var outlookTimeline = (OutlookCalendarTimeline) timeline;

                            // Each result holds the events, an empty folder array and null, and
                            // the exception argument is null on success. The day start shift is
                            // read again for every timeline.
                            onLoadComplete(new[] { timeline }.ToDictionary(
                                a => a,
                                a => new DayViewLoadResult(OutlookCalendarImporter.GetEvents(outlookTimeline.OutlookCalendars, outlookTimeline.UseCategories,
                                        () => _timelineEntityFactory.Create<Group>(outlookTimeline),
                                        () => _timelineEntityFactory.Create<Activity>(outlookTimeline),
                                        fromLocalTime, toLocalTime, _globalAppSettings.GetSnapshot(null, true).GetDayStartShift()),
                                        new Folder[0], null)),
                                null);
                        }
                        catch (Exception e)
                        {
                            // A failing timeline is logged and reported with a null result and its
                            // exception, and the loop then goes on to the remaining timelines.
                            ApplicationLog.WriteError(e);
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Reached only for errors outside the per-timeline handling; every requested
                    // timeline is then reported with a null result and the same exception.
                    ApplicationLog.WriteError(e);
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
                }
            });
        }
    }
}
