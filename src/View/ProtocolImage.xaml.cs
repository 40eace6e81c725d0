/*
 * User control that relays mouse enter, move and leave events from strip check boxes to the
 * application messenger, passing the strip as the payload. It also drives its zoom container in
 * two cases: when the image binding updates, it refits the content after layout, and when the
 * bounding-box mask's target updates, it zooms to that box.
 */
namespace Galtevik.View {
  using System.Windows.Controls;
  using System.Windows.Data;
  using System.Windows.Input;
  using System.Windows.Threading;

  using Galtevik.Model;

  /// <summary>
  /// Interaction logic for ProtocolImage.xaml
  /// </summary>
  public partial class ProtocolImage: UserControl {
    public ProtocolImage() {
      this.InitializeComponent();
    }

    #region Methods
    private void MouseEnterGStrip(object sender, MouseEventArgs e)
    {
      // The strip is the check box's DataContext; if that is not a GStrip, null is what gets
      // broadcast.
      var strip = (sender as CheckBox).DataContext as GStrip;
      App.Messenger.NotifyColleagues(
        "Mouse enter strip",
        strip);
    }

    private void MouseLeaveGStrip(object sender, MouseEventArgs e)
    {
      var strip = (sender as CheckBox).DataContext as GStrip;
      App.Messenger.NotifyColleagues(
        "Mouse leave strip",
        strip);
    }

    private void MouseMoveGStrip(object sender, MouseEventArgs e)
    {
      var strip = (sender as CheckBox).DataContext as GStrip;
      App.Messenger.NotifyColleagues(
        "Mouse over strip",
        strip);
    }

    private void ImageUpdated(object sender, DataTransferEventArgs e)
    {
      // Forces a synchronous layout pass so that sizes reflect the new image before the deferred
      // fill runs.
      this.content.UpdateLayout();
      // Invoke a callback when the render pass has finished.
      var dispatcher = Dispatcher.CurrentDispatcher;
      // Loaded priority runs after queued layout and render work, so the fill command measures the
      // laid-out content.
      dispatcher.BeginInvoke(DispatcherPriority.Loaded, new System.Action(() =>
      {
        (ZoomContainer.AnimatedFillCommand as RoutedCommand).Execute(null, this.zoomContainer);
      }));
    }

    private void bboxMask_TargetUpdated(object sender, DataTransferEventArgs e)
    {
      // Fires whenever the mask's binding target updates, so every new box is animated into view.
      this.zoomContainer.AnimatedZoomToRect(this.bboxMask.BBox);
    }
    #endregion
  }
}
