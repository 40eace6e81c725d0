/*
 * Exposes a BBox model's position, size and angle for binding, and lets edits through only while
 * CanEdit is true. Width and Height are read-only, and X and Y report their changes as a change of
 * Inner, the rectangle built from all four values. A PropertyObserver created in the constructor
 * watches the model, so changes made to the BBox from elsewhere also raise Inner or Angle.
 */
using System.Windows;
using System.Linq.Expressions;
using Galtevik.Model;
using MvvmFoundation.Wpf;

namespace Galtevik.ViewModel
{
    public class BBoxVM : ObservableObject
    {
        // model
        private readonly BBox _bbox;
        /// <summary>
        /// Kept in a field so the observer stays referenced for as long as this view model.
        /// </summary>
        private PropertyObserver<BBox> _observer; // for props in model

        private bool _canEdit;

        #region properties
        public bool CanEdit
        {
            get { return _canEdit; }
            set
            {
                if (value != _canEdit)
                {
                    _canEdit = value;
                    RaisePropertyChanged("CanEdit");
                }
            }
        }

        public double Width
        {
            get { return _bbox.Width; }
        }

        public double Height
        {
            get { return _bbox.Height; }
        }

        public double X
        {
            get { return _bbox.X; }
            set
            {
                // Ignored while CanEdit is false or the value is unchanged; notifies Inner, not X,
                // so listeners of the rectangle see the move.
                if (CanEdit && value != _bbox.X)
                {
                    _bbox.X = value;
                    RaisePropertyChanged("Inner");
                }
            }
        }

        public double Y
        {
            get { return _bbox.Y; }
            set 
            {
                if (CanEdit && value != _bbox.Y)
                {
                    _bbox.Y = value;
                    RaisePropertyChanged("Inner");
                }
            }
        }

        public double Angle
        {
            get { return _bbox.Angle; }
            set
            {
                if (CanEdit && value != _bbox.Angle)
                {
                    _bbox.Angle = value;
                    RaisePropertyChanged("Angle");
                }
            }
        }

        public Rect Inner
        {
            // Built fresh on each read from the model's current values: X 10, Y 20, Width 30,
            // Height 40 give a rectangle from (10,20) to (40,60).
            get { return new Rect(X, Y, Width, Height); }
        }
        #endregion

        #region constructor
        /// <summary>
        /// Keeps the model and registers observer handlers, so Width, Height, X and Y changes on
        /// the model raise Inner and an Angle change raises Angle.
        /// </summary>
        public BBoxVM(BBox bbox_)
        {
            // setup model
            _bbox = bbox_;

            // setup observed props and trigger relevant events if model changes
            _observer = new PropertyObserver<BBox>(_bbox)
                .RegisterHandler(b => b.Width, onInnerChanged)
                .RegisterHandler(b => b.Height, onInnerChanged)
                .RegisterHandler(b => b.X, onInnerChanged)
                .RegisterHandler(b => b.Y, onInnerChanged)
                .RegisterHandler(b => b.Angle, onAngleChanged);
        }
        #endregion

        #region events fired when model changes
        private void onInnerChanged(BBox bbox)
        {
            RaisePropertyChanged("Inner");
        }

        private void onAngleChanged(BBox bbox)
        {
            RaisePropertyChanged("Angle");
        }
        #endregion
    }
}
