using System.Windows;

namespace Galtevik.View
{
    /// <summary>
    /// Interaction logic for BatchImportWindow.xaml
    /// </summary>
    public partial class BatchImportWindow : Window
    {
        public BatchImportWindow()
        {
            InitializeComponent();
        }
    }
}
