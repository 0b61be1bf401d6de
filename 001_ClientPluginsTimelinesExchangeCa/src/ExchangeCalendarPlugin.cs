/*
 * Registers the Exchange calendar plugin with the host, and all of this setup happens in the
 * constructor. It declares a timeline type that allows several instances and tells the registry
 * how to create these timelines and their SingleGroupActivity entities. It then registers a source
 * type in the calendars group, along with the day view loader, the add-timeline wizard factory and
 * the activity fetcher, which the host looks up by the source type name.
 */
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using System;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Groups;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	[Plugin]
	public class ExchangeCalendarPlugin
	{
		private const string ManicTimeDesktopExchangeCalendarName = "ManicTime.Plugin.ExchangeCalendar.Name";

		public ExchangeCalendarPlugin(
			Finkit.ManicTime.Plugins.ITranslator translator,
			Finkit.ManicTime.Plugins.Timelines.ITimelineTypeRegistry timelineTypeRegistry,
			ISourceTypeRegistry sourceTypeRegistry,
			PluginContext pluginContext,
			ExchangeCalendarDayViewLoader loader,
			Func<ClientPlugins.Timelines.ExchangeCalendar.Wizard.AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
			ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
		{
			// Names are translated through delegates, so the displayed text is resolved when the
			// host asks for it rather than at registration.
			var timelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
					() => translator.GetTranslation(Constants.ManicTimeDesktopOffice365CalendarShortName))
				.WithAllowMultipleInstances(true);
			timelineTypeRegistry.RegisterTimeline(timelineType);
			// New timelines start with placeholder key and name values, and their display name is
			// the timeline type's default.
			timelineTypeRegistry.RegisterTimelineFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
				() =>
					new ExchangeCalendarTimeline(timelineType, "timeline-key", "timeline-name",
						timeline => timeline.TimelineType.GetDefaultDisplayName()));
			timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());
			sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.SourceTypeName, () => translator.GetTranslation(Constants.ManicTimeDesktopOffice365CalendarName),
				SourceType.SourceTypeGroups.ManicTimeCalendars)
				.WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
				.WithIcon32Path("icon32/exchange.ico")
				.WithGetDescription(
					() => translator.GetTranslation(Constants.ManicTimeDesktopConnectTimelineDescription)));
			// These three registrations are keyed by the source type name, which is the same
			// string as the timeline type name.
			sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.SourceTypeName, loader);
			sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.SourceTypeName, createAddExchangeCalendarSourceTimelineViewModel);
			sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.SourceTypeName, exchangeCalendarActivityFetcher);
		}
	}
}
