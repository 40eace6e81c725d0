using System.Windows;
using TaskDialogInterop;

namespace Galtevik.View
{
    /// <summary>
    /// Shows a message box; owner and caption may be null.
    /// </summary>
    public static class TaskDialogLocalizedWrapper
    {
        /// <summary>
        /// An information message with an OK button.
        /// </summary>
        public static TaskDialogSimpleResult ShowMessage(Window owner, string text)
        {
            return ShowMessage(owner, text, null, TaskDialogCommonButtons.OK, VistaTaskDialogIcon.Information);
        }

        public static TaskDialogSimpleResult ShowMessage(Window owner, string text, string caption, TaskDialogCommonButtons buttons)
        {
            return ShowMessage(owner, text, caption, buttons, VistaTaskDialogIcon.None);
        }

        /// <summary>
        /// Returns the button pressed.
        /// </summary>
        public static TaskDialogSimpleResult ShowMessage(Window owner, string text, string caption, TaskDialogCommonButtons buttons, VistaTaskDialogIcon icon)
        {
            return TaskDialog.ShowMessage(owner, text, caption, buttons, icon);
        }
    }
}
