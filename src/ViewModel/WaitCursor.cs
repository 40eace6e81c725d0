using System;
using System.Windows.Input;

namespace Galtevik.ViewModel
{
    /// <summary>
    /// Shows the wait cursor from construction until Dispose, which restores the cursor that was
    /// overriding before. Create and dispose it on the UI thread.
    /// </summary>
    public class WaitCursor : IDisposable
    {
        private Cursor _previousCursor;

        public WaitCursor()
        {
            _previousCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
        }

        public void Dispose()
        {
            Mouse.OverrideCursor = _previousCursor;
        }
    }
}
