/*
 * Fills and saves the one page of the add or edit timeline wizard for Outlook calendars.
 * OnViewLoaded copies the title and UseCategories from State.EditedTimeline, which is null when
 * adding. It then lists every folder OutlookCalendarImporter returns, checking the ones the
 * timeline already has. When the wizard asks to move on, CanMoveToNextPage runs TryFinish on the
 * UI dispatcher. TryFinish refuses if nothing is checked; otherwise it creates or reuses the
 * timeline, replaces its calendars and hands it to State to add or update. A null GetNextPage
 * together with IsLastPage makes this page the last.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

/// <summary>
/// Single, final wizard page that lists Outlook's calendar folders and writes the chosen calendars,
/// the title and UseCategories onto a new or edited OutlookCalendarTimeline.
/// </summary>
public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory _timelineFactory;
    private string _title;
    /// <summary>
    /// New timelines use categories by default; OnViewLoaded overwrites this with an edited
    /// timeline's value.
    /// </summary>
    private bool _useCategories = true;
    private Exception _error;
    private OutlookCalendarModelItem[] _calendarList;

    public string Title
    {
        get => _title;
        set
        {
            if (_title == value)
                return;
            _title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    public bool UseCategories
    {
        get => _useCategories;
        set
        {
            if (_useCategories == value)
                return;
            _useCategories = value;
            OnPropertyChanged(nameof(UseCategories));
        }
    }

    public Exception Error
    {
        get => _error;
        // Each new value, null included, goes to ViewHelper.ShowError before the change notice;
        // setting the same exception again shows nothing.
        set
        {
            if (_error == value)
                return;
            _error = value;
            ViewHelper.ShowError(WindowHost, _error);
            OnPropertyChanged(nameof(Error));
        }
    }

    public OutlookCalendarModelItem[] CalendarList
    {
        get => _calendarList;
        set
        {
            if (_calendarList == value)
                return;
            _calendarList = value;
            OnPropertyChanged(nameof(CalendarList));
        }
    }

    public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory)
    {
        _timelineFactory = timelineFactory;
        // The page name and the title both start as the translated source name.
        Name = Translation.Current[OutlookCalendarPlugin.SourceName];
        Title = Translation.Current[OutlookCalendarPlugin.SourceName];
    }

    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);
        // The cast throws InvalidCastException if the edited timeline is of another type.
        var timeline = (OutlookCalendarTimeline)State.EditedTimeline;
        if (timeline != null)
        {
            // An empty display name falls back to the translated source name.
            Title = string.IsNullOrEmpty(timeline.DisplayName) ? Translation.Current[OutlookCalendarPlugin.SourceName] : timeline.DisplayName;
            UseCategories = timeline.UseCategories;
        }

        try
        {
            // Calendars the edited timeline already shows start out checked.
            CalendarList = OutlookCalendarImporter.GetAllCalendarFolders()
                .Select(folder => new OutlookCalendarModelItem
                {
                    OutlookCalendarFolder = folder,
                    IsChecked = timeline != null && timeline.OutlookCalendars.Any(c => c.OutlookCalendarId == folder.Id)
                })
                .ToArray();
        }
        catch (Exception e)
        {
            // If listing fails, CalendarList stays as it was, null on a first load, and TryFinish
            // then treats it as empty and refuses.
            ApplicationLog.WriteError(e);
            Error = e;
        }
    }

    /// <summary>
    /// TryFinish is queued on a pool thread, which blocks in Dispatcher.Invoke until the UI thread
    /// has run it.
    /// </summary>
    public override Task<bool> CanMoveToNextPage()
    {
        // Finishing reads bound properties, so it runs on the UI thread.
        return Task.Run(() => Application.Current.Dispatcher.Invoke(TryFinish));
    }

    private bool TryFinish()
    {
        // A null list counts as empty.
        var selectedFolders = (CalendarList ?? new OutlookCalendarModelItem[0]).Where(x => x.IsChecked).Select(x => x.OutlookCalendarFolder).ToArray();
        // At least one calendar must be checked; the wizard stays on this page otherwise.
        if (!selectedFolders.Any())
        {
            Error = new ArgumentException(TranslationKeys.PleaseSelectAtLeastOneCalendar);
            return false;
        }
        // A successful pass clears the earlier error.
        Error = null;

        // A new timeline is created under TimelineTypeName with the current title, while an edited
        // one is changed in place.
        var timeline = State.EditedTimeline == null
            ? (OutlookCalendarTimeline)_timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, Title)
            : (OutlookCalendarTimeline)State.EditedTimeline;
        // Set on both paths, so an edited timeline also ends up with this source type name.
        timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
        timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current[OutlookCalendarPlugin.SourceName] : Title;
        timeline.UseCategories = UseCategories;
        // A calendar that was already chosen keeps its color; a new one gets one of its own.
        var previousCalendars = timeline.OutlookCalendars;
        // The list is replaced as a whole, in the order of the checked folders.
        timeline.OutlookCalendars = selectedFolders.Select(folder => new OutlookCalendar
        {
            Name = folder.Name,
            OutlookCalendarId = folder.Id,
            Color = previousCalendars.FirstOrDefault(c => c.OutlookCalendarId == folder.Id)?.Color ?? RandomColorGenerator.GetRandomColor(folder.Name)
        }).ToList();

        // State is told to add or update depending on whether a timeline was being edited.
        if (State.EditedTimeline == null)
            State.AddTimeline(timeline);
        else
            State.UpdateTimeline(timeline);

        return true;
    }

    /// <summary>
    /// There is no page after this one.
    /// </summary>
    public override WizardModel<TimelineEditorWizardState> GetNextPage()
    {
        return null;
    }

    public override bool IsLastPage => true;
}
