// Stand-in for the host application's wizard and view side (not the real host): the add/edit-timeline
// wizard pages, their commands and messages, translations and help topics.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Client.Views
{
    public interface ITimelineFactory
    {
        Timeline Create(string typeName, string genericTypeName);
    }

    /// <summary>What the add/edit-timeline wizard works on: the timeline being edited, and what its pages add or change.</summary>
    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public List<Timeline> AddedTimelines { get; } = new();
        public List<Timeline> UpdatedTimelines { get; } = new();

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);

        public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
    }

    /// <summary>A page of a wizard, bound to its view.</summary>
    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public event Action<MessageButtons> CloseRequested;

        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public TState State { get; set; }
        public Window WindowHost { get; set; }
        public bool IsRefreshing { get; set; }
        public bool ShowCancelButton { get; set; }
        public abstract bool IsLastPage { get; }

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract Task<bool> CanMoveToNextPage();

        public abstract WizardModel<TState> GetNextPage();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons result) => CloseRequested?.Invoke(result);

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Finkit.ManicTime.Client.Main.Views
{
    public class ViewControl : UserControl
    {
    }

    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    public static class ViewHelper
    {
        public static void ShowMessage(Window owner, string title, string text, MessageButtons buttons) =>
            MessageBox.Show(owner, text, title, buttons == MessageButtons.Ok ? MessageBoxButton.OK : MessageBoxButton.OKCancel);

        public static void ShowError(Window owner, Exception error) =>
            MessageBox.Show(owner, error.Message, error.GetType().Name, MessageBoxButton.OK, MessageBoxImage.Error);
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand(Action execute) : ICommand
    {
        private bool canExecute;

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

        bool ICommand.CanExecute(object parameter) => CanExecute;

        public void Execute(object parameter) => execute();
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>The host's texts (its language tables are not here: each text reads as its key).</summary>
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;
    }
}

namespace Finkit.ManicTime.Common
{
    /// <summary>Names of the host's help pages.</summary>
    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = nameof(HelpAddExchangeTimeline);
        public const string AuthenticationIssues = nameof(AuthenticationIssues);
        public const string HelpAddGoogleTimeline = nameof(HelpAddGoogleTimeline);
    }
}
