namespace ClientPlugins.Timelines.ExchangeCalendar
{
	/// <summary>
	/// The source type name, one with ExchangeCalendarLoaderPluginConstants', and the translation
	/// keys of the calendar's names and description.
	/// </summary>
	public static class Constants
	{
		public const string SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
		public const string ManicTimeDesktopOffice365CalendarShortName = "Plugin.Office365Calendar.ShortName";
		public const string ManicTimeDesktopOffice365CalendarName = "Plugin.Office365Calendar.Name";
		public const string ManicTimeDesktopConnectTimelineDescription = "Plugin.Office365Calendar.ConnectTimelineDescription";
	}
}
