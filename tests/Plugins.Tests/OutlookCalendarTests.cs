/*
 * Tests the Outlook calendar plugin. Start configures the part with a timeline host bound to a
 * PluginRegistry and creates the plugin class, which fills the registry. The tests check what gets
 * registered, that a timeline which cannot reach Outlook is reported with an error, how
 * OutlookGroups picks a group by category, and the bounds of the Outlook colour table.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Tests;

public class OutlookCalendarTests
{
    private readonly PluginRegistry registry = new();

    /// <summary>The part joined as the host joins it: its configurator, then its [Plugin] class.</summary>
    private ServiceProvider Start()
    {
        var provider = Parts.Configure(new OutlookCalendarPluginServiceConfigurator(), services =>
        {
            Parts.AddTimelineHost(services, registry, new GlobalAppSettings(Path.GetTempPath()));
            Parts.AddFactory<AddOutlookCalendarSourceTimelineViewModel>(services);
        });
        ActivatorUtilities.CreateInstance<OutlookCalendarPlugin>(provider, new PluginContext("ClientPlugins.Timelines.OutlookCalendar", "", ""));
        return provider;
    }

    [Fact]
    public void The_plugin_registers_its_timeline_type_source_type_loader_fetcher_and_page()
    {
        Start();

        var timeline = registry.Create(OutlookCalendarPlugin.TimelineTypeName, "Work");

        Assert.IsType<OutlookCalendarTimeline>(timeline);
        // The entity factory registered for this timeline type makes SingleGroupActivity when an
        // Activity is asked for.
        Assert.IsType<SingleGroupActivity>(registry.Create<Activity>(timeline));
        Assert.IsType<OutlookCalendarDayViewLoader>(registry.DayViewLoaders[OutlookCalendarPlugin.SourceTypeName]);
        Assert.IsType<OutlookCalendarActivityFetcher>(registry.ActivityFetchers[OutlookCalendarPlugin.SourceTypeName]);
        Assert.True(registry.AddTimelineViewModelFactories.ContainsKey(OutlookCalendarPlugin.SourceTypeName));
        // A new timeline starts with categories in use.
        Assert.True(((OutlookCalendarTimeline)timeline).UseCategories);
    }

    [Fact]
    public void The_loader_reports_a_timeline_that_cannot_reach_outlook_alone_with_its_exception()
    {
        Start();
        var timeline = registry.Create(OutlookCalendarPlugin.TimelineTypeName, "Work");
        var reports = new List<(Dictionary<Timeline, DayViewLoadResult> Results, Exception Error)>();
        using var done = new ManualResetEventSlim();

        // No Outlook is reachable here, so the single callback carries an exception along with a
        // result dictionary.
        registry.DayViewLoaders[OutlookCalendarPlugin.SourceTypeName].BeginLoad(new Dictionary<Timeline, object> { { timeline, null! } },
            new DateTime(2026, 12, 16), new DateTime(2026, 12, 17), (results, error) =>
            {
                reports.Add((results, error));
                done.Set();
            });

        // A 10 s limit on the wait, so the test cannot hang if the callback never comes.
        Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
        var report = Assert.Single(reports);
        Assert.NotNull(report.Error);
        // The failed timeline is still a key in the results, with a null value.
        Assert.Null(Assert.Single(report.Results, r => r.Key == timeline).Value);
    }

    private static Group Group(string name) => new() { DisplayName = name };

    [Fact]
    public void Groups_are_found_by_the_first_category_and_fall_back_to_the_calendar_default()
    {
        // The collection initializer adds the two category groups.
        var groups = new OutlookGroups { Group("Work"), Group("Travel") };
        // Before a default group is set, GetGroup throws, even for "Work", which is in the
        // collection.
        Assert.Throws<Exception>(() => groups.GetGroup("Work"));

        var first = Group("Calendar A");
        var second = Group("Calendar B");
        groups.SetDefaultGroup(first);
        // The second default replaces the first inside the collection. Work, Travel and Calendar B
        // remain, which is the count of 3.
        groups.SetDefaultGroup(second);

        // Only the first category of a comma-separated list is used.
        Assert.Equal("Travel", groups.GetGroup("Travel, Work").DisplayName);
        Assert.Same(second, groups.GetGroup("Personal"));
        Assert.Same(second, groups.GetGroup(""));
        // "work" does not match "Work", so the match is case-sensitive and falls back to the
        // default.
        Assert.Same(second, groups.GetGroup("work"));
        Assert.DoesNotContain(first, groups);
        Assert.Equal(3, groups.Count);
    }

    [Fact]
    public void The_outlook_colour_table_holds_indexes_0_to_25()
    {
        // The table holds indexes 0 through 25. Any index outside that range, such as 26 or -1,
        // throws ArgumentOutOfRangeException.
        Assert.Equal(0xFFFFFF, OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(0xAB8300, OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
    }
}
