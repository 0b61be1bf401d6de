/*
 * Loads Exchange calendar activities for the day view without blocking the caller. A queued work
 * item turns the requested local range into whole-day bounds, each moved by DayStartShift. It then
 * starts one task per timeline, and each task fetches through CalendarQueryHandler. Successful
 * results collect in one shared dictionary, and each success reports that dictionary through
 * onLoadComplete. A failure reports only its own timeline, mapped to null, together with the
 * exception.
 */
#nullable enable

using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;
using Microsoft.Identity.Client;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly Office365Credentials _credentials;
    private readonly Office365CalendarService _calendarService;
    private readonly IPE _iIpe;
    private readonly GlobalAppSettings _globalAppSettings;

    public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
        Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE iIpe,
        GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _credentials = credentials;
        _calendarService = office365CalenderService;
        _iIpe = iIpe;
        _globalAppSettings = globalAppSettings;
    }

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime,
        DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        ThreadHelper.QueueUserWorkItem(() =>
        {
            var startDate = ((DateTimeOffset) fromLocalTime).ToHighestPrecisionInterval().ToDateTimeOffset().ToDate();
            // Both bounds are moved forward by DayStartShift, as the fetcher moves them.
            var startTime = startDate.Add(_globalAppSettings.DayStartShift.ToTimeSpan());
            // ToNextDate moves the end to the following date, so the last requested day is covered
            // to its end rather than cut at toLocalTime.
            var endDate = ((DateTimeOffset) toLocalTime).ToHighestPrecisionInterval().ToDateTimeOffset().ToNextDate();
            var endTime = endDate.Add(_globalAppSettings.DayStartShift.ToTimeSpan());

            // All tasks share this dictionary, so each success callback gets the same growing
            // instance, holding every timeline finished so far and not just the newest.
            var dict = new Dictionary<Timeline, DayViewLoadResult>();
            foreach (var timeline in timelinesWithTimestamps.Keys)
            {
                // These tasks are not awaited, so the work item ends once they are started and the
                // timelines finish in any order.
                Task.Run(async () =>
                {
                    try
                    {
                        var data = await CalendarQueryHandler.ConfigureAndFetchCalendarData(
                            (ExchangeCalendarTimeline)timeline, _calendarService, _credentials, startTime, endTime,
                            () => _timelineEntityFactory.Create<Group>(timeline),
                            () => _timelineEntityFactory.Create<Activity>(timeline), _iIpe,
                            _globalAppSettings);

                        var activities = data.ToArray();
                        lock (dict)
                        {
                            dict.Add(timeline,
                                new DayViewLoadResult(activities, new Folder[0],
                                    null));
                            // The callback runs inside the lock, so two success callbacks never
                            // run at once and none sees a half-added entry.
                            onLoadComplete(dict, null);
                        }
                    }
                    catch (Exception ex)
                    {
                        // This callback runs outside the lock with a new one-entry dictionary, so
                        // it can overlap a success callback from another timeline.
                        onLoadComplete(new Dictionary<Timeline, DayViewLoadResult> { { timeline, null! } }, ex);
                    }
                });
            }
        });
    }
}
