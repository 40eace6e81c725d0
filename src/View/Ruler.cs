using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Galtevik.View
{
    /// <summary>
    /// A ruler Length WPF units long: a base line with a tick every millimetre, a longer tick and
    /// its number every centimetre, and UnitText beside the 0. DPI gives the units in an inch. With
    /// Marks Up the base line is at the bottom and the ticks point up; with Down it is mirrored.
    /// It draws itself in OnRender, so it also renders outside a window once measured and arranged.
    /// </summary>
    public class Ruler : FrameworkElement
    {
        public double DPI { get; set; }
        public MarksLocation Marks { get; set; }
        public string UnitText { get; set; }
        public double Length { get; set; }

        protected override Size MeasureOverride(Size availableSize)
        {
            return new Size(Length, 0);
        }

        protected override void OnRender(DrawingContext dc)
        {
            double height = RenderSize.Height;
            double mm = DPI / 25.4;
            double baseY = Marks == MarksLocation.Up ? height - 0.5 : 0.5;
            double direction = Marks == MarksLocation.Up ? -1 : 1;
            Pen pen = new Pen(Brushes.Black, 1);

            dc.DrawLine(pen, new Point(0, baseY), new Point(Length, baseY));
            int count = (int)(Length / mm);
            for (int i = 0; i <= count; i++)
            {
                double x = i * mm;
                dc.DrawLine(pen, new Point(x, baseY), new Point(x, baseY + direction * (i % 10 == 0 ? height / 2 : height / 4)));
                if (i % 10 == 0)
                {
                    FormattedText text = new FormattedText(i == 0 ? "0 " + UnitText : (i / 10).ToString(CultureInfo.CurrentCulture), CultureInfo.CurrentCulture,
                                                           FlowDirection.LeftToRight, new Typeface("Arial"), height / 2, Brushes.Black, 1.0);
                    dc.DrawText(text, new Point(x + 2, Marks == MarksLocation.Up ? 0 : height - text.Height));
                }
            }
        }
    }
}
