using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

/// <summary>
/// Represents an Outlook calendar folder model item.
/// </summary>
public class OutlookCalendarModelItem : INotifyPropertyChanged
{
    private bool _isChecked;

    /// <summary>
    /// Gets or sets whether the calendar folder is checked.
    /// </summary>
    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // Raises PropertyChanged only on a real change, which avoids redundant binding updates
            // when the same value is set again.
            if (_isChecked != value)
            {
                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }
    }

    private OutlookCalendarFolder _OutlookCalendarFolder;

    /// <summary>
    /// Gets or sets the calendar folder.
    /// </summary>
    public OutlookCalendarFolder OutlookCalendarFolder
    {
        get => _OutlookCalendarFolder;
        set
        {
            // Reference comparison unless OutlookCalendarFolder overrides equality, so an equal
            // but distinct instance still raises the event.
            if (_OutlookCalendarFolder != value)
            {
                _OutlookCalendarFolder = value;
                OnPropertyChanged(nameof(OutlookCalendarFolder));
            }
        }
    }

    protected void OnPropertyChanged (string propertyName)
    {
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }
    
    /// <summary>
    /// The empty delegate keeps PropertyChanged non-null, so OnPropertyChanged can invoke it
    /// without a subscriber check.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged = delegate {};
}
