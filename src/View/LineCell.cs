/*
 * Asks the user to confirm and then broadcasts a request to overturn or revert a line when its
 * cell is double-clicked. The line comes from the clicked element's DataContext and the strip from
 * the enclosing grid row's DataContext.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

namespace Galtevik.View
{
    public partial class LineCell : UserControl
    {
        public LineCell()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Acts only on double-clicks. Nothing happens unless both the line and the strip resolve
        /// to the expected model types.
        /// </summary>
        private void LineMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                FrameworkElement o = sender as FrameworkElement;
                if (o != null)
                {
                    DataGridRow row = ResultsTable.FindVisualParent<DataGridRow>(this);
                    if (row != null)
                    {
			Model.Line l = o.DataContext as Model.Line;
			Model.GStrip gs = row.DataContext as Model.GStrip;
			if (l != null && gs != null)
			{
			    // A clear OVERTURNED bit in Assignment means the line is active, so the dialog
			    // offers to overturn it; a set bit offers to revert it.
			    if ((l.Assignment & tl.exported.line.OVERTURNED) == 0)
			    {
				// The dialog's owner is the active window, or null when none is active. Only an OK
				// result sends the notification, carrying the strip and line as a two-element
				// array.
				if (TaskDialogLocalizedWrapper.ShowMessage(
				    Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
				    l.Name+": "+Galtevik.Resources.Resources.LineDisableMessage,
				    Galtevik.Resources.Resources.LineDisableConfirm, 
				    TaskDialogInterop.TaskDialogCommonButtons.OKCancel) == TaskDialogInterop.TaskDialogSimpleResult.OK)
				    App.Messenger.NotifyColleagues("GStrip line overturned", new object[] { gs, l });
			    }
			    else
			    {
				// Same confirmation flow as above, using the re-enable message and sending the
				// revert notification instead.
				if (TaskDialogLocalizedWrapper.ShowMessage(
				    Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
				    l.Name+": "+Galtevik.Resources.Resources.LineReenableMessage,
				    Galtevik.Resources.Resources.LineDisableConfirm, 
				    TaskDialogInterop.TaskDialogCommonButtons.OKCancel) == TaskDialogInterop.TaskDialogSimpleResult.OK)
				    App.Messenger.NotifyColleagues("GStrip line revert", new object[] { gs, l });
			    }
			}
                    }
                }
            }
        }
    }
}
