/*
 * Tests the Google Calendar plugin against the local calendar servers. Each test writes a stored
 * OAuth token into a temporary content folder, configures the part with a timeline host bound to a
 * PluginRegistry, and creates the plugin class, which registers the loader and fetcher. The tests
 * load days and compare them with Events, as EventsOn lays them out on this machine's clock. They
 * also check that a timeline that fails is reported on its own. Dispose deletes the content
 * folder.
 */
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Tests;

public class GoogleCalendarTests : IDisposable
{
    private static readonly DateTime Day = new(2026, 12, 16);
    // The data file's events of the Me and Team calendars, in their order: a timed event by its UTC
    // hours of Day, an all-day event by the local hours of its dates.
    private static readonly (string Calendar, string Name, double From, double To, bool AllDay)[] Events =
    [
        ("Me", "Dentist (Main St 1)", 8.5, 9.5, false), ("Me", "Late", 23, 25, false), ("Me", "Conference", -24, 48, true), ("Me", "Yesterday", -24, 0, true),
        ("Team", "Standup", 10, 10.25, false), ("Team", "Planning", 14, 15, false), ("Team", "Retro", 38, 39, false),
    ];
    private readonly string contentDir = Directory.CreateTempSubdirectory("google").FullName;
    private readonly PluginRegistry registry = new();

    public GoogleCalendarTests()
    {
        CalendarServers.EnsureStarted();
        // A stored token for the timeline key "gcal", which the sign-in reads without a browser.
        Directory.CreateDirectory(Path.Combine(contentDir, "Tokens"));
        // The file name is the type's full name, "-" and the key, which is how the Google
        // library's file data store names stored items. expires_in is 3,153,600,000 s (100 years
        // of 365 days), and IssuedUtc is now, so the token counts as fresh.
        File.WriteAllText(Path.Combine(contentDir, "Tokens", "Google.Apis.Auth.OAuth2.Responses.TokenResponse-gcal"),
            $$"""{ "access_token": "token", "token_type": "Bearer", "expires_in": 3153600000, "refresh_token": "refresh", "IssuedUtc": "{{DateTime.UtcNow:o}}" }""");
        var context = new PluginContext("ClientPlugins.Timelines.GoogleCalendar", "", contentDir);
        var provider = Parts.Configure(new GoogleCalendarPluginServiceConfigurator(context), services =>
        {
            Parts.AddTimelineHost(services, registry, new GlobalAppSettings(contentDir));
            Parts.AddFactory<AddGoogleCalendarTimelineViewModel>(services);
        });
        ActivatorUtilities.CreateInstance<GoogleCalendarPlugin>(provider, context);
    }

    private GoogleCalendarTimeline Timeline(params string[] calendarsToShow)
    {
        // GoogleCalendarTimeline has a static SourceTypeName, which hides the inherited instance
        // property, so the instance property is set through a cast to Timeline.
        var timeline = (GoogleCalendarTimeline)registry.Create(GoogleCalendarTimeline.SourceTypeName, "Google");
        ((Timeline)timeline).SourceTypeName = GoogleCalendarTimeline.SourceTypeName;
        // Must match the key in the token file name written above.
        timeline.TimelineKey = "gcal";
        timeline.CalendarsToShow = calendarsToShow;
        return timeline;
    }

    /// <summary>
    /// The calendars' events of the local day, as the parts give them: a timed event on this
    /// machine's clock, clipped to the day; an all-day event that spans the day as the whole day,
    /// inactive.
    /// </summary>
    private static (string Calendar, string Name, DateTime Start, DateTime End, bool IsActive)[] EventsOn(DateTime day, params string[] calendars)
    {
        // Timed events are given in UTC hours and shown in local time. All-day events use
        // Day.AddHours directly, as local dates.
        DateTime Utc(double hours) => DateTime.SpecifyKind(Day.AddHours(hours), DateTimeKind.Utc).ToLocalTime();
        var end = day.AddDays(1);
        return Events.Where(e => calendars.Contains(e.Calendar))
            .Where(e => e.AllDay ? Day.AddHours(e.From) <= day && Day.AddHours(e.To) >= end : Utc(e.To) > day && Utc(e.From) < end)
            .Select(e => e.AllDay
                ? (e.Calendar, e.Name, day, end, false)
                : (e.Calendar, e.Name, Utc(e.From) > day ? Utc(e.From) : day, Utc(e.To) < end ? Utc(e.To) : end, true))
            .ToArray();
    }

    private List<(Timeline Timeline, DayViewLoadResult Result, Exception Error)> LoadDay(params Timeline[] timelines)
    {
        var reports = new List<(Timeline, DayViewLoadResult, Exception)>();
        // One signal is expected per timeline, because each timeline is reported in its own
        // callback.
        using var done = new CountdownEvent(timelines.Length);
        registry.DayViewLoaders[GoogleCalendarTimeline.SourceTypeName].BeginLoad(timelines.ToDictionary(t => t, t => (object)null!),
            Day, Day.AddDays(1), (results, error) =>
            {
                // The lock is there because callbacks may come in at the same time. Each result is
                // tagged with the error of the callback that carried it.
                lock (reports)
                    reports.AddRange(results.Select(r => (r.Key, r.Value, error)));
                done.Signal();
            });
        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
        return reports;
    }

    [Fact]
    public void The_day_view_shows_the_chosen_calendars_events_clipped_to_the_day_in_their_groups()
    {
        var activities = Assert.Single(LoadDay(Timeline("me@example.org", "team"))).Result.Activities;

        Assert.Equal(EventsOn(Day, "Me", "Team"), activities.Select(a => (a.Group.DisplayName, a.DisplayName, a.StartTime, a.EndTime, a.IsActive)));
        Assert.All(activities, a => Assert.Equal(a.Group.DisplayName == "Me" ? 0xAC725E : 0xFF0000, a.Group.Color));
    }

    [Fact]
    public void The_fetch_gives_the_newest_day_first_and_within_a_day_the_latest_ending_first()
    {
        var activities = registry.ActivityFetchers[GoogleCalendarTimeline.SourceTypeName]
            .Enumerate(Timeline("me@example.org", "team"), DateOnly.FromDateTime(Day).DayNumber - 1, DateOnly.FromDateTime(Day).DayNumber, "", DefaultNodeBehavior.Include)
            .Select(a => (a.DisplayName, a.StartTime, a.EndTime)).ToArray();

        Assert.Equal(new[] { Day, Day.AddDays(-1) }.SelectMany(d => EventsOn(d, "Me", "Team").OrderByDescending(e => e.End).Select(e => (e.Name, e.Start, e.End))), activities);
    }

    [Fact]
    public void A_failing_timeline_is_reported_alone_with_its_exception()
    {
        var good = Timeline("team");
        // A calendar id the server does not know makes only this timeline fail.
        var failing = Timeline("no-such-calendar");

        var reports = LoadDay(good, failing);

        Assert.Equal(2, reports.Count);
        var goodReport = Assert.Single(reports, r => r.Timeline == good);
        Assert.Null(goodReport.Error);
        Assert.Equal(EventsOn(Day, "Team").Length, goodReport.Result.Activities.Length);
        var failedReport = Assert.Single(reports, r => r.Timeline == failing);
        Assert.NotNull(failedReport.Error);
        // The failed timeline's entry has a null result next to its exception, while the good one
        // still carries its activities.
        Assert.Null(failedReport.Result);
    }

    public void Dispose() => Directory.Delete(contentDir, true);
}
