/*
 * The constructor does all the work: the host runs it once and passes in the dependencies. It
 * registers the timeline type, its factories and the source type with its loader, wizard and
 * fetcher. Each one is keyed by GoogleCalendarTimeline.SourceTypeName, which is how the registries
 * tie them together.
 */
using System;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Registers the calendar timeline type, its entity factories and the source type with its day
    /// view loader, add-timeline wizard and activity fetcher.
    /// </summary>
    [Plugin]
    public class GoogleCalendarPlugin
    {
        /// <summary>
        /// These are translation keys, not display text; the lambdas below look them up each time a
        /// name or description is needed.
        /// </summary>
        private const string GoogleCalendarName = "Plugin.GoogleCalendar.Name";
        private const string GoogleCalendarDescription = "Plugin.GoogleCalendar.Description";

        public GoogleCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            GoogleCalendarDayViewLoader loader,
            Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
            GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
        {
            // Allowing multiple instances lets a user add several timelines of this type.
            var timelineType = new TimelineType(pluginContext.Spec, GoogleCalendarTimeline.SourceTypeName,
                    () => translator.GetTranslation(GoogleCalendarName))
                .WithAllowMultipleInstances(true);
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Each call builds a new timeline with these fixed key and name strings, and its
            // display name comes from the type's default display name.
            timelineTypeRegistry.RegisterTimelineFactory(GoogleCalendarTimeline.SourceTypeName,
                () => new GoogleCalendarTimeline(timelineType, "timeline-key", "timeline-name",
                    timeline => timeline.TimelineType.GetDefaultDisplayName()));
            // Entities of this source type are created as SingleGroupActivity.
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(GoogleCalendarTimeline.SourceTypeName, () => new SingleGroupActivity());
            // The source type is listed in the ManicTimeCalendars group, and its description is
            // translated lazily like its name.
            sourceTypeRegistry.RegisterSourceType(new SourceType(GoogleCalendarTimeline.SourceTypeName, () => translator.GetTranslation(GoogleCalendarName),
                    SourceType.SourceTypeGroups.ManicTimeCalendars)
                .WithHelpTopic(WebTopics.HelpAddGoogleTimeline)
                .WithGetDescription(() => translator.GetTranslation(GoogleCalendarDescription)));
            sourceTypeRegistry.RegisterDayViewLoader(GoogleCalendarTimeline.SourceTypeName, loader);
            // A factory rather than one instance, so each wizard run gets a new view model.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(GoogleCalendarTimeline.SourceTypeName, createAddGoogleCalendarTimelineViewModel);
            sourceTypeRegistry.RegisterActivityFetcher(GoogleCalendarTimeline.SourceTypeName, googleCalendarActivityFetcher);
        }
    }
}
