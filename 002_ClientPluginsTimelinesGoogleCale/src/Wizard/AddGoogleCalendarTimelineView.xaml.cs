namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// Interaction logic for AddGoogleCalendarTimelineView.xaml
    /// </summary>
    public partial class AddGoogleCalendarTimelineView
    {
        public AddGoogleCalendarTimelineView()
        {
            // Must run before anything touches AuthorizeBtn, since the button only exists once the
            // XAML is loaded.
            InitializeComponent();
        }
    }
}
