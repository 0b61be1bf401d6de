/*
 * A bindable row for one calendar. Id, Name and CalendarColor are plain properties without change
 * notices, so the view only follows changes to IsChecked.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>A calendar in the wizard's list.</summary>
    public class Office365CalendarViewModelItem : INotifyPropertyChanged
    {
        private bool isChecked;

        public string Id { get; set; }

        public string Name { get; set; }

        public Color CalendarColor { get; set; }

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                // Setting the same value raises no PropertyChanged, so bindings are not refreshed
                // again for nothing.
                if (isChecked == value)
                {
                    return;
                }

                isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
