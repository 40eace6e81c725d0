/*
 * Fills the Outer rectangle except for a hole: the Inner rectangle rotated by Angle degrees about
 * its own centre. Coercion of Inner and Angle refuses any value that would put a rotated corner of
 * the hole outside Outer. Their change callbacks refresh the rotated corner points, from which
 * BBox is derived. DefiningGeometry rebuilds the outer figure and the hole from the current
 * property values on every read.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Galtevik.View
{
    public class MaskShape : System.Windows.Shapes.Shape
    {

        /// <summary>
        /// Defaults to a rectangle at the origin with maximal width and height, so any hole fits.
        /// Outer has no coerce callback, so changing it does not recheck Inner or Angle.
        /// </summary>
        public static readonly DependencyProperty OuterProperty = DependencyProperty.Register("Outer", typeof(System.Windows.Rect), typeof(FrameworkElement),
            new FrameworkPropertyMetadata(new System.Windows.Rect(0, 0, Double.MaxValue, Double.MaxValue), FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsParentArrange | FrameworkPropertyMetadataOptions.AffectsRender));

        public System.Windows.Rect Outer
        {
            get { return ((System.Windows.Rect)(base.GetValue(OuterProperty))); }
            set { base.SetValue(OuterProperty, value); }
        }

        public static readonly DependencyProperty InnerProperty = DependencyProperty.Register
            ("Inner", typeof(System.Windows.Rect), typeof(FrameworkElement),
            new FrameworkPropertyMetadata(System.Windows.Rect.Empty, FrameworkPropertyMetadataOptions.AffectsRender, InnerChanged, CoerceInner));

        /// <summary>
        /// Returning UnsetValue from a coerce callback makes WPF discard the proposed value and
        /// keep the previous effective one. An out-of-bounds hole is therefore refused rather than
        /// clamped. The check uses the current Angle and Outer.
        /// </summary>
        private static object CoerceInner(DependencyObject d, object value)
        {
            MaskShape m = (MaskShape)d;
            System.Windows.Rect outer = m.Outer;
	    if (value is System.Windows.Rect)
	    {
		System.Windows.Rect inner = (System.Windows.Rect)value;

		if (!coerce(m.Angle, inner, outer))
		    return DependencyProperty.UnsetValue;
		return inner;
	    }
	    else
		return value;
        }

        public System.Windows.Rect Inner
        {
            get { return ((System.Windows.Rect)(base.GetValue(InnerProperty))); }
            set { base.SetValue(InnerProperty, value); }
        }

	public static readonly DependencyProperty AngleProperty = DependencyProperty.Register
            ("Angle", typeof(double), typeof(FrameworkElement),
	     new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, AngleChanged, CoerceAngle));
	
	/// <summary>
	/// Applies the same bounds rule to a proposed angle, against the current Inner and Outer.
	/// </summary>
	private static object CoerceAngle(DependencyObject d, object value)
	{
	    MaskShape m = (MaskShape)d;
	    System.Windows.Rect outer = m.Outer;
	    System.Windows.Rect inner = m.Inner;
	    if (value is double)
	    {
		double angle = (double)value;

		if (!coerce(angle, inner, outer))
		    return DependencyProperty.UnsetValue;
		return angle;
	    }
	    else
		return value;
	}
	
	public double Angle
	{
	    get { return ((double)(base.GetValue(AngleProperty))); }
	    set { base.SetValue(AngleProperty, value); }
	}

        /// <summary>
        /// Runs only after an accepted change, keeping the corner points in step with the new hole.
        /// </summary>
        private static void InnerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((MaskShape)d).updateRotatedPoints();
        }

        private static void AngleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((MaskShape)d).updateRotatedPoints();
        }

        /// <summary>
        /// Rotated images of the inner rectangle's own corners. LT is the rotated top-left, which
        /// need not be the top-left on screen. These stay at their default until a change callback
        /// fires.
        /// </summary>
        public Point LT { get; private set; }
        public Point RT { get; private set; }
        public Point LB { get; private set; }
        public Point RB { get; private set; }

        /// <summary>
        /// Axis-aligned bounds of the rotated corners. Example: Inner (0,0,20,10) at 90° rotates
        /// about (10,5), giving corners spanning x 5..15 and y −5..15, so BBox is 10 wide and 20
        /// tall.
        /// </summary>
        public System.Windows.Rect BBox
        {
            get
            {
                double left = Math.Min(LT.X, Math.Min(RT.X, Math.Min(LB.X, RB.X)));
                double top = Math.Min(LT.Y, Math.Min(RT.Y, Math.Min(LB.Y, RB.Y)));
                double right = Math.Max(LT.X, Math.Max(RT.X, Math.Max(LB.X, RB.X)));
                double bottom = Math.Max(LT.Y, Math.Max(RT.Y, Math.Max(LB.Y, RB.Y)));
                return new System.Windows.Rect(left, top, right - left, bottom - top);
            }
        }

        public MaskShape()
            : this(new System.Windows.Rect(0, 0, Double.MaxValue, Double.MaxValue), System.Windows.Rect.Empty, 0.0)
        {
        }

        /// <summary>
        /// Outer is set before Inner, and Inner before Angle, so each coercion is checked against
        /// the values passed here rather than stale ones.
        /// </summary>
        public MaskShape(System.Windows.Rect outer_, System.Windows.Rect inner_, double angle_)
        {
            this.Outer = outer_;
            this.Inner = inner_;
            this.Angle = angle_;
        }

        /// <summary>
        /// The hole's corners are transformed exactly as in coerce and updateRotatedPoints. Exclude
        /// subtracts the hole from the outer figure. The segments are unstroked, so no edge lines
        /// are drawn for them.
        /// </summary>
        protected override Geometry DefiningGeometry
        {
            get
            {
                PathGeometry outer = new PathGeometry();
                PathFigure outer_fig = new PathFigure();
                outer_fig.StartPoint = Outer.TopLeft;
                outer_fig.Segments.Add(new LineSegment(Outer.TopRight, false));
                outer_fig.Segments.Add(new LineSegment(Outer.BottomRight, false));
                outer_fig.Segments.Add(new LineSegment(Outer.BottomLeft, false));
                outer_fig.Segments.Add(new LineSegment(Outer.TopLeft, false));
                outer.Figures.Add(outer_fig);

                RotateTransform inner_rot = GetRotation(Angle, Inner);
                PathGeometry inner = new PathGeometry();
                PathFigure inner_fig = new PathFigure();
                inner_fig.StartPoint = inner_rot.Transform(Inner.TopLeft);
                inner_fig.Segments.Add(new LineSegment(inner_rot.Transform(Inner.TopRight), false));
                inner_fig.Segments.Add(new LineSegment(inner_rot.Transform(Inner.BottomRight), false));
                inner_fig.Segments.Add(new LineSegment(inner_rot.Transform(Inner.BottomLeft), false));
                inner_fig.Segments.Add(new LineSegment(inner_rot.Transform(Inner.TopLeft), false));
                inner.Figures.Add(inner_fig);

                return new CombinedGeometry(GeometryCombineMode.Exclude, outer, inner);
            }
        }

        /// <summary>
        /// Angle is in degrees, pivoting on the rectangle's centre in absolute coordinates; for
        /// example, (0,0,20,10) pivots on (10,5).
        /// </summary>
        public static RotateTransform GetRotation(double angle_, System.Windows.Rect r)
        {
            return new RotateTransform(angle_, (r.Left + r.Right) / 2d, (r.Top + r.Bottom) / 2d);
        }

        /// <summary>
        /// True when the rotated hole's axis-aligned bounds lie within outer_; edges touching
        /// exactly still pass.
        /// </summary>
        protected static bool coerce(double angle_, System.Windows.Rect inner_, System.Windows.Rect outer_)
        {
            RotateTransform inner_rot = GetRotation(angle_, inner_);

            Point LT_ = inner_rot.Transform(inner_.TopLeft);
            Point RT_ = inner_rot.Transform(inner_.TopRight);
            Point LB_ = inner_rot.Transform(inner_.BottomLeft);
            Point RB_ = inner_rot.Transform(inner_.BottomRight);

            double left = Math.Min(LT_.X, Math.Min(RT_.X, Math.Min(LB_.X, RB_.X)));
            double top = Math.Min(LT_.Y, Math.Min(RT_.Y, Math.Min(LB_.Y, RB_.Y)));
            double right = Math.Max(LT_.X, Math.Max(RT_.X, Math.Max(LB_.X, RB_.X)));
            double bottom = Math.Max(LT_.Y, Math.Max(RT_.Y, Math.Max(LB_.Y, RB_.Y)));

            return !(left < outer_.Left ||
                top < outer_.Top ||
                right > outer_.Right ||
                bottom > outer_.Bottom);
        }

        private void updateRotatedPoints()
        {
            RotateTransform inner_rot = GetRotation(Angle, Inner);
            this.LT = inner_rot.Transform(Inner.TopLeft);
            this.RT = inner_rot.Transform(Inner.TopRight);
            this.LB = inner_rot.Transform(Inner.BottomLeft);
            this.RB = inner_rot.Transform(Inner.BottomRight);
        }
    }
}
