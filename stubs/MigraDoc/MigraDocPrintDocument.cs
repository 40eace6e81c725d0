// Stand-in for MigraDoc's printing class (MigraDoc.Rendering.Printing.MigraDocPrintDocument), which
// MigraDocCore lacks: a PrintDocument that prints one page for each page of the rendered document,
// each showing its page number only.
using System.Drawing;
using System.Drawing.Printing;
using MigraDocCore.Rendering;

namespace MigraDoc.Rendering.Printing
{
	public class MigraDocPrintDocument : PrintDocument
	{
		private readonly DocumentRenderer _renderer;
		private int _page;

		public MigraDocPrintDocument(DocumentRenderer renderer)
		{
			_renderer = renderer;
		}

		protected override void OnBeginPrint(PrintEventArgs e)
		{
			base.OnBeginPrint(e);
			_page = 0;
		}

		protected override void OnPrintPage(PrintPageEventArgs e)
		{
			base.OnPrintPage(e);
			_page++;
			int pageCount = _renderer.FormattedDocument.PageCount;
			using (Font font = new Font(FontFamily.GenericSansSerif, 10))
			{
				e.Graphics.DrawString(_page + " / " + pageCount, font, Brushes.Black, e.MarginBounds.Location);
			}
			e.HasMorePages = _page < pageCount;
		}
	}
}
