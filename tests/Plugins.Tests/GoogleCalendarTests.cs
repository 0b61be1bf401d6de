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
    private readonly string contentDir = Directory.CreateTempSubdirectory("google").FullName;
    private readonly PluginRegistry registry = new();

    public GoogleCalendarTests()
    {
        CalendarServers.EnsureStarted();
        // A stored token for the timeline key "gcal", which the sign-in reads without a browser.
        Directory.CreateDirectory(Path.Combine(contentDir, "Tokens"));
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
        var timeline = (GoogleCalendarTimeline)registry.Create(GoogleCalendarTimeline.SourceTypeName, "Google");
        ((Timeline)timeline).SourceTypeName = GoogleCalendarTimeline.SourceTypeName;
        timeline.TimelineKey = "gcal";
        timeline.CalendarsToShow = calendarsToShow;
        return timeline;
    }

    private List<(Timeline Timeline, DayViewLoadResult Result, Exception Error)> LoadDay(params Timeline[] timelines)
    {
        var reports = new List<(Timeline, DayViewLoadResult, Exception)>();
        using var done = new CountdownEvent(timelines.Length);
        registry.DayViewLoaders[GoogleCalendarTimeline.SourceTypeName].BeginLoad(timelines.ToDictionary(t => t, t => (object)null!),
            Day, Day.AddDays(1), (results, error) =>
            {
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

        var dentist = Assert.Single(activities, a => a.DisplayName == "Dentist (Main St 1)");
        Assert.Equal((Day.AddHours(9.5) - TimeSpan.FromHours(1), Day.AddHours(10.5) - TimeSpan.FromHours(1)),
            (dentist.StartTime.ToUniversalTime(), dentist.EndTime.ToUniversalTime()));
        Assert.Equal(("Me", 0xAC725E), (dentist.Group.DisplayName, dentist.Group.Color));
        Assert.Equal(("Team", 0xFF0000), (activities.Single(a => a.DisplayName == "Standup").Group.DisplayName, activities.Single(a => a.DisplayName == "Standup").Group.Color));
        var late = Assert.Single(activities, a => a.DisplayName == "Late");
        Assert.Equal(Day.AddDays(1), late.EndTime);
        Assert.Equal(["Dentist (Main St 1)", "Late", "Conference", "Standup", "Planning"], activities.Select(a => a.DisplayName));
    }

    [Fact]
    public void An_all_day_event_shows_on_the_days_it_spans_as_the_whole_inactive_day()
    {
        var activities = Assert.Single(LoadDay(Timeline("me@example.org"))).Result.Activities;

        var conference = Assert.Single(activities, a => a.DisplayName == "Conference");
        Assert.Equal((Day, Day.AddDays(1), false), (conference.StartTime, conference.EndTime, conference.IsActive));
        Assert.DoesNotContain(activities, a => a.DisplayName == "Yesterday");
    }

    [Fact]
    public void The_fetch_gives_the_newest_day_first_and_within_a_day_the_latest_ending_first()
    {
        var activities = registry.ActivityFetchers[GoogleCalendarTimeline.SourceTypeName]
            .Enumerate(Timeline("me@example.org", "team"), DateOnly.FromDateTime(Day).DayNumber - 1, DateOnly.FromDateTime(Day).DayNumber, "", DefaultNodeBehavior.Include)
            .Select(a => (a.DisplayName, a.StartTime.Date)).ToArray();

        Assert.Equal([("Late", Day), ("Conference", Day), ("Planning", Day), ("Standup", Day), ("Dentist (Main St 1)", Day),
            ("Conference", Day.AddDays(-1)), ("Yesterday", Day.AddDays(-1))], activities);
    }

    [Fact]
    public void A_failing_timeline_is_reported_alone_with_its_exception()
    {
        var good = Timeline("team");
        var failing = Timeline("no-such-calendar");

        var reports = LoadDay(good, failing);

        Assert.Equal(2, reports.Count);
        var goodReport = Assert.Single(reports, r => r.Timeline == good);
        Assert.Null(goodReport.Error);
        Assert.Equal(2, goodReport.Result.Activities.Length);
        var failedReport = Assert.Single(reports, r => r.Timeline == failing);
        Assert.NotNull(failedReport.Error);
        Assert.Null(failedReport.Result);
    }

    public void Dispose() => Directory.Delete(contentDir, true);
}
