using System.Windows;

namespace Galtevik.View
{
    /// <summary>
    /// Interaction logic for BlotUpdateWindow.xaml
    /// </summary>
    public partial class BlotUpdateWindow : Window
    {
        public BlotUpdateWindow()
        {
            InitializeComponent();
        }
    }
}
