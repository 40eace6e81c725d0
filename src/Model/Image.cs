/*
 * Holds one WPF image with its DPI and size, and can write it back out as JPEG. The image comes
 * either from a memory stream or from an existing bitmap. Load and SetImage both copy the bitmap's
 * DPI and size into the public properties. SaveResolutionToMetadata later rounds those DPI values
 * and stamps them into a saved file's EXIF tags through the external exiv2 tool. Reset drops the
 * image and zeroes every number.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Galtevik.Model
{
    public class Image
    {
        private ImageSource _img;

        public double XDpi { get; set; }
        public double YDpi { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        public ImageSource Source { get { return _img; } }

        public void Load(MemoryStream ms)
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile;
            // OnLoad decodes the whole stream during EndInit, so the bitmap keeps no tie to the
            // stream afterward.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = ms;
            bi.EndInit();
            _img = bi;
            XDpi = bi.DpiX;
            YDpi = bi.DpiY;
            // Width and Height are device-independent units, derived from pixel size and DPI, not
            // raw pixels.
            Width = bi.Width;
            Height = bi.Height;
        }

        public void SetImage(BitmapSource img_)
        {
            _img = img_;
            XDpi = img_.DpiX;
            YDpi = img_.DpiY;
            Width = img_.Width;
            Height = img_.Height;
        }

        public void Save(Stream s)
        {
            JpegBitmapEncoder encoder = new JpegBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(_img as BitmapSource));
            encoder.Save(s);
        }

        /// <summary>
        /// Exiv2 writes DPI not as float but rational.
        /// </summary>
        public void SaveResolutionToMetadata(String filename_)
        {
            var p = new System.Diagnostics.Process();
            var pStartInfo = new System.Diagnostics.ProcessStartInfo();
            pStartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            pStartInfo.FileName = "exiv2.exe";
            // Each DPI is rounded to a whole-number rational, e.g. 95.6 becomes "96/1";
            // ResolutionUnit 2 means inches in EXIF.
            pStartInfo.Arguments = "-M \"set Exif.Image.XResolution " + ((int)Math.Round(XDpi)).ToString() + "/1\" -M \"set Exif.Image.YResolution " + ((int)Math.Round(YDpi)).ToString() + "/1\" -M \"set Exif.Image.ResolutionUnit 2\" \"" + filename_ + "\"";
            pStartInfo.UseShellExecute = false;
            pStartInfo.CreateNoWindow = true;
            p.StartInfo = pStartInfo;
            p.Start();
            // Blocks the caller until exiv2 exits, so the tool is done with the file on return.
            p.WaitForExit();
        }

        public void Reset()
        {
            _img = null;
            XDpi = 0.0;
            YDpi = 0.0;
            Width = 0.0;
            Height = 0.0;
        }
    }
}
