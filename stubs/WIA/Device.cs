// Stand-in for the Windows Image Acquisition automation library (WIA): one scanner device, which
// hands back a blank white page, lightened or darkened by its brightness and contrast, at the
// resolution asked for.
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WIA
{
	public interface IVector
	{
		object BinaryData { get; }
	}

	public interface IImageFile
	{
		IVector FileData { get; }
	}

	public class Vector : IVector
	{
		public object BinaryData { get; set; }
	}

	public class ImageFile : IImageFile
	{
		public IVector FileData { get; set; }
	}

	public class Device
	{
		// The size of an A4 page, in inches.
		private const double PageWidth = 8.27;
		private const double PageHeight = 11.69;

		public string DeviceID
		{
			get { return "WIA-SCANNER-0000"; }
		}

		/// <summary>-1.0 (darkest) to 1.0 (lightest); 0.0 leaves the page as scanned.</summary>
		public double Brightness { get; set; }

		/// <summary>-1.0 (flat) to 1.0 (hardest); 0.0 leaves the page as scanned.</summary>
		public double Contrast { get; set; }

		/// <summary>
		/// Scans the page at dpi and returns it as a 24-bit BMP file.
		/// </summary>
		public IImageFile Transfer(double dpi)
		{
			int width = (int)(PageWidth * dpi);
			int height = (int)(PageHeight * dpi);
			double level = 255.0 * (1.0 + Math.Min(Brightness, 0.0));
			level = (level - 127.5) * (1.0 + Contrast) + 127.5;
			byte grey = (byte)Math.Max(0.0, Math.Min(255.0, level));

			int stride = width * 3;
			byte[] pixels = new byte[stride * height];
			for (int i = 0; i < pixels.Length; i++)
				pixels[i] = grey;

			BmpBitmapEncoder encoder = new BmpBitmapEncoder();
			encoder.Frames.Add(BitmapFrame.Create(BitmapSource.Create(width, height, dpi, dpi, PixelFormats.Bgr24, null, pixels, stride)));
			using (MemoryStream stream = new MemoryStream())
			{
				encoder.Save(stream);
				return new ImageFile() { FileData = new Vector() { BinaryData = stream.ToArray() } };
			}
		}
	}
}
