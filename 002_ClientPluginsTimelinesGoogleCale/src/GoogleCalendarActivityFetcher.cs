/*
 * Supplies calendar activities for a timeline by walking days from endDate back to startDate,
 * fetching each day's events through GoogleCalendarImporter and yielding them newest first. Each
 * day's window is offset by the app's day start shift, and groups and activities are created
 * through the entity factory for the given timeline.
 */
using System.Diagnostics.CodeAnalysis;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GoogleCalendarImporter googleCalendarImporter;
    private readonly GlobalAppSettings globalAppSettings;

    public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
        GoogleCalendarImporter googleCalendarImporter,
        GlobalAppSettings globalAppSettings)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.googleCalendarImporter = googleCalendarImporter;
        this.globalAppSettings = globalAppSettings;
    }

    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Compatibility")]
    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, ManicTimeGrammar.DefaultNodeBehavior defaultNodeBehavior)
    {
        // The shift is read once, so every day in one enumeration uses the same value.
        var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

        // Counts downward, e.g. endDate 12 and startDate 10 visit 12, 11, 10; if startDate exceeds
        // endDate nothing is yielded.
        for (var date = endDate; date >= startDate; date--)
        {
            // The casts require a GoogleCalendarTimeline; any other Timeline throws
            // InvalidCastException.
            Activity[] activities = googleCalendarImporter
                .GetEvents(((GoogleCalendarTimeline)timeline).TimelineKey,
                    createGroup: () => timelineEntityFactory.Create<Group>(timeline),
                    createActivity: () => timelineEntityFactory.Create<Activity>(timeline),
                    ((GoogleCalendarTimeline)timeline).CalendarsToShow,
                    from: date.AsStartDateTime((TimeSpan)dayStartShift),
                    to: date.AsEndDateTime((TimeSpan)dayStartShift));

            // Sorting by descending end time keeps the newest-first order inside each day; since
            // this is an iterator, a day is only fetched when the caller reaches it.
            foreach (var activity in activities.OrderByDescending(a => a.EndTime))
            {
                yield return activity;
            }
        }
    }
}
