// Stand-in for MvvmFoundation.Wpf's ObservableObject: the base class of the view models and model
// objects that raise change notification.
using System.ComponentModel;

namespace MvvmFoundation.Wpf
{
	public abstract class ObservableObject : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void RaisePropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
