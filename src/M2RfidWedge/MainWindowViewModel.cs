/*
 * Holds the content shown in the main window and switches it among four views, each built once in
 * the constructor around the same RfidViewModel. The navigation commands are created on first read
 * and set CurrentView, which raises a property-change notification so bound controls show the new
 * content. UpdateUiVisibility forwards only to the home and user views.
 */
using System.Windows.Input;

namespace M2RfidWedge
{
    internal class MainWindowViewModel : ViewModelBase
    {
        #region Fields
        /// <summary>
        /// Holds one of the four cached view objects below; it is typed as object so any of them
        /// can be assigned.
        /// </summary>
        private object _currentView;
        private ICommand _gotoHomeCommand;
        private ICommand _gotoUserCommand;
        private ICommand _gotoDataFormatCommand;
        private ICommand _gotoAboutCommand;

        /// <summary>
        /// Each view is created once and reused, so navigating back shows the same instance rather
        /// than a new one.
        /// </summary>
        private object _viewHome;
        private object _viewUser;
        private object _viewDataFormat;
        private object _viewAbout;
        #endregion

        #region Constructors
        public MainWindowViewModel(RfidViewModel rfidVM)
        {
            _viewHome       = new Views.Home(rfidVM);
            _viewUser       = new Views.User(rfidVM);
            _viewDataFormat = new Views.DataFormat(rfidVM);
            _viewAbout      = new Views.About(rfidVM);

            // Home is the view shown first.
            CurrentView = _viewHome;
        }
        #endregion  // End of Main Window View Model Constructors

        #region Public Methods
        /// <summary>
        /// The casts rely on the fields holding exactly these view types, as the constructor sets
        /// them.
        /// </summary>
        public void UpdateUiVisibility()
        {
            ((Views.Home)_viewHome).UpdateUiVisibility();
            ((Views.User)_viewUser).UpdateUiVisibility();
        }
        #endregion

        #region Public Properties
        public object CurrentView
        {
            get { return _currentView; }
            set
            {
                _currentView = value;
                // The name string must match the property name for bindings to refresh.
                OnPropertyChanged("CurrentView");
            }
        }
        #endregion

        #region DelegateCommands
        public ICommand GotoHomeCommand
        {
            // Each command is created on first read and cached, and its command parameter is
            // ignored.
            get { return _gotoHomeCommand ?? (_gotoHomeCommand = new RelayCommand(x => GotoHome())); }
        }
        public ICommand GotoUserCommand
        {
            get { return _gotoUserCommand ?? (_gotoUserCommand = new RelayCommand(x => GotoUser())); }
        }
        public ICommand GotoDataFormatCommand
        {
            get { return _gotoDataFormatCommand ?? (_gotoDataFormatCommand = new RelayCommand(x => GotoDataFormat())); }
        }
        public ICommand GotoAboutCommand
        {
            get { return _gotoAboutCommand ?? (_gotoAboutCommand = new RelayCommand(x => GotoAbout())); }
        }
        #endregion

        #region Methods

        private void GotoHome()
        {
            CurrentView = _viewHome;
        }
        private void GotoUser()
        {
            CurrentView = _viewUser;
        }
        private void GotoDataFormat()
        {
            CurrentView = _viewDataFormat;
        }
        private void GotoAbout()
        {
            CurrentView = _viewAbout;
        }
        #endregion
    }
}
