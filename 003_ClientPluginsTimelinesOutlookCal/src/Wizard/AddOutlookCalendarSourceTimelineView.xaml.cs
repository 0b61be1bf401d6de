using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Plugins;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

/// <summary>
/// Represents add Outlook Calendar source timeline view.
/// </summary>
public partial class AddOutlookCalendarSourceTimelineView : ViewControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AddOutlookCalendarSourceTimelineView"/> class.
    /// </summary>
    public AddOutlookCalendarSourceTimelineView()
    {
        // Loads the XAML-defined content; named elements are null before this call.
        InitializeComponent();
    }
}
