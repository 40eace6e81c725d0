// Stand-in for the Windows Image Acquisition automation library (WIA): one scanner device, which
// scans the page on its glass: the image file that the environment variable WIA_PAGE names, its
// pixels taken as scanned at the resolution asked for, or a blank white A4 page when WIA_PAGE is not
// set. The page is lightened or darkened by the brightness and contrast, and handed back as a BMP.
// To scan a picture: set WIA_PAGE=C:\path\to\strips.png, then start Galtevik.exe.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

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
			string path = Environment.GetEnvironmentVariable("WIA_PAGE");
			using (Image page = string.IsNullOrEmpty(path) ? null : Image.FromFile(path))
			using (Bitmap scan = page == null ? new Bitmap((int)(PageWidth * dpi), (int)(PageHeight * dpi), PixelFormat.Format24bppRgb) : new Bitmap(page.Width, page.Height, PixelFormat.Format24bppRgb))
			{
				using (Graphics graphics = Graphics.FromImage(scan))
				{
					graphics.Clear(Color.White);
					if (page != null)
						graphics.DrawImage(page, 0, 0, scan.Width, scan.Height);
				}

				// Each colour level, lightened or darkened, then spread from or drawn to the middle grey.
				byte[] levels = new byte[256];
				for (int v = 0; v < levels.Length; v++)
				{
					double level = Math.Max(0.0, Math.Min(255.0, v + 255.0 * Brightness));
					level = (level - 127.5) * (1.0 + Contrast) + 127.5;
					levels[v] = (byte)Math.Max(0.0, Math.Min(255.0, level));
				}

				BitmapData data = scan.LockBits(new Rectangle(0, 0, scan.Width, scan.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
				byte[] pixels = new byte[data.Stride * data.Height];
				Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
				for (int i = 0; i < pixels.Length; i++)
					pixels[i] = levels[pixels[i]];
				Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
				scan.UnlockBits(data);

				scan.SetResolution((float)dpi, (float)dpi);
				using (MemoryStream stream = new MemoryStream())
				{
					scan.Save(stream, ImageFormat.Bmp);
					return new ImageFile() { FileData = new Vector() { BinaryData = stream.ToArray() } };
				}
			}
		}
	}
}
