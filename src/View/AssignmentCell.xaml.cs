namespace Galtevik.View
{
    using System.Windows.Controls;

    /// <summary>
    /// Results table cell that warns of a problem the analysis found on the strip.
    /// </summary>
    public partial class AssignmentCell : UserControl
    {
        public AssignmentCell()
        {
            this.InitializeComponent();
        }
    }
}
