/*
 * Attached boolean property for a DataGrid that works as a trigger. Setting it from false to true
 * focuses the grid. If the grid has selected cells, it also takes keyboard focus and sends it on
 * to the next element. Changing it back to false does nothing, so it must return to false before
 * it can fire again.
 */
namespace Galtevik.View
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    public static class DataGridKeyboardFocusBehavior
    {
        /// <summary>
        /// Registered under the name "KeyboardFocus" with a default of false, and read and written
        /// in XAML through the Get and Set accessors.
        /// </summary>
        public static readonly DependencyProperty KeyboardFocusAttachedProperty =
            DependencyProperty.RegisterAttached(
                "KeyboardFocus", typeof(bool),
                typeof(DataGridKeyboardFocusBehavior),
                new UIPropertyMetadata(false, OnKeyboardFocusAttachedPropertyChanged)
                );

        public static bool GetKeyboardFocus(DataGrid target)
        {
            return (bool)target.GetValue(KeyboardFocusAttachedProperty);
        }

        public static void SetKeyboardFocus(
            DataGrid target, bool value)
        {
            target.SetValue(KeyboardFocusAttachedProperty, value);
        }

        /// <summary>
        /// Runs on a change to true. When cells are selected, keyboard focus then moves on from
        /// the grid to the next element inside it.
        /// </summary>
        private static void OnKeyboardFocusAttachedPropertyChanged(
            DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            if (!(bool)e.NewValue)
            {
                return;
            }

            var target = o as DataGrid;
            target.Focus();
            if (target.SelectedCells.Count > 0)
            {
                // Focus() alone may leave the grid with only logical focus; Keyboard.Focus gives
                // it real keyboard focus, which MoveFocus then starts from.
                Keyboard.Focus(target);
                target.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }
    }
}
