/*
 * Observable box with a position (X, Y), a size and a rotation angle, meant for data binding. Each
 * setter stores the new value and raises PropertyChanged only when the value actually differs.
 * Angle also raises the notification for Rotation, because Rotation is computed from Angle, Width
 * and Height. A new box starts from Reset: size at double.MaxValue, position and angle at zero.
 */
using MvvmFoundation.Wpf;
using System.Windows.Media;

namespace Galtevik.Model
{
    public class BBox : ObservableObject
    {
        private double _width;
        private double _height;
        private double _x;
        private double _y;
        private double _angle;

        public double Width
        {
            get{return _width;}
            set
            {
                if (value != _width)
                {
                    _width = value;
                    RaisePropertyChanged("Width");
                }
            }
        }

        public double Height
        {
            get { return _height; }
            set
            {
                if (value != _height)
                {
                    _height = value;
                    RaisePropertyChanged("Height");
                }
            }
        }

        public double X
        {
            get { return _x; }
            set
            {
                if (value != _x)
                {
                    _x = value;
                    RaisePropertyChanged("X");
                }
            }
        }

        public double Y
        {
            get { return _y; }
            set
            {
                if (value != _y)
                {
                    _y = value;
                    RaisePropertyChanged("Y");
                }
            }
        }

        public double Angle
        {
            get { return _angle; }
            set
            {
                if (value != _angle)
                {
                    _angle = value;
                    RaisePropertyChanged("Angle");
                    RaisePropertyChanged("Rotation");
                }
            }
        }

        /// <summary>
        /// Builds a new RotateTransform on every read that turns by Angle degrees around the box
        /// centre in its own coordinates; for Width 100, Height 40 and Angle 30 it rotates 30
        /// degrees about (50, 20).
        /// </summary>
        public RotateTransform Rotation
        {
            get
            {
                return new RotateTransform(Angle, Width / 2, Height / 2);
            }
        }

        public BBox()
        {
            Reset();
        }

        public void Reset()
        {
            // Assigns through the setters, so a box that differs from these values raises a change
            // notification for each property altered.
            Width = double.MaxValue;
            Height = double.MaxValue;
            X = 0;
            Y = 0;
            Angle = 0;
        }
    }
}
