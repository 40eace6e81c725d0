/*
 * Backs a modal dialog editing a StripSubset. OK sets its Confirmed flag and then closes with a
 * true result, while Cancel closes with false and leaves the flag unchanged.
 */
using System.Windows;
using System.Windows.Controls;

using Galtevik.ViewModel;

namespace Galtevik.View
{
    /// <summary>
    /// Interaction logic for StripSubsetWindow.xaml
    /// </summary>
    public partial class StripSubsetWindow : Window
    {
        public StripSubsetWindow()
        {
            InitializeComponent();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            (this.DataContext as StripSubset).Confirmed = true;
            // Confirmed is set first because assigning DialogResult closes the window and returns
            // control from ShowDialog.
            this.DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
