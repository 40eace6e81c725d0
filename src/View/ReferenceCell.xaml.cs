/*
 * User control whose code-behind only loads its XAML content.
 */
namespace Galtevik.View {
  using System.Windows.Controls;

  public partial class ReferenceCell: UserControl {
    public ReferenceCell() {
      this.InitializeComponent();
    }
  }
}
