namespace Galtevik.View
{
    using System.Windows.Controls;

    /// <summary>
    /// Results table cell of the conjugate control line of a strip.
    /// </summary>
    public partial class ConjugateControlCell : UserControl
    {
        public ConjugateControlCell()
        {
            this.InitializeComponent();
        }
    }
}
