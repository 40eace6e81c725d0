/*
 * Holds one image and lets the user scan, load, save or reset it, handing its pixels and
 * calibration values to the shared _god wrapper. A scan or load fills _img, sets ImageState and
 * Filename, pushes data into _god, and then calls onImageSet, which clears the strip list and
 * stretches the box back over the whole image. PlaceBBox and PlaceGStrips later read boxes and
 * strip images back from _god and convert them from GodDPI pixels to WPF units. Calibration
 * validity is judged against CalibrationPeriod. Two multi-value converters turn the state, the
 * filename and the warning text into display strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using MvvmFoundation.Wpf;
using Galtevik.Model;
using System.Windows.Input;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Data;
using Galtevik.View;
using ZXing.Datamatrix;
using ZXing;
using Galtevik.Resources;
using System.Collections.ObjectModel;

namespace Galtevik.ViewModel
{
    public class ImageVM : ObservableObject
    {
        /// <summary>
        /// Resolution the scan is taken at and the image is relabelled to; every pixel-to-unit
        /// conversion below divides by it.
        /// </summary>
        public static readonly double GodDPI = 300.0;

        private String _AntigenWarningMessage = "";


        public enum EImageState { None, Scanned, Loaded, Saved };


        /// <summary>
        /// The image model whose Source, Width, Height and XDpi the rest of the class reads; it is
        /// replaced in place by Load, SetImage and Reset, never reassigned.
        /// </summary>
        public readonly Galtevik.Model.Image _img;
        
        /// <summary>
        /// PlaceBBox and ResetBbox write this model directly, and _bboxVM wraps the same instance
        /// so the view sees those writes.
        /// </summary>
        public Galtevik.Model.BBox _bbox;
        public BBoxVM _bboxVM;
        private ObservableCollection<GStrip> _gstrips;
        
        private RelayCommand _loadCommand;
        private RelayCommand _scanCommand;
        private RelayCommand _saveCommand;
        private EImageState _imgState;
        private String _filename;
        
        /// <summary>
        /// Wrapper injected through the constructor; it receives the input image, DPI and
        /// calibration data, and supplies the strip area, strip boxes and strip images.
        /// </summary>
        protected tl.god_wrapper _god;

        private PropertyObserver<ProtocolInfoVM> _protocolObserver;
        private bool _isFocused;


        /// <summary>
        /// Length of time a calibration date stays valid; the constructor sets it to 180 days, and
        /// both ProceedScan and ValidCalibration compare against it.
        /// </summary>
        public TimeSpan CalibrationPeriod { get; set; }
        /// <summary>
        /// Set true by Load when the file carries calibration metadata, by Scan through
        /// ValidCalibration, and false by Reset.
        /// </summary>
        public bool HasCalibrationParams { get; private set; }

        public double Width { get { return _img.Width; } }
        public double Height { get { return _img.Height; } }
        public ImageSource Source { get { return _img.Source; } }
        /// <summary>
        /// Rectangle at origin covering the whole image; it is raised as changed whenever the image
        /// or the strip area box is set, so bindings re-read the bounds.
        /// </summary>
        public Rect Outer { get { return new Rect(0, 0, Width, Height); } }
        public BBoxVM BBoxVM { get { return _bboxVM; } }
        public ObservableCollection<GStrip> GStrips { get { return _gstrips; } }

        public String AntigenWarningMessage
        {
            get { return _AntigenWarningMessage; }
            set 
            { 
                if(_AntigenWarningMessage != value)
                {
                    _AntigenWarningMessage = value;
                    RaisePropertyChanged("AntigenWarningMessage");
                }
            }
        }

        public EImageState ImageState
        {
            get { return _imgState; }
            private set { if (_imgState != value) { _imgState = value; RaisePropertyChanged("ImageState"); } }
        }

        public String Filename
        {
            get { return _filename; }
            private set { if (_filename != value) { _filename = value; RaisePropertyChanged("Filename"); } }
        }

        public bool IsFocused { get { return _isFocused; } set { if (_isFocused != value) { _isFocused = value; RaisePropertyChanged("IsFocused"); } } }

        /// <summary>
        /// Each command is created on the first read of its property and cached, so bindings always
        /// get the same instance.
        /// </summary>
        public ICommand ScanCommand { get { if (_scanCommand == null) _scanCommand = new RelayCommand(() => { Scan(); }); return _scanCommand; } }
        public ICommand LoadCommand { get { if (_loadCommand == null) _loadCommand = new RelayCommand(() => { Load(); }); return _loadCommand; } }
        public ICommand SaveCommand { get { if (_saveCommand == null) _saveCommand = new RelayCommand(() => { Save(); }); return _saveCommand; } }

        /// <summary>
        /// Starts with an empty image, a fresh box and strip list, no calibration, and a 180-day
        /// calibration period.
        /// </summary>
        public ImageVM(tl.god_wrapper g, ProtocolInfoVM protocolInfo_)
        {
            _imgState = EImageState.None;
            HasCalibrationParams = false;

            _img = new Galtevik.Model.Image();

            _bbox = new Galtevik.Model.BBox();
            _bboxVM = new BBoxVM(_bbox);
            _gstrips = new ObservableCollection<GStrip>();

            _god = g;

            // The protocol observer is registered only when a ProtocolInfoVM is supplied; without
            // one, protocol type changes never clear strips or reset the box.
            if(protocolInfo_ != null)
            {
                _protocolObserver = new PropertyObserver<ProtocolInfoVM>(protocolInfo_).RegisterHandler(p => p.SelectedType, onProtocolTypeChanged);
            }

            CalibrationPeriod = new TimeSpan(180, 0, 0, 0);
        }


        /// <summary>
        /// Returns false when the user declines to scan without a valid calibration or when
        /// anything throws, in which case a general scanner error is shown; returns true only after
        /// the image is loaded and sent to _god.
        /// </summary>
        public bool Scan()
        {
            try
            {
                var sc = new Scanner(0.0, 0.0);
                // Calibration is looked up by the scanner's device id, so each device keeps its
                // own stored values; a null result still allows scanning if the user agrees.
                CalibrationParams calibParams = CalibrationParams.LoadFromRegistry(sc.DeviceId);
                
                //only if we are calibrated
                if (ProceedScan(calibParams))
                {
                    //set the brightness and contrast
                    if(calibParams != null)
                    {
                        // Stored brightness and contrast are applied before scanning; with no
                        // stored values both fall back to 0.0.
                        sc.setBrightness(calibParams.Brightness);
                        sc.setContrast(calibParams.Contrast);
                    }
                    else
                    {
                        sc.setBrightness(0.0);
                        sc.setContrast(0.0);
                    }

                    //scan
                    byte[] imgData = ((WIA.IImageFile)sc.scan(GodDPI)).FileData.BinaryData as byte[];

                    //load the image structure
                    _img.Load(new MemoryStream(imgData));

                    //the intended state
                    ImageState = EImageState.Scanned;
                    // A scanned image has no file, so Filename is cleared; ImageInfoTextConverter
                    // still shows text for the Scanned state.
                    Filename = null;

                    //set calibration status
                    HasCalibrationParams = ValidCalibration(calibParams);
                    // HasCalibrationParams can be false even after a successful scan, e.g. when
                    // the user chose to proceed with an expired calibration.
                    AntigenWarningMessage = "";

                    // Must run after _img holds the scan, because it reads the pixels back out of
                    // _img.Source.
                    onImageScanned(calibParams);

                    return true;
                }
            }
            catch (Exception e)
            {
                //we failed to scan, show some message
                TaskDialogLocalizedWrapper.ShowMessage(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), AppErrorMessages.ScannerGeneralError, AppErrorMessages.MessageBoxCaptionError, TaskDialogInterop.TaskDialogCommonButtons.Close, TaskDialogInterop.VistaTaskDialogIcon.Error);
            }
        
            return false;
        }


        /// <summary>
        /// Lets the user pick a file, has _god load it, mirrors _god.input_image into _img, decodes
        /// a Data Matrix code, and applies calibration from the file's metadata. Returns true only
        /// if the whole sequence finishes; a cancelled dialog, a false return from
        /// load_input_image, or any exception leaves it false.
        /// </summary>
        public bool Load()
        {
            var dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.Title = Galtevik.Resources.Resources.LoadImgFileDlgTitle;
            dlg.Filter = Galtevik.Resources.Resources.SaveImgFileFilter;
            dlg.InitialDirectory = Galtevik.Model.Settings.ImageFileDialogPath;
            dlg.RestoreDirectory = true;

            bool returnValue = false;

            if(dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                using (new WaitCursor())
                {
                    try
                    {
                        // Calibration from the previous image is cleared first, so a file without
                        // calibration metadata does not inherit old values.
                        _god.clear_calibration_data();
                        if (_god.load_input_image(dlg.FileName))
                        {
                            //load the image from disk only for short (time) period
                            BitmapImage bi = new BitmapImage();
                            using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(dlg.FileName)))
                            {
                                bi.BeginInit();
                                bi.CacheOption = BitmapCacheOption.None;
                                bi.StreamSource = ms;
                                bi.EndInit();
                            }

                            // _img is built from _god's copy of the input at GodDPI, so the view
                            // shows the same pixels that _god works on.
                            _img.SetImage(ImageSerializer.convert(_god.input_image, GodDPI, GodDPI));

                            //decode calibration
                            var cropped = new CroppedBitmap(_img.Source as BitmapSource, new Int32Rect(520, 1160, 160, 150));
                            // The angle starts at 0 and ends at 270 degrees; a 160 by 150 crop
                            // becomes 150 by 160 after rotation, and 300 by 320 after the 2x scale
                            // below.
                            var transformed = new TransformedBitmap(cropped, new RotateTransform());
                            (transformed.Transform as RotateTransform).Angle += 270;

                            var codeImg = ImageSerializer.convert(new TransformedBitmap(transformed.Clone(), new ScaleTransform(2.0, 2.0)).Clone());

                            // ZXing binarizes the luminance of the scaled region, and
                            // DataMatrixReader then tries to decode a code from it.
                            var binarizer = new ZXing.Common.HybridBinarizer(new RGBLuminanceSource(codeImg.data, codeImg.width, codeImg.height));
                            BinaryBitmap binaryBitmap = new BinaryBitmap(binarizer);

                            var result = new DataMatrixReader().decode(binaryBitmap);
                            
                            // DPI is rounded to an integer for _god, e.g. an XDpi of 299.97
                            // becomes 300.
                            _god.dpi = (int)Math.Round(_img.XDpi);
                            CalibrationParams calibParams = CalibrationParams.LoadFromMetadata(dlg.FileName);
                            if(calibParams != null)
                            {
                                // Base dark, white and gamma values are always set from the
                                // metadata; the extended set is added only when Extended is true,
                                // with a missing brightness passed as 0.
                                _god.set_calibration_data(calibParams.Dark, calibParams.White, calibParams.Gamma);
            
                                if(calibParams.Extended)
                                {
                                    _god.set_extended_calibration_data(calibParams.ExtendedSaturation, calibParams.ExtendedContrast, calibParams.ExtendedGamma, calibParams.ExtendedBrightness.GetValueOrDefault(0));
                                }

                                //image with calibration params
                                HasCalibrationParams = true;
                            }
                            else
                            {
                                // A missing calibration is only a warning; loading continues and
                                // the image is still marked Loaded.
                                TaskDialogLocalizedWrapper.ShowMessage(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), ScannerCalibration.MessageImageFileWithoutCalibration, ScannerCalibration.MessageBoxCaption, TaskDialogInterop.TaskDialogCommonButtons.Close, TaskDialogInterop.VistaTaskDialogIcon.Warning);
                                
                                //image with no calibration params
                                HasCalibrationParams = false;
                            }

                            // The decoded text is passed on only when decoding produced a result;
                            // otherwise dtek_calibration keeps its current value.
                            if(result != null)
                            {
                                _god.dtek_calibration = result.Text;
                            }

                            //the intended state
                            ImageState = EImageState.Loaded;
                            Filename = dlg.FileName;
                            AntigenWarningMessage = "";

                            //for file dialog, so we can start it in this folder
                            Galtevik.Model.Settings.ImageFileDialogPath = System.IO.Path.GetDirectoryName(Filename);

                            // Resets strips and the box to the newly loaded image bounds, after
                            // Filename and the dialog folder are updated.
                            onImageSet();

                            returnValue = true;
                        }
                        else
                        {
                            TaskDialogLocalizedWrapper.ShowMessage(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),AppErrorMessages.OpenImageError, AppErrorMessages.MessageBoxCaptionError, TaskDialogInterop.TaskDialogCommonButtons.Close, TaskDialogInterop.VistaTaskDialogIcon.Error);
                        }
                    }
                    catch (tl.exported.error e)
                    {
                        // Errors raised by _god go to GodErrorHandler by error code; any other
                        // exception is shown with its message.
                        GodErrorHandler.HandleError(e.code);
                    }
                    catch (Exception e)
                    {
                        TaskDialogLocalizedWrapper.ShowMessage(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), e.Message);
                    }
                }
            }

            return returnValue;
        }


        /// <summary>
        /// Writes the current input image through _god, then stores _god's current calibration
        /// values and _img's resolution as metadata in that file.
        /// </summary>
        public void Save()
        {
            var dlg = new System.Windows.Forms.SaveFileDialog();
            dlg.Title = Galtevik.Resources.Resources.SaveImgFileDlgTitle;
            dlg.Filter = Galtevik.Resources.Resources.SaveImgFileFilter;
            dlg.InitialDirectory = Galtevik.Model.Settings.ImageFileDialogPath;
            dlg.RestoreDirectory = true;

            if(dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string ext = System.IO.Path.GetExtension(dlg.FileName).ToLowerInvariant();
                // Any name without a .jpg or .jpeg extension gets .jpg appended, so "scan" becomes
                // "scan.jpg" and "scan.png" becomes "scan.png.jpg".
                if (ext != ".jpg" && ext != ".jpeg")
                {
                    dlg.FileName += ".jpg";
                }

                using (new WaitCursor())
                {
                    try
                    {
                        _god.save_input_image(dlg.FileName);

                        // Calibration is read back from _god rather than from the load or scan
                        // path, so the file records whatever _god currently holds.
                        var current = _god.calibration_data;
                        CalibrationParams calib = new CalibrationParams()
                        {
                            Dark = current.dark,
                            White = current.white,
                            Gamma = current.gamma,
                            Extended = current.extended,
                            ExtendedSaturation = current.extended_saturation,
                            ExtendedContrast = current.extended_contrast,
                            ExtendedGamma = current.extended_gamma,
                            ExtendedBrightness = current.extended_brightness
                        };
                        // Metadata is written only after _god has produced the file at this path.
                        calib.SaveToMetadata(dlg.FileName);

                        _img.SaveResolutionToMetadata(dlg.FileName);

                        //the intended state
                        ImageState = EImageState.Saved;
                        // State and filename change only if saving and both metadata writes
                        // succeed; an exception leaves the previous state shown.
                        Filename = dlg.FileName;

                        //for file dialog, so we can start it in this folder
                        Galtevik.Model.Settings.ImageFileDialogPath = System.IO.Path.GetDirectoryName(Filename);
                    }
                    catch (tl.exported.error e)
                    {
                        GodErrorHandler.HandleError(e.code);
                    }
                    catch (Exception e)
                    {
                        TaskDialogLocalizedWrapper.ShowMessage(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Empties the image and returns to the None state with no file, calibration or warning;
        /// onImageSet then clears strips and sizes the box to the emptied image.
        /// </summary>
        public void Reset()
        {
            _img.Reset();

            //the intended state
            ImageState = EImageState.None;
            Filename = null;
            HasCalibrationParams = false;
            AntigenWarningMessage = "";

            onImageSet();
        }

        /// <summary>
        /// Reads the strip area box from _god as a center and size in GodDPI pixels and converts it
        /// to a top-left corner in WPF units, 96 per inch. For example, a center x of 600 and a
        /// width of 300 give X = (600 - 150) * 96 / 300 = 144 and Width = 96.
        /// </summary>
        public void PlaceBBox()
        {
            try
            {
                //get strip_area bbox from GOD and place it in image
                var strip_area_bbox = _god.strip_area_bbox;
                var c = (System.Drawing.Point)strip_area_bbox.center;
                var sz = (System.Drawing.Size)strip_area_bbox.size;

                _bbox.X = (c.X - sz.Width/2.0) * 96 / GodDPI;
                _bbox.Y = (c.Y - sz.Height/2.0) * 96 / GodDPI;
                _bbox.Width = sz.Width * 96 / GodDPI;
                _bbox.Height = sz.Height * 96 / GodDPI;
                // The angle from _god is converted from radians to degrees, so pi/2 becomes 90.
                _bbox.Angle = strip_area_bbox.angle * 180 / Math.PI;

                RaisePropertyChanged("Outer");
            }
            catch(tl.exported.error e)
            {
                GodErrorHandler.HandleError(e.code);
            }
        }

        /// <summary>
        /// Rebuilds the strip list from _god, using the same center-to-corner and pixel-to-unit
        /// conversion as PlaceBBox. Each strip has its own try, so a failing strip is reported and
        /// skipped while the rest are still added; the outer catch covers a failure reading
        /// strip_count.
        /// </summary>
        public void PlaceGStrips()
        {
            _gstrips.Clear();
            try
            {
                int num_gstrips = _god.strip_count;
                for (int i = 0; i < num_gstrips; ++i)
                {
                    try
                    {
                        var gstrip_bbox = _god.get_strip_bbox(i);

                        //create and fill GStrip struct
                        GStrip gs = new GStrip();

                        var c = (System.Drawing.Point)gstrip_bbox.center;
                        var sz = (System.Drawing.Size)gstrip_bbox.size;

                        gs.X = (c.X - sz.Width/2.0) * 96 / GodDPI;
                        gs.Y = (c.Y - sz.Height/2.0) * 96 / GodDPI;
                        gs.Width = sz.Width * 96 / GodDPI;
                        gs.Height = sz.Height * 96 / GodDPI;
                        gs.Angle = gstrip_bbox.angle * 180 / Math.PI;
                        gs.Selected = true;
                        // Strip numbers are 1-based, so index 0 is strip 1; every new strip starts
                        // selected.
                        gs.StripNumber = i + 1;

                        var gstrip_img = _god.get_strip_image(i);
                        TransformedBitmap tb = new TransformedBitmap();
                        tb.BeginInit();
                        // The strip image is tagged at 96 DPI, so its pixels map one-to-one to WPF
                        // units, and then it is rotated 270 degrees for display.
                        tb.Source = ImageSerializer.convert(gstrip_img, 96, 96);
                        tb.Transform = new RotateTransform(270);
                        tb.EndInit();
                        
                        gs.StripImg = tb;
                        // DPI records the resolution of the source image at GodDPI, not the 96
                        // used for StripImg.
                        gs.DPI = GodDPI;

                        //put it in the list
                        _gstrips.Add(gs);
                    }
                    catch(tl.exported.error e)
                    {
                        GodErrorHandler.HandleError(e.code);
                    }
                }
            }
            catch (tl.exported.error e)
            {
                GodErrorHandler.HandleError(e.code);
            }
        }


        /// <summary>
        /// Relabels the scanned bitmap at GodDPI, serializes it for _god, and sends it along with
        /// the DPI and any calibration values; onImageSet runs even when sending failed.
        /// </summary>
        private void onImageScanned(CalibrationParams cp_)
        {
            //get the source as bitmap source
            var b = _img.Source as BitmapSource;

            //get the parameters
            var w = b.PixelWidth;
            var h = b.PixelHeight;
            // Bits per pixel are rounded up to whole bytes, so 24 bpp gives 3 bytes and a 2550
            // pixel row gives a stride of 7650.
            var stride = w * ((b.Format.BitsPerPixel + 7) / 8);

            var p = new byte[stride * h];
            // The raw pixels are copied so they can be rebuilt at a new DPI; the new bitmap uses
            // the same width, height and stride labelled Bgr24.
            b.CopyPixels(p, stride, 0);

            //change DPI -> god works on 300 DPI resolution
            _img.SetImage(BitmapSource.Create(w, h, GodDPI, GodDPI, PixelFormats.Bgr24, null, p, stride));

            //serialize it into god
            var god_image = ImageSerializer.convert(_img.Source as BitmapSource);

            //send it to GOD
            try
            {
                // As in Load, old calibration is cleared before the new image and values are set,
                // so a scan without stored calibration leaves _god with none.
                _god.clear_calibration_data();
                _god.input_image = god_image;
                _god.dpi = (int)Math.Round(_img.XDpi);
                
                if(cp_ != null)
                {
                    _god.set_calibration_data(cp_.Dark, cp_.White, cp_.Gamma);
                
                    if(cp_.Extended)
                    {
                        _god.set_extended_calibration_data(cp_.ExtendedSaturation, cp_.ExtendedContrast, cp_.ExtendedGamma, cp_.ExtendedBrightness.GetValueOrDefault(0));
                    }
                }
            }
            catch (tl.exported.error e)
            {
                GodErrorHandler.HandleError(e.code);
            }
            catch (Exception e)
            {
                TaskDialogLocalizedWrapper.ShowMessage(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), e.Message);
            }

            onImageSet();
        }


        /// <summary>
        /// event after the image got set, it could be through scaning, loading or erasing
        /// </summary>
        protected virtual void onImageSet()
        {
            // Strips belong to the previous image, so they are dropped before bindings refresh.
            GStrips.Clear();

            //if we want the source to be bindable
            RaisePropertyChanged("Source");

            //for width and height of boundaries
            RaisePropertyChanged("Outer");

            //for fixed widget of image
            ResetBbox();
        }


        /// <summary>
        /// Runs when the observed protocol's SelectedType changes; strips and the box from the old
        /// type are discarded.
        /// </summary>
        private void onProtocolTypeChanged(ProtocolInfoVM p)
        {
            GStrips.Clear();
            ResetBbox();
        }


        /// <summary>
        /// After zeroing, the box takes the current image Width and Height from _img, covering the
        /// whole image with no rotation; for an empty image both stay whatever _img reports.
        /// </summary>
        protected void ResetBbox()
        {
            //we must zero the position first, otherwise we will get size error
            //to be safe, we set width and height to 0 too
            _bbox.Width = 0;
            _bbox.Height = 0;
            _bbox.Angle = 0;
            _bbox.X = 0;
            _bbox.Y = 0;

            _bbox.Width = Width;
            _bbox.Height = Height;
        }


        /// <summary>
        /// A non-null calibration with a precalibrated scanner setting always proceeds; a stored
        /// calibration date defers to the date check. Null parameters, or parameters without a
        /// date, lead to a Yes/No prompt, and only Yes proceeds.
        /// </summary>
        private bool ProceedScan(CalibrationParams cp_)
        {
            //perhaps there is a precaibrated scanner? calibrations
            //do not matter 
            if (cp_ != null && Galtevik.Model.Settings.PrecalibratedScanner != null)
            {
                return true;
            }
            else if(cp_ != null && cp_.Calibrated.HasValue)
            {
                return ProceedScan(cp_.Calibrated.Value);
            }

            //if no calibration parameters, just show message that we never checked the calibration
            return TaskDialogLocalizedWrapper.ShowMessage(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), ScannerCalibration.MessageNeverCalibrated, ScannerCalibration.MessageBoxCaption, TaskDialogInterop.TaskDialogCommonButtons.YesNo) == TaskDialogInterop.TaskDialogSimpleResult.Yes;
        }

        /// <summary>
        /// Proceeds silently while calibrated + CalibrationPeriod is later than now; with 180 days,
        /// a date 100 days ago passes and one 200 days ago triggers a prompt showing that date.
        /// </summary>
        private bool ProceedScan(DateTime calibrated)
        {
            //see if the calibration has expired
            if (calibrated + CalibrationPeriod > DateTime.Now)
            {
                return true;
            }
            else
            {
                //prepare the message
                String cal = ScannerCalibration.MessageCalibrationExpired + calibrated.ToShortDateString() + ScannerCalibration.MessageCalibrationProceed;

                //ask the user if he wants to proceed
                return TaskDialogLocalizedWrapper.ShowMessage(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), cal, ScannerCalibration.MessageBoxCaption, TaskDialogInterop.TaskDialogCommonButtons.YesNo) == TaskDialogInterop.TaskDialogSimpleResult.Yes;
            }
        }


        /// <summary>
        /// Applies the same rules as ProceedScan but never prompts: null parameters, or parameters
        /// without a date and with no precalibrated scanner, count as invalid.
        /// </summary>
        private bool ValidCalibration(CalibrationParams cp_)
        {
            if(cp_ == null)
            {
                //there must be calibration params
                return false;
            }
            else if(Galtevik.Model.Settings.PrecalibratedScanner != null)
            {
                //if there is a predefined scanner we are calibrated
                return true;
            }
            else if(cp_.Calibrated.HasValue)
            {
                //see if the calibration is still valid
                return cp_.Calibrated.Value + CalibrationPeriod > DateTime.Now;
            }

            return false;
        }
    }


    /// <summary>
    /// Reads only the third binding value; a null, non-string or empty value yields an empty
    /// string, otherwise the warning text is returned unchanged.
    /// </summary>
    public class AntigenInfoTextConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var warningMessage = values[2] as String;

            String retString = "";

            if (!String.IsNullOrEmpty(warningMessage))
            {
                retString = warningMessage;
            }

            return retString;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way converter; writing back is not supported.
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Builds the image status text from the state (first value) and the filename (second value).
    /// </summary>
    public class ImageInfoTextConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var imgState = values[0] as ImageVM.EImageState?;
            var filename = values[1] as String;
            var bbox = values[2] as BBox;
            
            String retString = "";

            // A filename is required except for Scanned. None, a null state, or Loaded or Saved
            // without a filename all give an empty string; e.g. Loaded with "a.jpg" gives the
            // loaded-image prefix followed by "a.jpg".
            if (imgState.HasValue && (filename != null || imgState.Value == ImageVM.EImageState.Scanned))
            {
                switch (imgState.Value)
                {
                    case ImageVM.EImageState.Loaded:
                        retString += Galtevik.Resources.Resources.StatusBarLoadedImageText + filename;
                        break;
                    case ImageVM.EImageState.Saved:
                        retString += Galtevik.Resources.Resources.StatusBarSavedImageText + filename;
                        break;
                    case ImageVM.EImageState.Scanned:
                        retString += Galtevik.Resources.Resources.StatusBarScannedImageText;
                        break;
                }
            }
           
            return retString;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way converter; writing back is not supported.
            throw new NotSupportedException();
        }
    }
}
