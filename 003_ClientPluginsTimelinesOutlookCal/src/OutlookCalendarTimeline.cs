using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar;

/// <summary>
/// A user timeline that is imported from Outlook calendars.
/// </summary>
public class OutlookCalendarTimeline : Timeline
{
    public List<OutlookCalendar> OutlookCalendars
    {
        get
        {
            // A missing list is created and stored back through the setter, so callers can add to
            // the returned list and the change lands in Properties.
            var value = GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars");
            if (value == null)
            {
                value = OutlookCalendars = new List<OutlookCalendar>();
            }

            return value;
        }
        // The list is stored by reference, so later edits to it change the stored settings too.
        set => Properties ["OutlookCalendars"] = value;
    }
    
    public bool UseCategories
    {
        // An unset value defaults to true, so timelines saved without this property use
        // categories.
        get => GetPropertyValueOrDefault<bool?>("UseCategories") ?? true;
        set => Properties["UseCategories"] = value;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="OutlookCalendarTimeline"/> class.
    /// </summary>
    /// <param name="timelineType">The type of the timeline.</param>
    /// <param name="typeName">The nongeneric type name for the timeline.</param>
    /// <param name="genericTypeName">The generic type name for the timeline.</param>
    /// <param name="getDefaultDisplayName">The function that returns default display name for a timeline.</param>
    public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
}
