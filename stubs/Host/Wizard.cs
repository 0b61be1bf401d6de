// Stand-in for the host's wizard framework (WPF): the base of the add-timeline pages, their state,
// commands, translations and messages. WPF doesn't run here; this only lets the pages build.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Client.Main.Views
{
    /// <summary>The base of the host's views.</summary>
    public class ViewControl : UserControl
    {
    }

    /// <summary>One page of a wizard.</summary>
    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        private bool isRefreshing;
        private bool showCancelButton;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; set; }

        public string HelpTopic { get; set; }

        public TState State { get; set; }

        /// <summary>The window that shows the page.</summary>
        public object WindowHost { get; set; }

        public bool IsRefreshing
        {
            get => isRefreshing;
            set
            {
                isRefreshing = value;
                OnPropertyChanged(nameof(IsRefreshing));
            }
        }

        public bool ShowCancelButton
        {
            get => showCancelButton;
            set
            {
                showCancelButton = value;
                OnPropertyChanged(nameof(ShowCancelButton));
            }
        }

        public abstract bool IsLastPage { get; }

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract Task<bool> CanMoveToNextPage();

        public abstract WizardModel<TState> GetNextPage();

        protected virtual void OnCancel()
        {
        }

        /// <summary>Asks the host to close the wizard; the host would close it.</summary>
        protected void OnCloseRequested(MessageButtons result)
        {
        }

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public static class ViewHelper
    {
        /// <summary>Shows the error on the window, or clears it for null.</summary>
        public static void ShowError(object windowHost, Exception error)
        {
            if (error != null)
                MessageBox.Show(error.Message);
        }
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public enum MessageButtons
    {
        Ok,
        Cancel,
    }

    public static class WindowExtensions
    {
        public static void ShowMessage(this Window window, string text, string title, MessageButtons buttons)
        {
            MessageBox.Show(window, text, title);
        }
    }

    /// <summary>Help topics on the host's web site.</summary>
    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }

    /// <summary>The timeline editor wizard's state: the edited timeline, and what the page adds or changes, which the host would store.</summary>
    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }

        public void AddTimeline(Timeline timeline)
        {
        }

        public void UpdateTimeline(Timeline timeline)
        {
        }
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand : ICommand
    {
        private readonly Action execute;
        private bool canExecute = true;

        public DelegateCommand(Action execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute
        {
            get => canExecute;
            set
            {
                canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        bool ICommand.CanExecute(object parameter) => canExecute;

        public void Execute(object parameter) => execute();
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>The host's translations; here every key reads as itself.</summary>
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;
    }

    public static class Labels
    {
        public const string TimelineType_ExchangeCalendar = nameof(TimelineType_ExchangeCalendar);
        public const string AddExchangeCalendarTimelineTypeName = nameof(AddExchangeCalendarTimelineTypeName);
        public const string ExchangeCalendarTimeLineShortTitle = nameof(ExchangeCalendarTimeLineShortTitle);
        public const string ExchangeCalendarNoCalendarSelectedWarning = nameof(ExchangeCalendarNoCalendarSelectedWarning);
        public const string InformationTitle = nameof(InformationTitle);
    }

    public static class WizardPage
    {
        public const string AddGoogleTimelineWizardPage = nameof(AddGoogleTimelineWizardPage);
        public const string AddGoogleCalendarAccountWizardPage = nameof(AddGoogleCalendarAccountWizardPage);
    }

    public static class TranslationKeys
    {
        public const string PleaseSelectAtLeastOneCalendar = nameof(PleaseSelectAtLeastOneCalendar);
    }
}
