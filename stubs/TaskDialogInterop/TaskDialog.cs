// Stand-in for the TaskDialogInterop library (WPF task dialogs): its button, icon and result enums,
// and one call that shows a message, done with a WPF MessageBox.
using System.Windows;

namespace TaskDialogInterop
{
	public enum TaskDialogCommonButtons { Ok, OK = Ok, OKCancel, Close, YesNo, YesNoCancel }

	public enum TaskDialogSimpleResult { None, OK, Cancel, Yes, No, Close }

	public enum VistaTaskDialogIcon { None, Information, Warning, Error }

	public static class TaskDialog
	{
		/// <summary>
		/// Shows the text with the given buttons and icon, owned by owner when it is not null, and
		/// returns the button pressed.
		/// </summary>
		public static TaskDialogSimpleResult ShowMessage(Window owner, string text, string caption, TaskDialogCommonButtons buttons, VistaTaskDialogIcon icon)
		{
			MessageBoxButton button = MessageBoxButton.OK;
			if (buttons == TaskDialogCommonButtons.OKCancel)
				button = MessageBoxButton.OKCancel;
			else if (buttons == TaskDialogCommonButtons.YesNo)
				button = MessageBoxButton.YesNo;
			else if (buttons == TaskDialogCommonButtons.YesNoCancel)
				button = MessageBoxButton.YesNoCancel;

			MessageBoxImage image = MessageBoxImage.None;
			if (icon == VistaTaskDialogIcon.Information)
				image = MessageBoxImage.Information;
			else if (icon == VistaTaskDialogIcon.Warning)
				image = MessageBoxImage.Warning;
			else if (icon == VistaTaskDialogIcon.Error)
				image = MessageBoxImage.Error;

			MessageBoxResult result = owner != null
				? MessageBox.Show(owner, text, caption ?? string.Empty, button, image)
				: MessageBox.Show(text, caption ?? string.Empty, button, image);

			switch (result)
			{
				case MessageBoxResult.OK:
					// The single Close button is shown as OK.
					return buttons == TaskDialogCommonButtons.Close ? TaskDialogSimpleResult.Close : TaskDialogSimpleResult.OK;
				case MessageBoxResult.Cancel:
					return TaskDialogSimpleResult.Cancel;
				case MessageBoxResult.Yes:
					return TaskDialogSimpleResult.Yes;
				case MessageBoxResult.No:
					return TaskDialogSimpleResult.No;
				default:
					return TaskDialogSimpleResult.None;
			}
		}
	}
}
