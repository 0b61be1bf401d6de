using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.OutlookCalendar;

/// <summary>
/// Plugin that imports activities from an Outlook calendar.
/// </summary>
[Plugin]
public class OutlookCalendarPlugin
{
	/// <summary>
	/// A localization key for the plugin's display name rather than the text itself, unlike the two
	/// public type-name constants below.
	/// </summary>
	private const string SourceName = "ManicTime.Plugin.OutlookCalendar.Name";
	/// <summary>
	/// The name of the source type for items from the Outlook Calendar plugin.
	/// </summary>
	public const string SourceTypeName = "ManicTime/OutlookCalendar";

	/// <summary>
	/// The name of the timeline type for items from the Outlook Calendar plugin.
	/// </summary>
	public const string TimelineTypeName = "ManicTime/OutlookCalendar";
}
