using System.Windows.Media;
using System.Windows.Media.Imaging;
using tl.exported;

namespace Galtevik.ViewModel
{
	/// <summary>
	/// Copies pixels between WPF bitmaps and the library's images, which hold 24-bit BGR rows top
	/// to bottom with no padding.
	/// </summary>
	public static class ImageSerializer
	{
		public static image_wrapper convert(BitmapSource src)
		{
			var bgr = new FormatConvertedBitmap(src, PixelFormats.Bgr24, null, 0);
			var img = new image_wrapper { width = bgr.PixelWidth, height = bgr.PixelHeight };
			img.data = new byte[img.width * img.height * 3];
			bgr.CopyPixels(img.data, img.width * 3, 0);
			return img;
		}

		public static BitmapSource convert(image_wrapper img, double dpiX, double dpiY)
		{
			return BitmapSource.Create(img.width, img.height, dpiX, dpiY, PixelFormats.Bgr24, null, img.data, img.width * 3);
		}
	}
}
