/*
 * Code-behind for a dialog that stores the user's choice in a NotSavedVM data context, when one is
 * set, and returns that choice as the dialog result. The dialog also closes itself when the
 * messenger broadcasts "Close not saved dialog".
 */
namespace Galtevik.View
{
    using System.Windows;
    using Galtevik.ViewModel;

    /// <summary>
    /// Interaction logic for NotSavedWindow.xaml
    /// </summary>
    public partial class NotSavedWindow : Window
    {
        public NotSavedWindow()
        {
         this.InitializeComponent();
         // Each instance registers, so other code can close the open dialog by message.
         App.Messenger.Register("Close not saved dialog", () => this.Close());
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
         if (this.DataContext is NotSavedVM)
         {
          (this.DataContext as NotSavedVM).Proceed = false;
         }

         // Setting DialogResult on a modal window closes it, so this path needs no Close call.
         this.DialogResult = false;
        }

        private void ContinueClick(object sender, RoutedEventArgs e)
        {
         if (this.DataContext is NotSavedVM)
         {
          (this.DataContext as NotSavedVM).Proceed = true;
         }

         this.DialogResult = true;
         this.Close();
        }
    }
}
