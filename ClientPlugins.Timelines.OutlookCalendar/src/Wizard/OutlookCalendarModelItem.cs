/*
 * Wraps an Outlook calendar folder with a checked flag so the wizard can bind a selectable list.
 * Both setters return early when nothing changes, so PropertyChanged fires only on a real change.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        #region Private Fields

        private bool _isChecked;
        private OutlookCalendarFolder _outlookCalendarFolder;

        #endregion

        #region Public Properties

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value)
                    return;
                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        public OutlookCalendarFolder OutlookCalendarFolder
        {
            get => _outlookCalendarFolder;
            set
            {
                // Compares references, not contents, so assigning a different but equal folder
                // object still raises the notification.
                if (ReferenceEquals(_outlookCalendarFolder, value))
                    return;
                _outlookCalendarFolder = value;
                OnPropertyChanged(nameof(OutlookCalendarFolder));
            }
        }

        #endregion

        #region Event Declarations

        /// <summary>
        /// The empty delegate means the event always has at least one handler, so OnPropertyChanged
        /// can invoke it without a null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        #endregion

        #region Protected Methods

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
