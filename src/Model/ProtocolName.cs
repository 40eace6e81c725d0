/*
 * Plain data holder for a protocol with a name, text lines, a conjugate string and a warning flag;
 * the Lines getter never returns null because it creates an empty list whenever the backing list
 * is null, even after null was assigned.
 */
using System.Collections.Generic;
using System.Windows;
using MvvmFoundation.Wpf;

namespace Galtevik.Model
{
    public class ProtocolName
    {
        public string Name { get; set; }
        private List<string> _lines;
        public List<string> Lines
        {
            get
            {
                if (_lines == null)
                {
                    _lines = new List<string>();
                }
                return _lines;
            }
            set { _lines = value; }
        }
        public string Conjugate { get; set; }
        public bool HasAntigenWarnign { get; set; }
    }
}
