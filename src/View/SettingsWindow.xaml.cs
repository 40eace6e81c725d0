/*
 * Backs a modal settings dialog whose OK and Cancel buttons set DialogResult, which closes the
 * window. The labInfoTB text box is kept to a limited number of lines by both a key handler and a
 * paste handler. Any close, including one from OK or Cancel, is cancelled while the SettingsVM's
 * EnabledWhileCalibration is false.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Galtevik.ViewModel;
using System.Text.RegularExpressions;

namespace Galtevik.View
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();

            // Pasting is an attached data-object event, so it is hooked here rather than in XAML.
            DataObject.AddPastingHandler(labInfoTB, OnPaste);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// Enter is blocked only once LineCount exceeds 6: at 6 lines Enter still adds a seventh,
        /// and at 7 it is swallowed.
        /// </summary>
        void MultilineTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            // making sure that new lines are allowed only on 6 lines
            if (e.Key == Key.Return &&
                sender is TextBox && (sender as TextBox).LineCount > 6)
            {
                e.Handled = true;
            }

        }

        void OnPaste(object sender, DataObjectPastingEventArgs e)
        {   // making sure that when pasting, only 6 lines are allowed
            if (!e.SourceDataObject.GetDataPresent(DataFormats.Text, true))
            {
                return;
            }

            // Get the text from the clipboard.

            string paste = e.SourceDataObject.GetData(DataFormats.Text) as string;

            // Example: 5 existing lines plus a paste with 2 newline sequences gives 7 and is
            // allowed, while 3 newlines gives 8 and the paste is cancelled. Only
            // Environment.NewLine sequences are counted.
            if ((sender as TextBox).LineCount + Regex.Matches(paste, Environment.NewLine).Count > 7)
            {
                e.CancelCommand();
            }
        }

        private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!(DataContext as SettingsVM).EnabledWhileCalibration)
                e.Cancel = true;
        }
    }
}
