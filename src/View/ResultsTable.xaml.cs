/*
 * Code-behind for the results grid. It mirrors the view model's TableColumns into the DataGrid,
 * re-subscribing whenever the DataContext changes. It also adds custom mouse and keyboard
 * selection: a single click toggles a row's selection, and Up, Down and Tab move the selected row
 * rather than the current cell. Clicking Apply pushes the slider value to its source and announces
 * the modified strip.
 */
namespace Galtevik.View
{
    using System.Collections.Specialized;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;

    using Galtevik.Model;
    using Galtevik.ViewModel;

    /// <summary>
    /// Interaction logic for ResultsTable.xaml
    /// </summary>
    public partial class ResultsTable : UserControl
    {
        public ResultsTable()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// DataGrid.Columns cannot be bound, so the view model's TableColumns are copied into the
        /// grid, now and whenever they change.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var oldResults = e.OldValue as ResultsVM;
            if (oldResults != null)
            {
                // Unhooking the old view model stops its column changes from rebuilding this grid
                // after the context has moved on.
                oldResults.TableColumns.CollectionChanged -= TableColumnsChanged;
            }

            var results = e.NewValue as ResultsVM;
            if (results != null)
            {
                results.TableColumns.CollectionChanged += TableColumnsChanged;
            }

            // Called with nulls because the handler ignores its arguments and rebuilds from
            // DataContext; this fills the grid for the new view model, or leaves it empty if the
            // new context is not a ResultsVM.
            TableColumnsChanged(null, null);
        }

        private void TableColumnsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Clearing and re-adding every column, rather than applying the change delta, keeps
            // the grid matched to TableColumns for any kind of collection change.
            this.grid.Columns.Clear();

            var results = DataContext as ResultsVM;
            if (results != null)
            {
                foreach (var column in results.TableColumns)
                {
                    this.grid.Columns.Add(column);
                }
            }
        }

        /// <summary>
        /// Stores the start line position chosen on the slider in the selected strip, which is
        /// then recomputed from it.
        /// </summary>
        private void ApplyStartLineClick(object sender, RoutedEventArgs e)
        {
            var strip = (sender as FrameworkElement).DataContext as GStrip;
            if (strip != null)
            {
                // The value must reach its source before the message below, so that listeners
                // recompute from the new start line.
                this.startLineSlider.GetBindingExpression(Slider.ValueProperty).UpdateSource();
                App.Messenger.NotifyColleagues("GStrip start line modified", strip);
            }
        }

        public void DoCheckRow(object sender, MouseButtonEventArgs e)
        {
            var source = sender as DataGridCell;

            // Cells in edit mode, and the second click of a double-click, are left alone, so the
            // click reaches the editor or the cell.
            if (source == null || source.IsEditing || e.ClickCount > 1)
            {
                return;
            }

            // The search starts at the cell itself and climbs to its row.
            var row = FindVisualParent<DataGridRow>(source);

            if (row != null)
            {
                // A plain click adds the row to the selection or removes it, much like a check
                // box.
                row.IsSelected = !row.IsSelected;

                // Only deselection is marked handled, so the grid's own click handling cannot
                // select the row again; selecting clicks pass through to the grid.
                if (!row.IsSelected)
                {
                    var dataGrid = FindVisualParent<DataGrid>(row);

                    if (dataGrid != null)
                    {
                        dataGrid.Focus();
                    }

                    e.Handled = true;
                }
            }
        }

        private void CellSelected(object sender, RoutedEventArgs e)
        {
            // Depth-first search through the cell's visual tree for its first TextBox, so that
            // selecting an editable cell puts focus in its editor.
            var editBox = GetChildOfType<TextBox>(sender as DataGridCell);
            if (editBox != null)
            {
               editBox.Focus();
            }
        }

        private void CellPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is DataGridCell)
            {
                // Only these three keys are taken over; every other key falls through to the
                // grid's normal handling.
                if (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Tab)
                {
                    var grid = FindVisualParent<DataGrid>(sender as DataGridCell);
                    if (grid != null)
                    {
                        // Up stops at the first row and Down at the last. For example, with 5
                        // items and SelectedIndex 4, Down leaves the index at 4 because 5 > 5 is
                        // false.
                        if (e.Key == Key.Up && grid.SelectedIndex > 0)
                        {
                            grid.SelectedIndex--;
                        }
                        else if (e.Key == Key.Down
                                 && grid.Items.Count > grid.SelectedIndex + 1)
                        {
                            grid.SelectedIndex++;
                        }
                        else if (e.Key == Key.Tab)
                        {
                            // Shift+Tab steps back and Tab steps forward, each wrapping around:
                            // Shift+Tab on row 0 jumps to Count-1, and Tab on the last row jumps
                            // to 0. With no selection (index -1), Tab selects row 0 and Shift+Tab
                            // selects the last row.
                            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                            {
                                    if (grid.SelectedIndex > 0)
                                    {
                                        grid.SelectedIndex--;
                                    }
                                    else
                                    {
                                        grid.SelectedIndex = grid.Items.Count - 1;
                                    }
                            }
                            else if (grid.Items.Count > grid.SelectedIndex + 1)
                            {
                                grid.SelectedIndex++;
                            }
                            else
                            {
                                grid.SelectedIndex = 0;
                            }
                        }

                        // Marked handled whenever a grid is found, even if the index did not move,
                        // so the grid's own navigation never runs for these keys.
                        e.Handled = true;
                    }
                }
            }
        }


        /// <summary>
        /// Returns the element itself if it is already a T, otherwise its nearest visual ancestor
        /// of type T, or null. The climb also stops at the first parent that is not a UIElement.
        /// </summary>
        public static T FindVisualParent<T>(UIElement element) where T : UIElement
        {
         var parent = element;
         while (parent != null)
         {
          var correctlyTyped = parent as T;
          if (correctlyTyped != null)
          {
           return correctlyTyped;
          }

          parent = VisualTreeHelper.GetParent(parent) as UIElement;
         }

         return null;
        }

        /// <summary>
        /// Pre-order search: each child is tested before its descendants, and the first match in
        /// child order wins. Null input or no match gives null.
        /// </summary>
        public static T GetChildOfType<T>(DependencyObject depObj)
            where T : DependencyObject
        {
            if (depObj == null) return null;

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);

                var result = (child as T) ?? GetChildOfType<T>(child);
                if (result != null) return result;
            }
            return null;
        }
    }
}
