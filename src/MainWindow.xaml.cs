/*
 * Connects the main window to its view model and to the application-wide messenger. The
 * constructor registers handlers that open each dialog as a modal child of this window, with the
 * message's data as the dialog's DataContext. It then creates the view model and listens to its
 * property changes. The batch import and blot update windows are kept in fields so that their
 * close messages can close the instance that is open. The settings and about boxes open from click
 * handlers, and the window's closing event args are passed on to the view model.
 */
using System.ComponentModel;
using System.Windows;
using Galtevik.View;
using Galtevik.ViewModel;

namespace Galtevik
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        MainWindowVM _vm;
        BatchImportWindow _batchImportWindow;
        BlotUpdateWindow _blotUpdateWindow;

        public MainWindow()
        {
            // This must run first so that named elements such as authorTB exist before the view
            // model can ask for focus.
            InitializeComponent();

            // The view models read the dialog results as soon as NotifyColleagues returns, so each
            // dialog is shown modally.
            App.Messenger.Register<object>("Display author dialog", ShowAuthorDialog);
            App.Messenger.Register<object>("Display activation dialog", ShowActivationDialog);
            App.Messenger.Register<object>("Display batch import dialog", ShowBatchImportDialog);
            App.Messenger.Register<object>("Display blot update dialog", ShowBlotUpdateDialog);
            App.Messenger.Register<object>("Display strip subset dialog", ShowStripSubsetDialog);
            App.Messenger.Register<object>("Display not saved dialog", ShowNotSavedDialog);
            // Close messages carry no data, so they use the parameterless Register.
            App.Messenger.Register("Close batch import dialog", CloseBatchImportDialog);
            App.Messenger.Register("Close blot update dialog", CloseBlotUpdateDialog);

            _vm = new MainWindowVM();
            _vm.PropertyChanged += OnViewModelPropertyChanged;
            DataContext = _vm;
        }

        void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change to true moves the focus; setting FocusAuthor back to false does
            // nothing here.
            if (e.PropertyName == "FocusAuthor" && _vm.FocusAuthor)
            {
                authorTB.Focus();
            }
        }

        void ShowDialog(Window dialog, object data)
        {
            // With this window as Owner, the dialog stays above it and minimizes with it.
            dialog.Owner = this;
            dialog.DataContext = data;
            // ShowDialog blocks until the dialog closes, so the NotifyColleagues call that sent
            // the message returns only after that.
            dialog.ShowDialog();
        }

        void ShowAuthorDialog(object data)
        {
            ShowDialog(new AuthorWindow(), data);
        }

        void ShowActivationDialog(object data)
        {
            ShowDialog(new ActivationWindow(), data);
        }

        void ShowBatchImportDialog(object data)
        {
            // Each message creates a fresh window and overwrites the field, so the close handler
            // acts on the latest one.
            _batchImportWindow = new BatchImportWindow();
            ShowDialog(_batchImportWindow, data);
        }

        void ShowBlotUpdateDialog(object data)
        {
            _blotUpdateWindow = new BlotUpdateWindow();
            ShowDialog(_blotUpdateWindow, data);
        }

        void ShowStripSubsetDialog(object data)
        {
            ShowDialog(new StripSubsetWindow(), data);
        }

        void ShowNotSavedDialog(object data)
        {
            ShowDialog(new NotSavedWindow(), data);
        }

        void CloseBatchImportDialog()
        {
            // Closing a modal window ends its pending ShowDialog call in ShowDialog above.
            _batchImportWindow.Close();
        }

        void CloseBlotUpdateDialog()
        {
            _blotUpdateWindow.Close();
        }

        /// <summary>
        /// OK submits the pending settings; Cancel or closing the window drops them.
        /// </summary>
        void SettingsClick(object sender, RoutedEventArgs e)
        {
            var settingsWindow = new SettingsWindow() { Owner = this, DataContext = _vm.SettingsVM };
            // ShowDialog returns null when the window is closed without a DialogResult, and that
            // is handled like Cancel.
            if (settingsWindow.ShowDialog() == true)
            {
                _vm.SettingsVM.SubmitCommand.Execute(null);
            }
            else
            {
                _vm.SettingsVM.ResetCommand.Execute(null);
            }
        }

        void AboutClick(object sender, RoutedEventArgs e)
        {
            // The about box reads the engine version from its DataContext when it loads.
            new AboutBox(this) { DataContext = _vm }.ShowDialog();
        }

        void ProtocolFocus(object sender, RoutedEventArgs e)
        {
            _vm.FocusedArea = FocusedArea.protocol;
        }

        void ResultsFocus(object sender, RoutedEventArgs e)
        {
            _vm.FocusedArea = FocusedArea.results;
        }

        void WindowClosing(object sender, CancelEventArgs e)
        {
            _vm.Closing(e);
        }
    }
}
