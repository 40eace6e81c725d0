namespace Galtevik.ViewModel
{
    /// <summary>
    /// The scanner, driven through WIA. DeviceId names it in the stored calibration.
    /// </summary>
    public class Scanner
    {
        private WIA.Device _device = new WIA.Device();

        /// <summary>
        /// Opens the scanner with the given brightness and contrast, each from -1.0 to 1.0.
        /// </summary>
        public Scanner(double brightness_, double contrast_)
        {
            setBrightness(brightness_);
            setContrast(contrast_);
        }

        public string DeviceId
        {
            get { return _device.DeviceID; }
        }

        public void setBrightness(double brightness_)
        {
            _device.Brightness = brightness_;
        }

        public void setContrast(double contrast_)
        {
            _device.Contrast = contrast_;
        }

        /// <summary>
        /// Scans one page at dpi; the result is a WIA.IImageFile.
        /// </summary>
        public object scan(double dpi_)
        {
            return _device.Transfer(dpi_);
        }
    }
}
