/*
 * Backs the single and last page of the wizard that creates or edits an Outlook calendar timeline.
 * OnViewLoaded copies the title and category flag from the timeline being edited, if any, and
 * lists all Outlook calendar folders, checking those the timeline already shows; a failure to list
 * them is logged and kept in Error. When the wizard moves on, CanMoveToNextPage writes the checked
 * folders, the title and the flag into a timeline and adds it to or updates it in the wizard
 * state. The page refuses to move on, with a message, while no calendar is checked.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private const string NameTranslationKey = "ManicTime.Plugin.OutlookCalendar.Name";

        private readonly ITimelineFactory _timelineFactory;

        private string _title;

        /// <summary>
        /// True by default, so a new timeline uses categories unless the user unchecks the option.
        /// </summary>
        private bool _useCategories = true;

        /// <summary>
        /// Starts empty so SetEditedTimeline finds no checked rows, rather than null, if the folder
        /// list never loads.
        /// </summary>
        private OutlookCalendarModelItem[] _calendarList = Array.Empty<OutlookCalendarModelItem>();

        private Exception _error;

        public string Title
        {
            get => _title;
            set
            {
                // Each setter raises PropertyChanged only on a real change; CalendarList compares
                // by reference, so assigning a new array always raises it.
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

        public Exception Error
        {
            get => _error;
            set
            {
                if (_error == value)
                    return;
                _error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory)
        {
            _timelineFactory = timelineFactory;
            // Both start as the translated plugin name; OnViewLoaded later replaces Title with the
            // edited timeline's DisplayName.
            Name = Translation.Current[NameTranslationKey];
            Title = Translation.Current[NameTranslationKey];
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            // Null when the wizard creates a new timeline, in which case the title and flag keep
            // their current values.
            var editedTimeline = (OutlookCalendarTimeline)State.EditedTimeline;
            if (editedTimeline != null)
            {
                Title = editedTimeline.DisplayName;
                UseCategories = editedTimeline.UseCategories;
            }

            try
            {
                // Error is cleared before each load so an earlier failure does not stay shown
                // after a successful reload; on failure CalendarList keeps its previous value.
                Error = null;
                // A folder is checked when any calendar of the edited timeline has an
                // OutlookCalendarId equal to the folder's Id; for a new timeline nothing is
                // checked.
                CalendarList = OutlookCalendarImporter.GetAllCalendarFolders()
                    .Select(folder => new OutlookCalendarModelItem
                    {
                        OutlookCalendarFolder = folder,
                        IsChecked = editedTimeline != null && editedTimeline.OutlookCalendars.Any(c => c.OutlookCalendarId == folder.Id)
                    })
                    .ToArray();
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                Error = e;
            }
        }

        public override Task<bool> CanMoveToNextPage()
        {
            return Task.FromResult(SetEditedTimeline());
        }

        private bool SetEditedTimeline()
        {
            // Only the checked rows count; with none checked the user sees the message and the
            // page does not move on.
            var selectedFolders = CalendarList.Where(c => c.IsChecked).Select(c => c.OutlookCalendarFolder).ToArray();
            if (!selectedFolders.Any())
            {
                ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current[NameTranslationKey],
                    Translation.Current["ManicTime.Plugin.OutlookCalendar.SelectCalendars"], MessageButtons.Ok);
                return false;
            }

            // The edited timeline is changed in place when there is one; otherwise a new one is
            // made from the factory with the plugin's type name.
            var timeline = (OutlookCalendarTimeline)State.EditedTimeline
                ?? (OutlookCalendarTimeline)_timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.TimelineTypeName);
            // An empty or null title falls back to the translated plugin name.
            timeline.DisplayName = String.IsNullOrEmpty(Title) ? Translation.Current[NameTranslationKey] : Title;
            timeline.UseCategories = UseCategories;
            // The calendar list is rebuilt from the checked folders, so colours the timeline's
            // calendars had before are not carried over; each gets a colour from
            // RandomColorGenerator given the folder's name.
            timeline.OutlookCalendars = selectedFolders.Select(folder => new OutlookCalendar
            {
                Name = folder.Name,
                OutlookCalendarId = folder.Id,
                Color = RandomColorGenerator.GetRandomColor(folder.Name)
            }).ToList();

            // Whether the wizard state adds or updates follows the same null test as the choice of
            // timeline above.
            if (State.EditedTimeline == null)
                State.AddTimeline(timeline);
            else
                State.UpdateTimeline(timeline);
            return true;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // No page follows this one, which IsLastPage also states.
            return null;
        }

        public override bool IsLastPage => true;
    }
}
