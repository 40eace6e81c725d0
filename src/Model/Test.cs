/*
 * Observable pair of a name and an unsigned value; each setter raises PropertyChanged with its own
 * property name only when the new value differs, so assigning the same value again notifies
 * nothing.
 */
using MvvmFoundation.Wpf;

namespace Galtevik.Model
{
    public class Test : ObservableObject
    {
        private string _name;
        private uint _value;

        public string Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    RaisePropertyChanged("Name");
                }
            }
        }

        public uint Value
        {
            get { return _value; }
            set
            {
                if (_value != value)
                {
                    _value = value;
                    RaisePropertyChanged("Value");
                }
            }
        }
    }
}
