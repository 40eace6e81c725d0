/*
 * Draws a strip's detail view and saves it as a PNG. SavePng calls CreateBitmap, which calls
 * CreateFEl to build a white canvas as wide as the strip image and 170 units high. The canvas
 * holds the intensity polyline, a grey start line, a coloured vertical mark with a rotated name
 * for each strip line, and a centimetre ruler along the bottom. The canvas is laid out without
 * being shown and rendered at 96 DPI.
 */
using System;
using System.Text;
using System.Windows;
using Galtevik.ViewModel;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Galtevik.View;
using System.IO;
using Utility;

namespace Galtevik.Model
{
    class StripDetailImageRender
    {
        private GStrip _strip;

        public StripDetailImageRender( GStrip strip_ )
        {
            _strip = strip_;
        }

        private FrameworkElement CreateFEl()
        {
	        Canvas c = new Canvas();
	        c.Width = _strip.StripImg.Width;
	        c.Height = 170;
	        c.Background = new SolidColorBrush(Colors.White);
	        //intensity polyline
	
	        Polyline pl = new Polyline();
	        // The strip's intensity points are used as they are, in canvas coordinates.
	        pl.Points = _strip.IntensityPolyline;
	        pl.Stroke = new SolidColorBrush(Colors.Black);
	        pl.StrokeThickness = 2;
	        c.Children.Add(pl);
	
	        System.Windows.Shapes.Line _start_line = new System.Windows.Shapes.Line();
	        _start_line.X1 = _strip.StartLine.Position;
	        _start_line.X2 = _strip.StartLine.Position;
	        _start_line.Y1 = 0;
	        // Vertical marks stop at 150 so the 20-unit ruler fits at the bottom of the 170-unit
	        // canvas.
	        _start_line.Y2 = 150;
	        _start_line.Stroke = new SolidColorBrush(Colors.Gray);
	        _start_line.StrokeThickness = 2;
	        c.Children.Add(_start_line);
	        foreach (Line line in _strip.Lines)
	        {
		        //linie
		        System.Windows.Shapes.Line vline = new System.Windows.Shapes.Line();
		        // Line positions are relative to the start line; with the start line at 40 and a
		        // line position of 25, the mark is drawn at x = 65.
		        vline.X1 = _strip.StartLine.Position + line.Position;
		        vline.X2 = _strip.StartLine.Position + line.Position;
		        vline.Y1 = 0;
		        vline.Y2 = 150;


		        // Colour comes from the results converter for the line's assignment, and the name
		        // text below uses the same brush.
		        vline.Stroke = ResultsVM.LineAssignmentToBrush.Convert(line.Assignment, typeof(Brush), null, null) as Brush;
		        vline.StrokeThickness = 2;

		        c.Children.Add(vline);

		        //linie nazev
		        TextBlock _nazev = new TextBlock();
		        _nazev.Text = line.Name;
		        Canvas.SetTop(_nazev, 10);
		        Canvas.SetLeft(_nazev, _strip.StartLine.Position + line.Position);
		        _nazev.VerticalAlignment = VerticalAlignment.Center;
		        _nazev.Foreground = ResultsVM.LineAssignmentToBrush.Convert(line.Assignment, typeof(Brush), null, null) as Brush;
		        _nazev.FontSize = 16;
                // A layout transform, unlike a render transform, makes layout use the rotated
                // size, so the name reads bottom to top.
                _nazev.LayoutTransform = new RotateTransform(270);
		        c.Children.Add(_nazev);
	        }

	        Ruler ruler = new Ruler();
	        ruler.DPI = _strip.DPI;
	        ruler.Marks = MarksLocation.Up;
	        Canvas.SetLeft(ruler, _strip.StartLine.Position);
	        Canvas.SetBottom(ruler, 0);
	        ruler.Height = 20;
	        ruler.UnitText = "cm";
            // The ruler spans from the start line to the right edge; for an image width of 600 and
            // a start line at 40 its length is 560.
            ruler.Length = _strip.StripImg.Width - _strip.StartLine.Position;
	        c.Children.Add(ruler);
	        

	        // The canvas is never in a visible tree, so Measure and Arrange must run here to give
	        // it and its children positions before rendering.
	        c.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
	        c.Arrange(new Rect(c.DesiredSize));

            return c;
        }

        private BitmapSource CreateBitmap()
        {
            FrameworkElement fel = CreateFEl();
            // The pixel size is the canvas Width and Height rounded up; at 96 DPI one
            // device-independent unit equals one pixel.
            RenderTargetBitmap bmp = new RenderTargetBitmap((int)Math.Ceiling(fel.Width), (int)Math.Ceiling(fel.Height), 96, 96, PixelFormats.Pbgra32);
            bmp.Render(fel);
            return bmp;
        }

        public void SavePng(string filename)
        {
            BitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(CreateBitmap()));
            // FileMode.Create overwrites any existing file at the path.
            using (Stream stm = new FileStream(filename, FileMode.Create))
            {
                encoder.Save(stm);
            }
        }
    }
}
