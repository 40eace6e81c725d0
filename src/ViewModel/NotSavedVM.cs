namespace Galtevik.ViewModel
{
	/// <summary>
	/// The answer of the "not saved" dialog: true discards the unsaved work and goes on. It stays
	/// false when the dialog is closed without an answer.
	/// </summary>
	internal class NotSavedVM
	{
		internal NotSavedVM(MainWindowVM mainWindowVM)
		{
		}

		public bool Proceed { get; set; }
	}
}
