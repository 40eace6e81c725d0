/*
 * Makes a grid view column take all horizontal space the ListView in Container leaves after the
 * other columns. Width is routed through a coerce callback installed in the static constructor.
 * Assigning Container triggers a recomputation. While the ListView has not loaded, handlers are
 * attached so the width is recomputed on load and on each resize.
 */
using System.Windows;
using System.Windows.Controls;

namespace Galtevik.View
{
    internal class ListViewLastColumn : GridViewColumn
    {
        /// <summary>
        /// Overriding Width metadata for this type makes every Width value pass through
        /// OnCoerceWidth. Container gets a change callback so that binding it recomputes the width.
        /// </summary>
        static ListViewLastColumn()
        {
            WidthProperty.OverrideMetadata(typeof(ListViewLastColumn),
                new FrameworkPropertyMetadata(null, OnCoerceWidth));
            ContainerProperty = DependencyProperty.Register("Container", typeof(ListView), typeof(ListViewLastColumn),
                new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnContainerChanged)));
        }

        public static readonly DependencyProperty ContainerProperty;
        public ListView Container
        {
            get { return (ListView)GetValue(ContainerProperty); }
            set { SetValue(ContainerProperty, value); }
        }

        /// <summary>
        /// Only a non-null new Container triggers recoercion; clearing it leaves the last computed
        /// width in place.
        /// </summary>
        private static void OnContainerChanged(DependencyObject sender,
                DependencyPropertyChangedEventArgs e)
        {
            ListViewLastColumn column = sender as ListViewLastColumn;
            if (column != null && e.NewValue != null)
                column.CoerceValue(WidthProperty);
        }

        /// <summary>
        /// Sums the actual widths of every column except the final one in the collection and
        /// returns the remainder of the ListView's width. Example: a 500-wide list with other
        /// columns of 120 and 180 gives 200. Falls back to baseValue with no container, before
        /// load, or when View is not a GridView.
        /// </summary>
        private static object OnCoerceWidth(DependencyObject element,
        object baseValue)
        {
            ListViewLastColumn column = element as ListViewLastColumn;
            ListView view = column.Container;

            if (view != null)
            {
                // Before load, ActualWidth is not yet meaningful, so coercion is repeated on
                // Loaded and on every SizeChanged while baseValue is used meanwhile.
                if (!view.IsLoaded)
                {
                    view.Loaded += delegate
                    {
                        column.CoerceValue(WidthProperty);
                    };
                    view.SizeChanged += delegate
                    {
                        column.CoerceValue(WidthProperty);
                    };
                }
                else
                {
                    GridView grid = view.View as GridView;
                    if (grid != null)
                    {
                        double sum = 0;
                        for (int i = 0; i < grid.Columns.Count - 1; i++)
                        {
                            sum += grid.Columns[i].ActualWidth;
                        }
                        return view.ActualWidth - sum;
                    }
                }
            }

            return baseValue;
        }
    }
}
