/*
 * Code-behind for the wizard view; its constructor only builds the UI defined in the XAML through
 * InitializeComponent.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    /// <summary>
    /// Interaction logic for AddExchangeCalendarSourceTimelineView.xaml
    /// </summary>
    public partial class AddExchangeCalendarSourceTimelineView
    {
        public AddExchangeCalendarSourceTimelineView()
        {
            InitializeComponent();
        }
    }
}
