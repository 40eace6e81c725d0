/*
 * Shows an error dialog whose text is looked up by code in the GodErrors resources, falling back
 * to a fixed text when no entry exists or the lookup throws. HandleError attaches the dialog to
 * the active window; HandleErrorWithoutOwner shows it with no owner.
 */
using System;
using System.Linq;
using System.Text;
using Galtevik.View;
using System.Windows;
using Galtevik.Resources;

namespace Galtevik.ViewModel
{
    public static class GodErrorHandler
    {
        public static void HandleError(string errorCode)
        {
            // This fallback text stays when the lookup throws or knows no such code.
            string errorText = "missing resources";
            try
            {
                errorText = GodErrors.ResourceManager.GetString(errorCode) ?? errorText;
            }
            catch(Exception)
            {

            }
            // The owner is the single active window, or null when no window is active.
            TaskDialogLocalizedWrapper.ShowMessage(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), errorText, AppErrorMessages.MessageBoxCaptionError,
                                                   TaskDialogInterop.TaskDialogCommonButtons.Ok, TaskDialogInterop.VistaTaskDialogIcon.Error);
        }

        public static void HandleErrorWithoutOwner(string errorCode)
        {
            string errorText = "missing resources";
            try
            {
                errorText = GodErrors.ResourceManager.GetString(errorCode) ?? errorText;
            }
            catch (Exception)
            {

            }
            // A null owner means the dialog is not tied to any window.
            TaskDialogLocalizedWrapper.ShowMessage(null, errorText, AppErrorMessages.MessageBoxCaptionError,
                                                   TaskDialogInterop.TaskDialogCommonButtons.Ok, TaskDialogInterop.VistaTaskDialogIcon.Error);
        }
    }
}
