/*
 * Hosts content inside a templated zoom-and-pan control and turns mouse input and routed commands
 * into zoom and pan operations on it. OnApplyTemplate looks up the three template parts, binds the
 * five commands and hooks the mouse events; the mouse handlers only run once it has found the zoom
 * part. Mouse handling is a small state machine kept in mouseHandlingMode: a press picks Panning
 * or Zooming, and moves either pan the view, promote a Shift+left drag to DragZooming, or resize
 * the rubber-band rectangle. A release applies the pending action and returns to None. The rubber
 * band is a Border on an overlay Canvas, and its canvas position and size are the only record of
 * the selected area.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using ZoomAndPan;

namespace Galtevik.View
{
	[TemplatePart(Name="PART_zoomAndPanControl", Type=typeof(ZoomAndPanControl))]
	[TemplatePart(Name="PART_dragZoomCanvas", Type=typeof(Canvas))]
	[TemplatePart(Name="PART_dragZoomBorder", Type=typeof(Border))]
	public class ZoomContainer : ContentControl
	{
		private ZoomAndPanControl zoomAndPanControl;
		private FrameworkElement content;
		private Canvas dragZoomCanvas;
		private Border dragZoomBorder;
		/// <summary>
		/// Current gesture; set on mouse down, advanced on move, and reset to None on mouse up,
		/// which also releases mouse capture.
		/// </summary>
		private MouseHandlingMode mouseHandlingMode = MouseHandlingMode.None;
		/// <summary>
		/// Press point in the zoom control's own coordinates; used for the drag threshold so the
		/// threshold does not change with the current zoom.
		/// </summary>
		private Point origZoomAndPanControlMouseDownPoint;
		/// <summary>
		/// Press point in content coordinates; the pan anchor, the zoom center for Shift+click and
		/// the fixed corner of the rubber band.
		/// </summary>
		private Point origContentMouseDownPoint;
		private MouseButton mouseButtonDown;

		/// <summary>
		/// Routed commands owned by ContentControl; any element inside the container can raise
		/// them, and they bubble up to the bindings added in OnApplyTemplate.
		/// </summary>
		public static readonly ICommand ZoomInCommand;
		public static readonly ICommand ZoomOutCommand;
		public static readonly ICommand FillCommand;
		public static readonly ICommand AnimatedFillCommand;
		public static readonly ICommand OneHundredPercentCommand;

		static ZoomContainer()
		{
			ZoomInCommand = new RoutedCommand("ZoomInCommand", typeof(ContentControl));
			ZoomOutCommand = new RoutedCommand("ZoomOutCommand", typeof(ContentControl));
			FillCommand = new RoutedCommand("FillCommand", typeof(ContentControl));
			AnimatedFillCommand = new RoutedCommand("AnimatedFillCommand", typeof(ContentControl));
			OneHundredPercentCommand = new RoutedCommand("OneHundredPercentCommand", typeof(ContentControl));

			// Makes the control use its default style, whose template is expected to supply the
			// PART_ elements named above.
			DefaultStyleKeyProperty.OverrideMetadata(typeof(ZoomContainer),
				new FrameworkPropertyMetadata(typeof(ZoomContainer)));

			// Overrides the Content metadata for this type so each content change is forwarded
			// through OnContentChanged to the ContentChanged event.
			ContentProperty.OverrideMetadata(typeof(ZoomContainer),
				new FrameworkPropertyMetadata(OnContentChanged));
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			// Content is read once here; the command handlers below test this field for null and
			// for a zero laid-out size before acting.
			content = Content as FrameworkElement;

			// Add handlers for Commands
			CommandBindings.Add(new CommandBinding(ZoomInCommand, ZoomInExecuted));
			CommandBindings.Add(new CommandBinding(ZoomOutCommand, ZoomOutExecuted));
			CommandBindings.Add(new CommandBinding(FillCommand, FillExecuted));
			CommandBindings.Add(new CommandBinding(AnimatedFillCommand, AnimatedFillExecuted));
			CommandBindings.Add(new CommandBinding(OneHundredPercentCommand, OneHundredPercentExecuted));

			// Mouse handlers are attached only when this part is found in the template.
			zoomAndPanControl = GetTemplateChild("PART_zoomAndPanControl") as ZoomAndPanControl;
			if (null != zoomAndPanControl)
			{
				zoomAndPanControl.MouseUp += ZoomAndPanControlMouseUp;
				zoomAndPanControl.MouseDown += ZoomAndPanControlMouseDown;
				zoomAndPanControl.MouseMove += ZoomAndPanControlMouseMove;
				zoomAndPanControl.MouseWheel += ZoomAndPanControlMouseWheel;
			}

			dragZoomCanvas = GetTemplateChild("PART_dragZoomCanvas") as Canvas;
			dragZoomBorder = GetTemplateChild("PART_dragZoomBorder") as Border;
		}

		private static void OnContentChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
		{
			ZoomContainer obj = d as ZoomContainer;
			if ( obj.ContentChanged != null )
			{
				// Re-raised with the container as sender; the new arguments carry the same old and
				// new content.
				DependencyPropertyChangedEventArgs newE = new DependencyPropertyChangedEventArgs( ContentProperty, e.OldValue, e.NewValue );
				obj.ContentChanged( obj, newE );
			}
		}
		public event DependencyPropertyChangedEventHandler ContentChanged;

		#region Zoom Commands

		void ZoomInExecuted( object s, ExecutedRoutedEventArgs e )
		{
			// Acts only when content exists and has a non-zero laid-out size, and zooms about the
			// control's current focus point.
			if (null != content && content.ActualHeight != 0 && content.ActualWidth != 0)
			{
				ZoomIn(new Point(zoomAndPanControl.ContentZoomFocusX, zoomAndPanControl.ContentZoomFocusY));
			}
		}

		void ZoomOutExecuted( object s, ExecutedRoutedEventArgs e )
		{
			if (null != content && content.ActualHeight != 0 && content.ActualWidth != 0)
			{
				ZoomOut(new Point(zoomAndPanControl.ContentZoomFocusX, zoomAndPanControl.ContentZoomFocusY));
			}
		}

		void FillExecuted( object s, ExecutedRoutedEventArgs e )
		{
			if (null != content && content.ActualHeight != 0 && content.ActualWidth != 0)
			{
				zoomAndPanControl.ScaleToFit();
			}
		}

		void AnimatedFillExecuted( object s, ExecutedRoutedEventArgs e )
		{
			if (null != content && content.ActualHeight != 0 && content.ActualWidth != 0)
			{
				zoomAndPanControl.AnimatedScaleToFit();
			}
		}

		void OneHundredPercentExecuted( object s, ExecutedRoutedEventArgs e )
		{
			if (null != content && content.ActualHeight != 0 && content.ActualWidth != 0)
			{
				// A scale of 1.0 is the unscaled size; the change is animated.
				zoomAndPanControl.AnimatedZoomTo(1.0);
			}
		}

		#endregion

		#region Public methods
		public void AnimatedZoomToRect(Rect rect)
		{
			// Public entry for zooming to an area; ignored until content exists and has a non-zero
			// size.
			if (null != content && content.ActualHeight != 0 && content.ActualWidth != 0)
			{
				zoomAndPanControl.AnimatedZoomTo(rect);
			}
		}
		#endregion
		
		private void ZoomOut(Point contentZoomCenter)
		{
			// Steps are additive, not multiplicative: a scale of 1.0 becomes 0.9 here and 1.1 in
			// ZoomIn, a change of 0.1 at any zoom level.
			zoomAndPanControl.ZoomAboutPoint(zoomAndPanControl.ContentScale - 0.1, contentZoomCenter);
		}

		private void ZoomIn(Point contentZoomCenter)
		{
			zoomAndPanControl.ZoomAboutPoint(zoomAndPanControl.ContentScale + 0.1, contentZoomCenter);
		}

		#region Event handlers

		private void ZoomAndPanControlMouseDown(object sender, MouseButtonEventArgs e)
		{
			// Make sure to capture keyboard so that we can handle key-up events
			content.Focus();
			Keyboard.Focus(content);

			// Remembered because mouse move and mouse up decide by the button that started the
			// gesture, not by the button in their own event.
			mouseButtonDown = e.ChangedButton;
			origZoomAndPanControlMouseDownPoint = e.GetPosition(zoomAndPanControl);
			origContentMouseDownPoint = e.GetPosition(content);

			// Shift with left or right selects Zooming and plain left selects Panning; any other
			// press leaves the mode at None, so the event is neither captured nor handled.
			if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 &&
				(e.ChangedButton == MouseButton.Left ||
				 e.ChangedButton == MouseButton.Right))
			{
				// Shift + left- or right-down initiates zooming mode.
				mouseHandlingMode = MouseHandlingMode.Zooming;
			}
			else if (mouseButtonDown == MouseButton.Left)
			{
				mouseHandlingMode = MouseHandlingMode.Panning;
			}

			if (mouseHandlingMode != MouseHandlingMode.None)
			{
				// Capture the mouse so that we eventually receive the mouse up event.
				zoomAndPanControl.CaptureMouse();
				e.Handled = true;
			}
		}

		private void ZoomAndPanControlMouseUp(object sender, MouseButtonEventArgs e)
		{
			// Runs for any button release while a gesture is active, not only for the button that
			// started it.
			if (mouseHandlingMode != MouseHandlingMode.None)
			{
				if (mouseHandlingMode == MouseHandlingMode.Zooming)
				{
					if (mouseButtonDown == MouseButton.Left)
					{
						// Shift + left-click zooms in on the content.
						ZoomIn( origContentMouseDownPoint );
					}
					else if ( mouseButtonDown == MouseButton.Right )
					{
						// ShiftKey + right-click zooms out from the content.
						ZoomOut(origContentMouseDownPoint);
					}
				}
				else if ( mouseHandlingMode == MouseHandlingMode.DragZooming )
				{
					ApplyDragZoomRect();
				}

				zoomAndPanControl.ReleaseMouseCapture();
				mouseHandlingMode = MouseHandlingMode.None;
				e.Handled = true;
			}
		}

		private void ZoomAndPanControlMouseMove(object sender, MouseEventArgs e)
		{
			if ( mouseHandlingMode == MouseHandlingMode.Panning )
			{
				//
				// The user is left-dragging the mouse.
				// Pan the viewport by the appropriate amount.
				//
				Point curContentMousePoint = e.GetPosition( content );
				// The offset is in content coordinates, and moving the content offset back by it
				// brings the original content point under the cursor again, so the anchor never
				// needs updating; dragging 20 units right lowers ContentOffsetX by 20.
				Vector dragOffset = curContentMousePoint - origContentMouseDownPoint;
                zoomAndPanControl.ContentOffsetX -= dragOffset.X;
                zoomAndPanControl.ContentOffsetY -= dragOffset.Y;

				e.Handled = true;
			}
			else if (mouseHandlingMode == MouseHandlingMode.Zooming)
			{
				Point curZoomAndPanControlMousePoint = e.GetPosition(zoomAndPanControl);
				Vector dragOffset = curZoomAndPanControlMousePoint - origZoomAndPanControlMouseDownPoint;
				// 10 units in the zoom control's coordinates; only a Shift+left drag past it on
				// either axis becomes a rubber-band zoom, while a Shift+right drag stays in
				// Zooming and zooms out on release.
				double dragThreshold = 10;
				if (mouseButtonDown == MouseButton.Left &&
					(Math.Abs(dragOffset.X) > dragThreshold ||
					 Math.Abs(dragOffset.Y) > dragThreshold))
				{
					//
					// When Shift + left-down zooming mode and the user drags beyond the drag threshold,
					// initiate drag zooming mode where the user can drag out a rectangle to select the area
					// to zoom in on.
					//
					mouseHandlingMode = MouseHandlingMode.DragZooming;
					Point curContentMousePoint = e.GetPosition(content);
					InitDragZoomRect(origContentMouseDownPoint, curContentMousePoint);
				}
				e.Handled = true;
			}
			else if (mouseHandlingMode == MouseHandlingMode.DragZooming)
			{
				//
				// When in drag zooming mode continously update the position of the rectangle
				// that the user is dragging out.
				//
				Point curContentMousePoint = e.GetPosition(content);
				SetDragZoomRect(origContentMouseDownPoint, curContentMousePoint);

				e.Handled = true;
			}
		}

        private void ZoomAndPanControlMouseWheel(object sender, MouseWheelEventArgs e)
        {
			// Marked handled first so ancestors do not also process the wheel; a Delta of 0
			// changes nothing.
			e.Handled = true;

			if (e.Delta > 0)
			{
				// Zooms about the content point under the cursor, one 0.1 step per event whatever
				// the size of Delta.
				Point curContentMousePoint = e.GetPosition(content);
				ZoomIn(curContentMousePoint);
			}
			else if (e.Delta < 0)
			{
				Point curContentMousePoint = e.GetPosition(content);
				ZoomOut(curContentMousePoint);
			}
		}

		#endregion

		#region Private drag zoom-related methods

		private void InitDragZoomRect(Point pt1, Point pt2)
        {
            // Positions the rectangle before showing it, and restores the opacity that a previous
            // fade lowered toward zero.
            SetDragZoomRect(pt1, pt2);
            dragZoomCanvas.Visibility = Visibility.Visible;
            dragZoomBorder.Opacity = 0.5;
        }

        private void SetDragZoomRect(Point pt1, Point pt2)
        {
            double x, y, width, height;

            // Normalizes the two corners so width and height are never negative: pt1 (50,40) and
            // pt2 (20,60) give x 20, width 30, y 40, height 20.
            if (pt2.X < pt1.X)
            {
                x = pt2.X;
                width = pt1.X - pt2.X;
            }
            else
            {
                x = pt1.X;
                width = pt2.X - pt1.X;
            }

            if (pt2.Y < pt1.Y)
            {
                y = pt2.Y;
                height = pt1.Y - pt2.Y;
            }
            else
            {
                y = pt1.Y;
                height = pt2.Y - pt1.Y;
            }

            Canvas.SetLeft( dragZoomBorder, x );
            Canvas.SetTop( dragZoomBorder, y );
            dragZoomBorder.Width = width;
            dragZoomBorder.Height = height;
        }

        private void ApplyDragZoomRect()
        {
             //
            // Record the area to zoom in to.
            //
            double x = Canvas.GetLeft( dragZoomBorder );
            double y = Canvas.GetTop( dragZoomBorder );
            double width = dragZoomBorder.Width;
            double height = dragZoomBorder.Height;

            zoomAndPanControl.AnimatedZoomTo( new Rect( x, y, width, height ) );

            FadeOutDragZoomRect();
		}

		private void FadeOutDragZoomRect()
		{
            // Animates the Border's opacity toward 0.0; the callback collapses the canvas so the
            // hidden rectangle leaves layout until InitDragZoomRect shows it again.
            AnimationHelper.StartAnimation(dragZoomBorder, OpacityProperty, 0.0, 0.1,
				delegate(object sender, EventArgs e)
				{
					dragZoomCanvas.Visibility = Visibility.Collapsed;
                });
        }

        #endregion
    }
}
