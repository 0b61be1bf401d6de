/*
 * Loads calendar timelines for the day view on a background work item, so results reach the caller
 * only through the completion callback. Each timeline is loaded separately through the importer.
 * The callback is called once per timeline with a one-entry dictionary that holds either the
 * loaded activities or a null result with the exception. Only the dictionary's keys are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GoogleCalendarImporter googleCalendarImporter;

        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // Returns at once; all loading and every callback call run on the queued work item's
            // thread.
            ThreadHelper.QueueUserWorkItem(delegate
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        // A failure for one timeline is reported for that timeline alone, and the
                        // loop moves on to the next one.
                        try
                        {
                            onLoadComplete(new[] { timeline }.ToDictionary(t => t,
                                t =>
                                {
                                    // A timeline that is not a GoogleCalendarTimeline throws on
                                    // this cast, and the catch below reports it as null with the
                                    // exception.
                                    var timelineKey = ((GoogleCalendarTimeline)t).TimelineKey;
                                    var calendarsToShow = ((GoogleCalendarTimeline)t).CalendarsToShow;
                                    return new DayViewLoadResult(
                                        googleCalendarImporter
                                            .GetEvents(timelineKey, () => timelineEntityFactory.Create<Group>(timeline),
                                                () => timelineEntityFactory.Create<Activity>(timeline), calendarsToShow,
                                                fromLocalTime, toLocalTime),
                                        new Folder[0],
                                        null);
                                }),
                                null);
                        }
                        catch (Exception ex)
                        {
                            // An exception thrown by the success callback also lands here, so the
                            // callback is then called again for the same timeline with null.
                            onLoadComplete(new[] { timeline }.ToDictionary(t => t, t => (DayViewLoadResult)null), ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Every key is reported as null here, including any already passed to the
                    // callback.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult)null), ex);
                }
            });
        }
    }
}
