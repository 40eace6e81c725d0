// Stand-in for MigraDoc's printing class (MigraDoc.Rendering.Printing.MigraDocPrintDocument), which
// MigraDocCore lacks: a PrintDocument that renders the document's pages into a PDF in memory, then
// prints each page as an image, rasterized by Docnet (pdfium) at the printer's resolution.
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using MigraDocCore.Rendering;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace MigraDoc.Rendering.Printing
{
	public class MigraDocPrintDocument : PrintDocument
	{
		private readonly DocumentRenderer _renderer;
		private byte[] _pdf;
		private int _page;

		public MigraDocPrintDocument(DocumentRenderer renderer)
		{
			_renderer = renderer;
		}

		protected override void OnBeginPrint(PrintEventArgs e)
		{
			base.OnBeginPrint(e);
			PdfDocument document = new PdfDocument();
			for (int page = 1; page <= _renderer.FormattedDocument.PageCount; page++)
			{
				PageInfo info = _renderer.FormattedDocument.GetPageInfo(page);
				PdfPage pdfPage = document.AddPage();
				pdfPage.Width = info.Width;
				pdfPage.Height = info.Height;
				pdfPage.Orientation = info.Orientation;
				using (XGraphics graphics = XGraphics.FromPdfPage(pdfPage))
				{
					graphics.MUH = PdfFontEncoding.Unicode;
					_renderer.RenderPage(graphics, page);
				}
			}
			using (MemoryStream stream = new MemoryStream())
			{
				document.Save(stream, false);
				_pdf = stream.ToArray();
			}
			_page = 0;
		}

		protected override void OnPrintPage(PrintPageEventArgs e)
		{
			base.OnPrintPage(e);
			// pdfium scales by pixels per point; a point is 1/72 inch.
			double scale = System.Math.Max(e.Graphics.DpiX, e.Graphics.DpiY) / 72.0;
			using (IDocReader reader = DocLib.Instance.GetDocReader(_pdf, new PageDimensions(scale)))
			using (IPageReader page = reader.GetPageReader(_page))
			using (Bitmap bitmap = new Bitmap(page.GetPageWidth(), page.GetPageHeight(), PixelFormat.Format32bppArgb))
			{
				// pdfium's pixels are B-G-R-A, as the bitmap's, row after row with no padding.
				BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
				byte[] pixels = page.GetImage();
				Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
				bitmap.UnlockBits(data);
				e.Graphics.DrawImage(bitmap, e.PageBounds);
			}
			_page++;
			e.HasMorePages = _page < _renderer.FormattedDocument.PageCount;
		}
	}
}
