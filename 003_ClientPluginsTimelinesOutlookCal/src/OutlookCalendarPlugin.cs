/*
 * Registers the Outlook calendar timeline type and source type with the host registries. All the
 * work happens in the constructor. It sets up display names that are translated on demand, a
 * factory for new timelines and one for their entities. It also registers the day view loader, the
 * add-timeline view model factory and the activity fetcher, which arrive through dependency
 * injection.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.OutlookCalendar;

/// <summary>
/// Plugin that imports activities from an Outlook calendar.
/// </summary>
[Plugin]
public class OutlookCalendarPlugin
{
	/// <summary>
	/// Translation key that supplies the display name for both the timeline type and the source
	/// type.
	/// </summary>
	internal const string SourceName = "ManicTime.Plugin.OutlookCalendar.Name";
	/// <summary>
	/// The name of the source type for items from the Outlook Calendar plugin.
	/// </summary>
	public const string SourceTypeName = "ManicTime/OutlookCalendar";

	/// <summary>
	/// The name of the timeline type for items from the Outlook Calendar plugin.
	/// </summary>
	public const string TimelineTypeName = "ManicTime/OutlookCalendar";

	public OutlookCalendarPlugin(
		ITranslator translator,
		ITimelineTypeRegistry timelineTypeRegistry,
		ISourceTypeRegistry sourceTypeRegistry,
		PluginContext pluginContext,
		OutlookCalendarDayViewLoader loader,
		Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
		OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
	{
		// The display name is passed as a delegate, so the translation is looked up when the name
		// is needed rather than once at registration. The type is marked as allowing multiple
		// instances.
		var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(SourceName))
			.WithAllowMultipleInstances(true);
		timelineTypeRegistry.RegisterTimeline(timelineType);
		// Each new timeline gets these fixed strings as its nongeneric and generic type names, and
		// takes its display name from the type's default.
		timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName,
			() => new OutlookCalendarTimeline(timelineType, "timeline-key", "timeline-name", timeline => timeline.TimelineType.GetDefaultDisplayName()));
		// Entities on this timeline type are created as SingleGroupActivity.
		timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName, () => new SingleGroupActivity());
		// SourceTypeName and TimelineTypeName hold the same string, but each is registered in its
		// own registry.
		sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(SourceName),
			SourceType.SourceTypeGroups.ManicTimeCalendars));
		// The loader, view model factory and fetcher below are all keyed by SourceTypeName, so
		// they must match the source type registered above.
		sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
		// The factory is a delegate, so each call asks the container for a new view model.
		sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddOutlookCalendarSourceTimelineViewModel);
		sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, outlookCalendarActivityFetcher);
	}
}
