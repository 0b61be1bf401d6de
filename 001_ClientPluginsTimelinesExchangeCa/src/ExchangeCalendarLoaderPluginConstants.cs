/*
 * Identifier strings for registration, where the source type and timeline type share one value.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public class ExchangeCalendarLoaderPluginConstants
	{
		public const string SourceTypeName = "ManicTime/ExchangeCalendar";
		public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
	}
}
