#nullable enable
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using Microsoft.Identity.Client;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly Office365Credentials _credentials;
    private readonly Office365CalendarService _calendarService;
    private readonly IPE _iIpe;
    private readonly GlobalAppSettings _globalAppSettings;

    public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
        Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE iIpe,
        GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _credentials = credentials;
        _calendarService = office365CalenderService;
        _iIpe = iIpe;
        _globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
        DefaultNodeBehavior defaultNodeBehavior)
    {
        // the start and end time of the first/last day are adjusted to match the DayStartShift
        var startTime = startDate.Days().ToExclusiveDateTimeOffset().Add(_globalAppSettings.DayStartShift.ToTimeSpan());
        // endDate is inclusive, so the range ends at the start of the day after it, moved by the
        // same shift as the start.
        var endTime = (endDate + 1).Days().ToExclusiveDateTimeOffset().Add(_globalAppSettings.DayStartShift.ToTimeSpan());

        // Blocks on the async fetch through Task.Run, so the awaited work runs on the thread pool
        // and not on the caller's context.
        var activities = Task.Run(() => CalendarQueryHandler.ConfigureAndFetchCalendarData(
                (ExchangeCalendarTimeline)timeline, _calendarService, _credentials, startTime, endTime,
                () => _timelineEntityFactory.Create<Group>(timeline),
                () => _timelineEntityFactory.Create<Activity>(timeline), _iIpe, _globalAppSettings))
            .Result;

        // Ensure every activity is exclusive by trimming overlaps
        activities.Sort((a, b) => a.StartTime.CompareTo(b.StartTime));
        // After sorting by start time, each activity is clipped to the start of any later-starting
        // activity that begins before it ends. For example, 9:00-10:00 followed by 9:30-11:00
        // becomes 9:00-9:30. An activity that lies wholly inside another keeps its own times, and
        // the outer one is clipped.
        for (var i = 0; i < activities.Count; i++)
        {
            for (var j = i + 1; j < activities.Count; j++)
                if (activities[i].EndTime > activities[j].StartTime)
                    activities[i].EndTime = activities[j].StartTime;
        }
        
        // The fetch and the trim run on the first enumeration, not when Enumerate is called.
        foreach (var activity in activities)
            yield return activity;
    }
}
