// Stand-in for the ZoomAndPan library's ZoomAndPanControl: a ContentControl that shows its content at
// ContentScale, with the content point (ContentOffsetX, ContentOffsetY) at its top left corner.
// It needs no template of its own: it lays out the content at its natural size and moves it with a
// render transform.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZoomAndPan
{
	public class ZoomAndPanControl : ContentControl
	{
		private const double AnimationSeconds = 0.5;
		// Zooming out stops here, so the scale never reaches zero or turns negative.
		private const double MinContentScale = 0.1;

		public static readonly DependencyProperty ContentScaleProperty = DependencyProperty.Register("ContentScale", typeof(double), typeof(ZoomAndPanControl),
			new FrameworkPropertyMetadata(1.0, OnTransformChanged));
		public static readonly DependencyProperty ContentOffsetXProperty = DependencyProperty.Register("ContentOffsetX", typeof(double), typeof(ZoomAndPanControl),
			new FrameworkPropertyMetadata(0.0, OnTransformChanged));
		public static readonly DependencyProperty ContentOffsetYProperty = DependencyProperty.Register("ContentOffsetY", typeof(double), typeof(ZoomAndPanControl),
			new FrameworkPropertyMetadata(0.0, OnTransformChanged));

		private readonly TranslateTransform _translate = new TranslateTransform();
		private readonly ScaleTransform _scale = new ScaleTransform();
		private readonly TransformGroup _transform = new TransformGroup();

		public ZoomAndPanControl()
		{
			ClipToBounds = true;
			_transform.Children.Add(_translate);
			_transform.Children.Add(_scale);
		}

		public double ContentScale
		{
			get { return (double)GetValue(ContentScaleProperty); }
			set { SetValue(ContentScaleProperty, value); }
		}

		public double ContentOffsetX
		{
			get { return (double)GetValue(ContentOffsetXProperty); }
			set { SetValue(ContentOffsetXProperty, value); }
		}

		public double ContentOffsetY
		{
			get { return (double)GetValue(ContentOffsetYProperty); }
			set { SetValue(ContentOffsetYProperty, value); }
		}

		/// <summary>
		/// The content point at the centre of the viewport.
		/// </summary>
		public double ContentZoomFocusX
		{
			get { return ContentOffsetX + ActualWidth / ContentScale / 2; }
		}

		public double ContentZoomFocusY
		{
			get { return ContentOffsetY + ActualHeight / ContentScale / 2; }
		}

		public void ScaleToFit()
		{
			ZoomTo(ContentRect());
		}

		public void AnimatedScaleToFit()
		{
			AnimatedZoomTo(ContentRect());
		}

		/// <summary>
		/// Zooms to the scale, keeping the content point at the centre of the viewport there.
		/// </summary>
		public void AnimatedZoomTo(double contentScale)
		{
			Point focus = new Point(ContentZoomFocusX, ContentZoomFocusY);
			Animate(contentScale, focus.X - ActualWidth / contentScale / 2, focus.Y - ActualHeight / contentScale / 2);
		}

		public void AnimatedZoomTo(Rect contentRect)
		{
			double scale = FitScale(contentRect);
			Animate(scale, OffsetToCentre(contentRect.X, contentRect.Width, ActualWidth, scale), OffsetToCentre(contentRect.Y, contentRect.Height, ActualHeight, scale));
		}

		/// <summary>
		/// Shows the content rectangle as large as the viewport allows, centred.
		/// </summary>
		public void ZoomTo(Rect contentRect)
		{
			double scale = FitScale(contentRect);
			ContentScale = scale;
			ContentOffsetX = OffsetToCentre(contentRect.X, contentRect.Width, ActualWidth, scale);
			ContentOffsetY = OffsetToCentre(contentRect.Y, contentRect.Height, ActualHeight, scale);
		}

		/// <summary>
		/// Zooms to the scale, keeping the content point where it is in the viewport.
		/// </summary>
		public void ZoomAboutPoint(double newContentScale, Point contentZoomFocus)
		{
			newContentScale = Math.Max(newContentScale, MinContentScale);
			double factor = ContentScale / newContentScale;
			ContentOffsetX = contentZoomFocus.X - (contentZoomFocus.X - ContentOffsetX) * factor;
			ContentOffsetY = contentZoomFocus.Y - (contentZoomFocus.Y - ContentOffsetY) * factor;
			ContentScale = newContentScale;
		}

		protected override Size MeasureOverride(Size constraint)
		{
			// The content is measured at its natural size; the control takes what it is given.
			UIElement child = Child();
			if (child == null)
				return new Size();
			child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			return new Size(double.IsInfinity(constraint.Width) ? child.DesiredSize.Width : constraint.Width,
				double.IsInfinity(constraint.Height) ? child.DesiredSize.Height : constraint.Height);
		}

		protected override Size ArrangeOverride(Size arrangeBounds)
		{
			UIElement child = Child();
			if (child != null)
			{
				child.Arrange(new Rect(child.DesiredSize));
				child.RenderTransform = _transform;
			}
			return arrangeBounds;
		}

		private UIElement Child()
		{
			return VisualChildrenCount > 0 ? GetVisualChild(0) as UIElement : null;
		}

		private Rect ContentRect()
		{
			return new Rect(Child().DesiredSize);
		}

		private double FitScale(Rect contentRect)
		{
			return Math.Max(Math.Min(ActualWidth / contentRect.Width, ActualHeight / contentRect.Height), MinContentScale);
		}

		private static double OffsetToCentre(double start, double length, double viewportLength, double scale)
		{
			return start + length / 2 - viewportLength / scale / 2;
		}

		private void Animate(double contentScale, double contentOffsetX, double contentOffsetY)
		{
			AnimationHelper.StartAnimation(this, ContentScaleProperty, contentScale, AnimationSeconds, null);
			AnimationHelper.StartAnimation(this, ContentOffsetXProperty, contentOffsetX, AnimationSeconds, null);
			AnimationHelper.StartAnimation(this, ContentOffsetYProperty, contentOffsetY, AnimationSeconds, null);
		}

		private static void OnTransformChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			ZoomAndPanControl control = (ZoomAndPanControl)d;
			control._translate.X = -control.ContentOffsetX;
			control._translate.Y = -control.ContentOffsetY;
			control._scale.ScaleX = control.ContentScale;
			control._scale.ScaleY = control.ContentScale;
		}
	}
}
