#nullable enable
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class CalendarQueryHandler
{
    /// <summary>
    /// Restores the credentials from the timeline when it holds a token, then returns the
    /// timeline's activities for the window, with the day-start shift from the settings and the
    /// host's decryption for the legacy path's password. Runs on the thread pool, since the
    /// importer blocks on its calls.
    /// </summary>
    public static Task<List<Activity>> ConfigureAndFetchCalendarData(ExchangeCalendarTimeline timeline,
        Office365CalendarService calendarService, Office365Credentials credentials, DateTimeOffset startTime,
        DateTimeOffset endTime, Func<Group> getNewGroup, Func<Activity> getNewActivity, IPE ipe,
        GlobalAppSettings globalAppSettings)
    {
        return Task.Run(() =>
        {
            if (timeline.AccessToken != null)
            {
                credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
            }

            return ExchangeCalendarImporter.GetEvents(timeline, getNewGroup, getNewActivity, startTime.LocalDateTime,
                endTime.LocalDateTime, calendarService, ipe.Decrypt, globalAppSettings.DayStartShift.ToTimeSpan()).ToList();
        });
    }
}
