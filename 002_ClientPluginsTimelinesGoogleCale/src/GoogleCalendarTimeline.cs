/*
 * Adds two settings to a timeline that otherwise behaves as the base Timeline, which receives
 * every constructor argument. The settings are a group colour and a list of calendars, and both
 * are kept in the inherited Properties store.
 */
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarTimeline(
    TimelineType timelineType,
    string typeName,
    string genericTypeName,
    Func<Timeline, string> getDefaultDisplayName
) : Timeline(timelineType, typeName, genericTypeName, getDefaultDisplayName)
{
    /// <summary>
    /// The name of both the source type and the timeline type.
    /// </summary>
    public const string SourceTypeName = "ManicTime/GoogleCalendar";

    /// <summary>
    /// nameof makes the property's own name the key it reads and writes, so renaming the property
    /// also renames its key.
    /// </summary>
    public int GroupColor
    {
        get { return GetPropertyValueOrDefault<int>(nameof(GroupColor)); }
        set { Properties[nameof(GroupColor)] = value; }
    }

    public string[]? CalendarsToShow
    {
        get { return GetPropertyValueOrDefault<string[]?>(nameof(CalendarsToShow)); }
        set { Properties[nameof(CalendarsToShow)] = value; }
    }
}
