namespace Galtevik.View
{
    using System.Windows.Controls;
    using System.Windows.Input;

    using Galtevik.Model;

    /// <summary>
    /// Results table cell of one test of a strip.
    /// </summary>
    public partial class TestCell : UserControl
    {
        public TestCell()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// The strip is the DataContext of the enclosing DataGridRow; the cell's own DataContext
        /// is the test.
        /// </summary>
        private void TestIconClick(object sender, MouseButtonEventArgs e)
        {
            DataGridRow row = ResultsTable.FindVisualParent<DataGridRow>(this);
            Test test = DataContext as Test;
            if (row != null && row.DataContext is GStrip && test != null)
            {
                App.Messenger.NotifyColleagues("Test icon clicked", new object[] { row.DataContext, test });
            }
        }
    }
}
