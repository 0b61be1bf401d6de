/*
 * Tests the Exchange calendar plugin against the local calendar servers that CalendarServers
 * starts. The part is configured with a timeline host bound to a PluginRegistry and app settings,
 * and creating the plugin class registers the loader and fetcher for its source type in that
 * registry. Timelines are built as the wizard stores them. Each test loads Day through the day
 * view loader or the activity fetcher and compares the result with WorkEvents, converted from
 * Tokyo hours to this machine's zone.
 */
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Tests;

public class ExchangeCalendarTests
{
    /// <summary>
    /// Events are given in Tokyo hours, so the expected local times follow whatever zone the test
    /// machine runs in.
    /// </summary>
    private static readonly TimeZoneInfo Tokyo = TimeZoneInfo.FindSystemTimeZoneById("Tokyo Standard Time");
    private static readonly DateTime Day = new(2026, 12, 16);
    // The data file's work calendar: its timed events, with their Tokyo hours from the start of Day.
    private static readonly (string Id, string Name, int From, int To)[] WorkEvents =
        [("w1", "Sync (Room 2) [Red, Blue]", 18, 19), ("w2", "Review", 20, 23), ("w3", "Call", 21, 22), ("w4", "Tomorrow", 34, 35)];
    private readonly PluginRegistry registry = new();
    /// <summary>
    /// A new settings object per test, so a day-start shift set in one test does not reach the
    /// others.
    /// </summary>
    private readonly GlobalAppSettings settings = new(Path.GetTempPath());

    public ExchangeCalendarTests()
    {
        CalendarServers.EnsureStarted();
        var provider = Parts.Configure(new ExchangeCalendarPluginServiceConfigurator(), services =>
        {
            Parts.AddTimelineHost(services, registry, settings);
            Parts.AddFactory<AddExchangeCalendarSourceTimelineViewModel>(services);
        });
        ActivatorUtilities.CreateInstance<ExchangeCalendarPlugin>(provider, new PluginContext("ClientPlugins.Timelines.ExchangeCalendar", "", ""));
    }

    /// <summary>A timeline as the wizard stores it: a token valid for long, and the chosen calendars.</summary>
    private ExchangeCalendarTimeline Timeline(params string[] selectedCalendars)
    {
        var timeline = (ExchangeCalendarTimeline)registry.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, "Office 365");
        timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
        timeline.AccessToken = "token";
        timeline.ValidUntilUtc = "2099-01-01T00:00:00Z";
        // An empty token cache; together with the far-off ValidUntilUtc, the stored access token
        // is used as it is.
        timeline.SerializedTokenCache = [];
        timeline.SelectedCalendars = selectedCalendars;
        return timeline;
    }

    /// <summary>
    /// Tokyo is UTC+9, so on a UTC machine Local(18) is 09:00 on Day and Local(34) is 01:00 on the
    /// next day.
    /// </summary>
    private static DateTime Local(int hour) => TimeZoneInfo.ConvertTime(Day.AddHours(hour), Tokyo, TimeZoneInfo.Local);

    /// <summary>The work events that fall on the local day, on this machine's clock and clipped to the day, as the parts give them.</summary>
    private static (string Id, string Name, DateTime Start, DateTime End)[] WorkEventsOn(DateTime day) =>
        WorkEvents.Where(e => Local(e.To) > day && Local(e.From) < day.AddDays(1))
            .Select(e => (e.Id, e.Name, Local(e.From) > day ? Local(e.From) : day, Local(e.To) < day.AddDays(1) ? Local(e.To) : day.AddDays(1)))
            .ToArray();

    private static (string, string, DateTime, DateTime)[] Shown(IEnumerable<Activity> activities) =>
        activities.Select(a => (a.SourceId, a.DisplayName, a.StartTime, a.EndTime)).ToArray();

    private DayViewLoadResult LoadDay(Timeline timeline)
    {
        var results = new List<(Dictionary<Timeline, DayViewLoadResult> Results, Exception Error)>();
        using var done = new ManualResetEventSlim();
        // from and to are both Day, yet the holiday below still spans a whole day.
        registry.DayViewLoaders[ExchangeCalendarLoaderPluginConstants.SourceTypeName].BeginLoad(
            new Dictionary<Timeline, object> { { timeline, null! } }, Day, Day, (loaded, error) =>
            {
                results.Add((loaded, error));
                done.Set();
            });
        // The callback may run on another thread; the wait fails the test if it never comes within
        // 30 s.
        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
        var report = Assert.Single(results);
        Assert.Null(report.Error);
        // The result is looked up by the timeline instance that was passed in.
        return report.Results[timeline];
    }

    private Activity[] Fetch(Timeline timeline, DateTime day) =>
        registry.ActivityFetchers[ExchangeCalendarLoaderPluginConstants.SourceTypeName]
            .Enumerate(timeline, DateOnly.FromDateTime(day).DayNumber, DateOnly.FromDateTime(day).DayNumber, "", DefaultNodeBehavior.Include).ToArray();

    [Fact]
    public void The_day_view_shows_the_selected_calendars_events_of_the_day_in_their_groups()
    {
        var timeline = Timeline("work", "home");

        var result = LoadDay(timeline);

        Assert.Empty(result.Folders);
        // Work events come first, then the whole-day holiday from the home calendar. The
        // overlapping w2 and w3 both keep their full times here, unlike in the fetch below.
        Assert.Equal([.. WorkEventsOn(Day), ("h1", "Holiday", Day, Day.AddDays(1))], Shown(result.Activities));
        // Work events share one group (colour 0xFF8000) and are active; the home holiday is
        // inactive.
        Assert.All(result.Activities.SkipLast(1), a => Assert.Equal(("Work", 0xFF8000, true), (a.Group.DisplayName, a.Group.Color, a.IsActive)));
        Assert.Equal(("Home", false), (result.Activities[^1].Group.DisplayName, result.Activities[^1].IsActive));
        Assert.All(result.Activities, a => Assert.IsType<SingleGroupActivity>(a));
        // The loader leaves the timeline's timestamp unset.
        Assert.Null(timeline.Timestamp);
    }

    [Fact]
    public void The_fetch_trims_overlaps_so_an_event_inside_another_keeps_its_times()
    {
        // The local day of w3, which lies inside w2.
        var day = Local(21).Date;

        var activities = Fetch(Timeline("work"), day);

        var review = Assert.Single(activities, a => a.SourceId == "w2");
        // The enclosing w2 is cut off where w3 starts. Its part after w3 ends (Tokyo 22:00–23:00)
        // does not come back as a second activity, since w2 appears only once.
        Assert.Equal((Local(20) > day ? Local(20) : day, Local(21)), (review.StartTime, review.EndTime));
        var call = Assert.Single(activities, a => a.SourceId == "w3");
        Assert.Equal((Local(21), Local(22)), (call.StartTime, call.EndTime));
        Assert.All(activities, a => Assert.True(a.StartTime <= a.EndTime));
    }

    [Fact]
    public void The_day_start_shift_moves_the_day_view_and_the_fetch_window_forward()
    {
        // With a 4 h shift, Day runs from 04:00 to 04:00 the next morning. Both the loader and the
        // fetch use that window, and the whole-day holiday is clipped to it.
        settings.Set("day-start-shift", "04:00");
        var from = Day.AddHours(4);

        var loaded = LoadDay(Timeline("work", "home")).Activities;
        var fetched = Fetch(Timeline("home"), Day).Single();

        Assert.Equal([.. WorkEventsOn(from), ("h1", "Holiday", from, from.AddDays(1))], Shown(loaded));
        Assert.Equal((from, from.AddDays(1)), (fetched.StartTime, fetched.EndTime));
    }

    [Fact]
    public void The_legacy_path_asks_exchange_web_services_for_the_default_calendars_events_of_the_day()
    {
        var timeline = (ExchangeCalendarTimeline)registry.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, "Exchange");
        timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
        // No access token is set, only these two stored properties, so the loader takes the
        // Exchange Web Services path.
        timeline.Properties["b5a38e20-0e4a-4713-87ad-cdf58c08f89c:PropertyZ"] = "me@example.org";
        timeline.Properties["53fba0e0-030b-4df9-96a2-4ca154b9b6d3:PropertyX"] = "secret";

        var activities = LoadDay(timeline).Activities;

        // That path gives the same work events, all in the PrimaryCalendar group.
        Assert.Equal(WorkEventsOn(Day), Shown(activities));
        Assert.All(activities, a => Assert.Equal("PrimaryCalendar", a.Group.DisplayName));
    }

    [Fact]
    public void Without_selected_calendars_the_default_calendar_goes_into_the_primary_calendar_group()
    {
        // With no calendars selected, the default calendar's events go into PrimaryCalendar with
        // colour 0.
        var activities = LoadDay(Timeline()).Activities;

        Assert.Equal(WorkEventsOn(Day).Select(e => e.Id), activities.Select(a => a.SourceId));
        Assert.All(activities, a => Assert.Equal(("PrimaryCalendar", 0), (a.Group.DisplayName, a.Group.Color)));
    }
}
