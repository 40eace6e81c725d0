/*
 * Builds a printable results document for a batch of analysed strips with MigraDocCore. Each
 * selected strip's image, line intensities, line assignments, test verdicts and explanatory
 * remarks are laid out in bordered tables inside framed A4 sections. The constructor records which
 * strips are selected and defines margins and styles. IndividualFancy then adds one section per
 * selected strip, and OverallFancy adds one section per block of up to MaxColsPerTable strips
 * placed side by side. Both write strip images to files under TempPath before placing them.
 * Counters of flagged lines are filled while the tables are built, then read and zeroed by the
 * remarks methods that run after them.
 */
using System;
using System.Linq;
using System.IO;
using System.Globalization;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using MigraDocCore.DocumentObjectModel.Shapes.Charts;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using tl.exported;


namespace Galtevik.Model
{
    /// <summary>
    /// All strip access goes through _selected_strips, so a loop index i means the i-th selected
    /// strip and _results[_selected_strips[i]] is the strip itself. Loop bounds such as StripCount
    /// count selected strips only, never all of _results.
    /// </summary>
    public class Report
    {
        /// <summary>
        /// Compared with "BlueDiver" and "BLOT" to choose the layout, passed as the first key to
        /// every TextTable.GetText lookup, and printed in front of the protocol name in headings.
        /// </summary>
        string		_type;
        /// <summary>
        /// Supplies the protocol name used as the second TextTable key, the ordered list of
        /// protocol line names (Lines) that OverallTable walks row by row, and the Conjugate suffix
        /// that selects which control line is shown.
        /// </summary>
        ProtocolName _name;
        /// <summary>
        /// Test names, in the order of the verdict rows. Index i is matched to strip.Tests[i], and
        /// the same order numbers the asterisk remarks in both the tables and the remarks blocks.
        /// </summary>
        List<string> _tests;
        string _batch;
        List<GStrip>_results;
        /// <summary>
        /// Indices into _results of the strips whose Selected flag was set at construction, kept in
        /// their original order.
        /// </summary>
        List<int> _selected_strips;
        string _author;
        Document _document;
        /// <summary>
        /// When true, every remarks block appends the uncalibrated-image note. This holds for each
        /// strip page and each overall table.
        /// </summary>
        public bool CalibrationAlert {get;set;}
        private string _temp_path;
        const int _MaxColsPerTable = 10;
        /// <summary>
        /// Number of strip columns per overall table and number of strips per table: 8 for
        /// BlueDiver, 10 otherwise. OverallFancy creates this many strip columns even when the last
        /// table holds fewer strips.
        /// </summary>
        public int MaxColsPerTable { get { if (_type == "BlueDiver") return 8; else return _MaxColsPerTable; } }
        public int StripCount { get { return _selected_strips.Count; } }
        /// <summary>
        /// Halves the strip count when it exceeds the per-table limit, rounding up. For example, 13
        /// strips with limit 10 give 13/2+1 = 7, and 12 give 6. Counts at or below the limit, such
        /// as 9, are returned unchanged.
        /// </summary>
        public int ColCount {
            get {
                int cnt = StripCount;
                if (cnt > MaxColsPerTable) {
                    if ((cnt % 2) == 0) { return cnt / 2; }
                    else { return cnt / 2 + 1; }
                } else { return cnt; }
            }
        }
		public int ColCountIndividual {
			get {
				return 5;
			}
		}
        /// <summary>
        /// Shares 161 mm among the strip columns so that, together with the 30 mm pivot column, the
        /// overall table is 191 mm wide, matching TableWidth. A limit of 10 gives 16.1 mm per
        /// column, and 8 gives 20.125 mm.
        /// </summary>
        public double ColWidth { get { return 161.0 / MaxColsPerTable; } }
		/// <summary>
		/// With five columns this is 161 / 5 = 32.2 mm.
		/// </summary>
		public double ColWidthIndividual {
			get {
				return 161.0 / ColCountIndividual;
			}
		}
        /// <summary>
        /// Page size in millimetres (A4). With 8 mm margins on each side, 210 - 16 = 194 gives
        /// MainFrameWidth and 297 - 16 = 281 gives MainFrameHeight.
        /// </summary>
        const double PageWidth = 210;
        const double PageHeight = 297;
        const double PageMargin=8;
        const double PageBottomMargin = 8;
        const double TableWidth = 191;
        const double MainFrameWidth = 194;
        const double MainFrameHeight=281;
        const double DefaultBorderWidth = 1.1;
        const double OuterBorderWidht = 0.5;
        const double InnerBorderWidth = 0.3;
        const double BindingFramePadding = 1;
        const double BindingFrameWidth = 0.5;
        const double OverallStripHeight = 40;
        const double IndividualStripWidth = 140;
        /// <summary>
        /// Bit tested in test verdicts to print the test-disabled text. It is checked only after
        /// the positive, negative and borderline cases.
        /// </summary>
        const uint AssignDisabled = ViewModel.ResultsVM.TEST_DISABLED;
        /// <summary>
        /// Flag counters are incremented while rows are built in StripImageHeaders, IndividualTable
        /// and OverallTable. The remarks methods print a note for each non-zero counter and set
        /// most of them back to zero, so the next strip page or overall table starts counting
        /// afresh.
        /// </summary>
        public int NumUnclearLines { get; set; }
        public int NumRejectedLines { get; set; }
        public int NumOutsideLines { get; set; }
        public int NumRefLineFails { get; set; }
		public int NumAntigenWarnings { get; set; }
        public int NumStartLineFails { get; set; }
        public int NumStartLineCorrections { get; set; }
        public int NumConjugateFails { get; set; }

        const double Heading1BottomPadding = 6;
        const double BlotNameBottomPadding = 5;
        const double BlotInfoBottomPadding = 5;

        /// <summary>
        /// Column layout of the per-strip table. The widths sum to 30+30+20+20+35+56 = 191 mm,
        /// equal to TableWidth. The index constants address cells, so PivotColIndex +
        /// AssignmentColIndex is 4 (the assignment column) and minus one is 3 (the intensity
        /// column).
        /// </summary>
        const double PivotColWidth = 30;
        const int PivotColIndex = 0;
        const double NameColWidth = 30;
        const int NameColIndex = 1;
        const double PositionColWidth = 20;
        const int PositionColIndex = 2;
        const double IntensityColWidth = 20;
        const int IntensityColIndex = 3;
        const double AssignmentColWidth = 35;
        const int AssignmentColIndex = 4;
        const double AntibodiesColWidth = 56;
        const int AntibodiesColIndex = 5;

        /// <summary>
        /// Number of overall tables, rounded up. For example, 23 strips with limit 10 give 2 + 1 =
        /// 3, and 20 give exactly 2. Zero selected strips give 0, so OverallFancy adds no section.
        /// </summary>
        public int TableCount { get { int cnt = StripCount; if ((cnt % MaxColsPerTable) == 0) { return cnt / MaxColsPerTable; } else { return cnt / MaxColsPerTable + 1; } } }
        bool _wb;
        /// <summary>
        /// True only for type "BLOT". It switches the batch label in BlotInfo and suppresses the
        /// antibody column and warning texts in IndividualTable.
        /// </summary>
        public bool WB {get {
            if (_type == "BLOT") return true; else return false; } }
        public Document Document { get { return _document; } }
        public string TempPath { get { return _temp_path; } set { _temp_path = value; } }
        /// <summary>
        /// Scans every selected strip, not only the range of one overall table. If any strip has
        /// START_LINE_CORRECTED set, the start-line note therefore appears under every overall
        /// table.
        /// </summary>
        public bool StartLineMoved {
            get {
                for (int i = 0; i < _selected_strips.Count; i++) {
                    if ((_results[_selected_strips[i]].Assignment & strip_info.START_LINE_CORRECTED) != 0) return true;
                }
                return false;
            }
        }
        public double LastBorderlineThreshold { get; set; }
        public double LastPositiveThreshold { get; set; }
        /// <summary>
        /// Returns true at the first line, on any selected strip, whose "&lt;line&gt;.antibodies"
        /// text is non-empty in the current culture. The culture falls back to en-US when its name
        /// is empty, as for the invariant culture. Because it spans all strips, each individual
        /// page shows the antibody header if any strip has such text.
        /// </summary>
        public bool HasAntibodies {
            get {
                string lang = (string.IsNullOrEmpty(CultureInfo.CurrentCulture.Name)) ? "en-US" : CultureInfo.CurrentCulture.Name;
                for (int i = 0; i < _selected_strips.Count; i++) {
                    foreach (Line line in _results[_selected_strips[i]].Lines) {
                        if (!string.IsNullOrEmpty(TextTable.GetText(_type, _name.Name, line.Name + ".antibodies", lang))) return true;
                    }
                }
                return false;
            }
        }
        public string ImageFile { get; set; }
        /// <summary>
        /// Stores the given lists by reference and derives the selection once. For example,
        /// Selected flags [true, false, true] give _selected_strips = [0, 2] and StripCount 2.
        /// Later changes to Selected are not seen. A new Document is created, and its styles are
        /// defined before any section can use them.
        /// </summary>
        public Report(string type_,ProtocolName name_, List<string> tests_, string batch_, List<GStrip> results_, string author_, bool calib_alert_ = false) {
            _type = type_;
            _name = name_;
            _tests = tests_;
            _batch = batch_;
            _results = results_;
            _author = author_;
            CalibrationAlert = calib_alert_;
			NumRejectedLines = 0;
			NumUnclearLines = 0;
            NumStartLineFails = 0;
			NumRefLineFails = 0;
			NumAntigenWarnings = 0;
            NumStartLineCorrections = 0;
            NumConjugateFails = 0;
            _selected_strips = new List<int>();
            for (int i = 0; i < _results.Count; i++) if (_results[i].Selected) _selected_strips.Add(i);
            _document = new Document();
            _document.Info.Title = "Protokol vysledku validacniho stripu";
            _document.Info.Author = "GalteVik Clinical diagnostics";
            // Must run before any table sets Style to "tableStyle" or a paragraph uses
            // "protocolInfoStyle", because those styles are created here.
            DefineStyles();
        }
        /// <summary>
        /// Sets equal 8 mm margins on every side and a 10 pt body font. Heading1 is bold and
        /// centred, and Heading2 is bold italic and left aligned, both at 12 pt. The two added
        /// styles derive from Normal and override only the size (8 pt info with a 5 mm indent, and
        /// 7 pt for tables) plus the indent.
        /// </summary>
        private void DefineStyles() {
            _document.DefaultPageSetup.TopMargin = Unit.FromMillimeter(PageMargin);
            _document.DefaultPageSetup.BottomMargin = Unit.FromMillimeter(PageMargin);
            _document.DefaultPageSetup.LeftMargin = Unit.FromMillimeter(PageMargin);   
            _document.DefaultPageSetup.RightMargin = Unit.FromMillimeter(PageMargin);

            _document.Styles["normal"].Font.Size = 10;

            Style heading1 = _document.Styles["Heading1"];
            heading1.Font.Size = 12;
            heading1.Font.Bold = true;
            heading1.ParagraphFormat.Alignment = ParagraphAlignment.Center;
            heading1.ParagraphFormat.SpaceBefore = Unit.FromMillimeter(2);
            heading1.ParagraphFormat.SpaceAfter = Unit.FromMillimeter(2);

            Style heading2 = _document.Styles["Heading2"];
            heading2.Font.Size = 12;
            heading2.Font.Bold = true;
            heading2.Font.Italic = true;
            heading2.ParagraphFormat.Alignment = ParagraphAlignment.Left;
            heading2.ParagraphFormat.SpaceBefore = Unit.FromMillimeter(1);
            heading2.ParagraphFormat.SpaceAfter = Unit.FromMillimeter(1);

            Style infoStyle = _document.Styles.AddStyle("protocolInfoStyle", "Normal");
            infoStyle.Font.Size = 8;
            infoStyle.ParagraphFormat.LeftIndent = "5mm";

            Style tableStyle = _document.Styles.AddStyle("tableStyle", "Normal");
            tableStyle.Font.Size = 7;
        }
        /// <summary>
        /// Adds one section per selected strip, in this order: footer, framed table, heading rows,
        /// strip image rows, the line table and the remarks. SaveTempStripImage must run before
        /// StripImageIndividual, which loads the saved JPEG from the same path. Each call appends
        /// new sections, so calling it twice duplicates the pages.
        /// </summary>
        public void IndividualFancy() {
            for (int i = 0; i < StripCount; i++) {
                Section section = _document.AddSection();
                CommonFooter(section);
                TextFrame main_frame = BindingFrame(section);
				// The table is placed inside the binding frame, so the frame's dark blue outline
				// encloses it.
				Table table = main_frame.AddTable();
                table.Style = "tableStyle";
				
				table.TopPadding = Unit.FromMillimeter(1);
                table.BottomPadding = Unit.FromMillimeter(1);
                table.LeftPadding = Unit.FromMillimeter(1);
                table.RightPadding = Unit.FromMillimeter(1);
                table.Rows.LeftIndent = Unit.FromMillimeter(1);
                table.Borders.Color = Colors.DarkBlue;
				table.Borders.Style = MigraDocCore.DocumentObjectModel.BorderStyle.Single;
				table.BottomPadding = Unit.FromMillimeter(1);
				table.TopPadding = Unit.FromMillimeter(1);
				
				// Six columns with indices 0 to 5. A span of ColCountIndividual (5) used as
				// MergeRight on cell 0 therefore covers the whole row.
				table.AddColumn(Unit.FromMillimeter(PivotColWidth)).Format.Alignment = ParagraphAlignment.Center;
				table.AddColumn(Unit.FromMillimeter(NameColWidth)).Format.Alignment = ParagraphAlignment.Center;
				table.AddColumn(Unit.FromMillimeter(PositionColWidth)).Format.Alignment = ParagraphAlignment.Center;
				table.AddColumn(Unit.FromMillimeter(IntensityColWidth)).Format.Alignment = ParagraphAlignment.Center;
				table.AddColumn(Unit.FromMillimeter(AssignmentColWidth)).Format.Alignment = ParagraphAlignment.Center;
				table.AddColumn(Unit.FromMillimeter(AntibodiesColWidth)).Format.Alignment = ParagraphAlignment.Center;

				// For strip number 7, the first heading is the headline text followed by "(7)".
				// The strip description, if any, becomes the second heading. Passing true adds the
				// patient name field.
				GStrip strip = _results[_selected_strips[i]];
				string heading1 = Galtevik.Resources.Resources.ReportHeadline2;
				heading1 += "(" + strip.StripNumber.ToString() + ")";
				string heading2 = null;
				if (!string.IsNullOrEmpty(strip.Description)) heading2 = strip.Description;
				ProtocolHeading(table, heading1, heading2, ColCountIndividual, 2, true);
				BlotName(table, _type + " " + _name.Name, ColCountIndividual);
				BlotInfo(table, ColCountIndividual, 2);
				
				// The same "(7)"-style number is repeated in both the image caption and the
				// results caption.
				string caption3 = "(" + _results[_selected_strips[i]].StripNumber.ToString() + ")";
				AddStripImageCaptions(table, Galtevik.Resources.Resources.ReportImageText, heading2, caption3, ColCountIndividual);

				// Saved unrotated here; the overall layout saves the same file rotated by 90
				// degrees.
				SaveTempStripImage(i, false);
				StripImageIndividual(table, i, ColCountIndividual);

				AddStripImageCaptions(table, Galtevik.Resources.Resources.ReportResultsText, heading2, caption3, ColCountIndividual);

				IndividualTable(table, _results[_selected_strips[i]]);
				IndividualRemarks(table, _results[_selected_strips[i]]);

			}
        }
        /// <summary>
        /// Places a text frame in the section's primary footer. The first paragraph holds the
        /// software name with version, the company and the URL, separated by tabs, at 9 pt. The
        /// second, at 6 pt, shows ImageFile, or the not-saved text when ImageFile is null.
        /// ImageFile is read when this runs, so it must be set before IndividualFancy or
        /// OverallFancy.
        /// </summary>
        void CommonFooter(Section section_) {
            TextFrame tf;
			tf = section_.Footers.Primary.AddTextFrame();
            tf.Top = Unit.FromMillimeter(50);
			tf.Width = Unit.FromMillimeter(PageWidth);
            Paragraph paragraph = tf.AddParagraph();
            paragraph.Format.SpaceBefore = Unit.FromMillimeter(25);
            string appversion = String.Empty;
			appversion = "1.9.0";
			paragraph.AddText(Galtevik.Resources.Resources.ReportFooterSoftwareName + appversion); paragraph.AddTab();
			paragraph.AddFormattedText(Galtevik.Resources.Resources.ReportFooterCompany, TextFormat.Bold); paragraph.AddTab();
			paragraph.AddText(Galtevik.Resources.Resources.ReportFooterUrl);
			paragraph.Format.Font.Size = 9;
            paragraph.Format.Alignment = ParagraphAlignment.Left;
			paragraph.AddLineBreak();
			paragraph.Format.SpaceAfter = Unit.FromMillimeter(1);
			paragraph = tf.AddParagraph();
			paragraph.Format.Font.Size = 6;
			if (ImageFile != null)
				paragraph.AddText(ImageFile);
			else
				paragraph.AddText(Galtevik.Resources.Resources.ReportFooterNotSaved);

		}
		/// <summary>
		/// Adds a frame at the top left of the section body, 194 mm wide and 281 - 5 = 276 mm tall,
		/// with a 0.5 mm dark blue outline. Callers add their table into this frame.
		/// </summary>
		TextFrame BindingFrame(Section section_) {
			TextFrame frame = section_.AddTextFrame();
            frame.Left = 0;
            frame.Top = 0;
            frame.Width = Unit.FromMillimeter(MainFrameWidth);
            frame.Height = Unit.FromMillimeter(MainFrameHeight-5);
            frame.LineFormat.Width = Unit.FromMillimeter(BindingFrameWidth);
            frame.LineFormat.Color = Colors.DarkBlue;
            frame.MarginTop = Unit.FromMillimeter(1);
			return frame;
		}
		/// <summary>
		/// Builds one row with two merged blocks. With merge_ = 2 and span_ = 5, cells 0–2 hold the
		/// lab text and cells 3–5 hold the headings. With merge_ = 3 and span_ = 10, cells 0–3 and
		/// 4–10 are used. span_ must be the last column index.
		/// </summary>
		void ProtocolHeading(Table table_, string heading_, string heading2_, int span_, int merge_, bool patient_name_) { // merge is the number of cells grouped for the laboratory info column
			string labid = Settings.LabId;  // fetch the laboratory ID and address string
			var row = table_.AddRow();
            row.Cells[0].MergeRight = merge_ ;
            row.Cells[merge_+1].MergeRight = span_ - (merge_+1);
            row.Borders.Right.Width = Unit.FromMillimeter(OuterBorderWidht);
            row.Borders.Left.Width = Unit.FromMillimeter(OuterBorderWidht);
            row.Borders.Top.Width = Unit.FromMillimeter(OuterBorderWidht);
            row.Borders.Bottom.Width = Unit.FromMillimeter(OuterBorderWidht);
			Paragraph ip = row.Cells[0].AddParagraph();
			
			ip.Format.Alignment = ParagraphAlignment.Left;
			ip.Style = "protocolInfoStyle";
			// Splits Settings.LabId into lines. Only the first line is bold, and every line,
			// including the last, is followed by a line break.
			string[] labid_splitted = labid.Split(new char[] { '\n' });
			for (int i = 0; i < labid_splitted.Length; i++) {
				if (i == 0) {
					ip.AddFormattedText(labid_splitted[i], TextFormat.Bold);
				} else {
					ip.AddText(labid_splitted[i]);
				}
				ip.AddLineBreak();
			}

			// The first heading always goes in the right block, and the optional second heading
			// follows only when heading2_ is non-empty.
			Paragraph p = row.Cells[merge_+1].AddParagraph(); // heading starts after the laboratory info cell in the same row
			p.Style = "Heading1";
			row.Cells[merge_+1].VerticalAlignment = MigraDocCore.DocumentObjectModel.Tables.VerticalAlignment.Center;
			p.Format.Alignment = ParagraphAlignment.Center;
			p.AddFormattedText(heading_);
			if (!string.IsNullOrEmpty(heading2_)) {
				p = row.Cells[merge_+1].AddParagraph();
				p.Style = "Heading2";
				row.Cells[merge_+1].VerticalAlignment = MigraDocCore.DocumentObjectModel.Tables.VerticalAlignment.Center;
				p.Format.Alignment = ParagraphAlignment.Center;
				p.Format.Font.Italic = true;
				p.AddFormattedText(heading2_);
			}
			// The cell's vertical alignment is one property, so the last assignment wins. With the
			// patient field, the block is bottom aligned; otherwise it is centred.
			if (patient_name_) {
				p = row.Cells[merge_ + 1].AddParagraph();
				p.Style = "Heading2"; 
				row.Cells[merge_+1].VerticalAlignment = MigraDocCore.DocumentObjectModel.Tables.VerticalAlignment.Bottom;
				p.Format.Alignment = ParagraphAlignment.Left;
				p.Format.Font.Italic = true;
				p.AddFormattedText(Galtevik.Resources.Resources.PatientNameField + ":");
			}
		}
		/// <summary>
		/// One row whose cell 0 is merged across span_ further columns, holding the type and
		/// protocol name as a Heading2 paragraph.
		/// </summary>
		void BlotName(Table table_, string blot_, int span_) {
			var row = table_.AddRow();
			row.Cells[0].MergeRight = span_;
			row.Borders.Right.Width = Unit.FromMillimeter(OuterBorderWidht);
			row.Borders.Left.Width = Unit.FromMillimeter(OuterBorderWidht);
			row.Borders.Top.Width = Unit.FromMillimeter(OuterBorderWidht);
			row.Borders.Bottom.Width = Unit.FromMillimeter(OuterBorderWidht);
			Paragraph p = row.Cells[0].AddParagraph();
			p.Style = "Heading2";
			p.AddFormattedText(blot_);
			p.Format.SpaceAfter = Unit.FromMillimeter(2);

		}
		/// <summary>
		/// Builds one row split like ProtocolHeading. The left block lists batch, author and the
		/// build time, taken from DateTime.Now in the current culture's format. The right block
		/// shows the borderline range from PositivityIndexDecorator with two decimals, so 0.5
		/// prints as "0.50".
		/// </summary>
		void BlotInfo(Table table_, int span_, int merge_) {
			var row = table_.AddRow();
			row.Cells[0].MergeRight = merge_;
			row.Cells[merge_+1].MergeRight = span_ - (merge_ + 1);
			row.Borders.Right.Width = Unit.FromMillimeter(OuterBorderWidht);
			row.Borders.Left.Width = Unit.FromMillimeter(OuterBorderWidht);
			row.Borders.Top.Width = Unit.FromMillimeter(OuterBorderWidht);
			row.Borders.Bottom.Width = Unit.FromMillimeter(OuterBorderWidht);
			Paragraph p = row.Cells[0].AddParagraph();
			p.Style = "protocolInfoStyle";
			if (WB) {
				p.AddFormattedText(Galtevik.Resources.Resources.ReportWBBatchInfo + ":", TextFormat.Bold); p.AddTab();
			} else {
				p.AddFormattedText(Galtevik.Resources.Resources.ReportBatchInfo + ":", TextFormat.Bold); p.AddTab();
			}
			// A null batch or author prints as empty text rather than failing.
			p.AddText(_batch ?? ""); p.AddLineBreak();
			p.AddFormattedText(Galtevik.Resources.Resources.ReportAuthor, TextFormat.Bold); p.AddTab();
			p.AddText(_author ?? ""); p.AddLineBreak();
			p.AddFormattedText(Galtevik.Resources.Resources.ReportTime, TextFormat.Bold); p.AddTab();
			p.AddText(DateTime.Now.ToString()); p.AddLineBreak();
			p.Format.SpaceAfter = Unit.FromMillimeter(2);
			p = row.Cells[merge_+1].AddParagraph();
			p.Style = "protocolInfoStyle";
			p.AddTab();
			var borderline = PositivityIndexDecorator.DisplayBorderline;
			var positive = PositivityIndexDecorator.DisplayPositive;
			p.AddLineBreak();
			p.AddFormattedText(Galtevik.Resources.Resources.BorderlineAreaFrom, TextFormat.Bold);
			p.AddText(" " + borderline.ToString("F2") + " ");
			p.AddFormattedText(Galtevik.Resources.Resources.BorderlineAreaUntil, TextFormat.Bold);
			p.AddText(" " + positive.ToString("F2") + " ");
			p.AddLineBreak();

		}
		/// <summary>
		/// Writes caption_, then caption3_ in bold, then " - " and caption2_ in italics, skipping
		/// empty parts. A description "Sample" on strip 7 gives "&lt;text&gt;(7) - Sample". The
		/// overall layout passes no description and a range such as "(3 - 12):".
		/// </summary>
		void AddStripImageCaptions(Table table_, string caption_,string caption2_,string caption3_, int span_) {
			var row = table_.AddRow();
			row.Cells[0].MergeRight = span_;
			row.Borders.Right.Width = Unit.FromMillimeter(OuterBorderWidht);
			row.Borders.Left.Width = Unit.FromMillimeter(OuterBorderWidht);
			row.Borders.Top.Width = Unit.FromMillimeter(OuterBorderWidht);
			row.Cells[0].Borders.Left.Width = Unit.FromMillimeter(OuterBorderWidht);
			Paragraph p = row.Cells[0].AddParagraph();
			p.AddFormattedText(caption_, TextFormat.Bold);
			if (!string.IsNullOrEmpty(caption3_)) { p.AddFormattedText(caption3_, TextFormat.Bold); }
			if (!string.IsNullOrEmpty(caption2_)) { p.AddFormattedText(" - " + caption2_, TextFormat.Italic); }
		}
		/// <summary>
		/// Both paths are plain concatenations, so TempPath must end with a directory separator.
		/// The files are keyed by StripNumber, not by selection index. For example, TempPath "out/"
		/// and strip 7 give "out/strip7.jpg" and "out/func7.png".
		/// </summary>
		private string StripNumberToPath(int i_) { return _temp_path + "strip" + i_.ToString() + ".jpg"; }
        private string StripNumberToPolyPath(int i_) { return _temp_path + "func" + i_.ToString() + ".png"; }
        /// <summary>
        /// Encodes the strip's StripImg as JPEG at StripNumberToPath. When rotate_ is true, a
        /// TransformedBitmap first turns it 90 degrees. FileMode.Create overwrites any earlier file
        /// for the same strip number. The path is returned, and the image readers rebuild the same
        /// path themselves.
        /// </summary>
        private string SaveTempStripImage(int i_, bool rotate_) {
            GStrip img = _results[_selected_strips[i_]];
            string path = StripNumberToPath(img.StripNumber);
            FileStream writeStream = new FileStream(path, FileMode.Create);
            BitmapEncoder encoder = new JpegBitmapEncoder();
            if (rotate_) {
                TransformedBitmap tbmp=new TransformedBitmap();
                tbmp.BeginInit();
                BitmapSource orig_img =  img.StripImg as BitmapSource;
				tbmp.Source = orig_img;
				tbmp.Transform = new System.Windows.Media.RotateTransform(90);
                tbmp.EndInit();
                encoder.Frames.Add(BitmapFrame.Create(tbmp));
            } else { encoder.Frames.Add(BitmapFrame.Create(img.StripImg as BitmapSource)); }
            encoder.Save(writeStream);
            writeStream.Close();
            return path;
        }
        /// <summary>
        /// Builds a header row in which cell 0 is empty and cell j+1 names each strip in the range.
        /// Flags are appended in brackets: "*" for a corrected start line, otherwise "§" for an
        /// unset start line, then "#" for a missing reference line and "+" for an antigen warning.
        /// A corrected strip lacking its reference line shows "(*#)".
        /// </summary>
        private void StripImageHeaders(Table table_, int from_, int to_) {
            var row = table_.AddRow();
            row.HeadingFormat = true;
            row.Format.Alignment = ParagraphAlignment.Center;
            row.Format.Font.Bold = true;
            for (int i = from_; i <= to_; i++) {
                int j = i - from_;
                GStrip img = _results[_selected_strips[i]];
                string str = Galtevik.Resources.Resources.ReportSampleNum + " " + img.StripNumber.ToString();
                string flags = "";
                if ((img.Assignment & strip_info.START_LINE_CORRECTED) != 0) {
                    flags += "*";
                    // Each call adds to these counters again. OverallFancy calls this twice per
                    // table, and OverallRemarks only compares the counters with zero.
                    NumStartLineCorrections = NumStartLineCorrections + 1;
                } else if ((img.Assignment & strip_info.START_LINE_SET) == 0) {
                    flags += "§";
                    NumStartLineFails = NumStartLineFails + 1;
                }
                if ((img.Assignment & strip_info.REF_LINE_NOT_FOUND) != 0) { flags += "#"; NumRefLineFails = NumRefLineFails + 1; }
				if ((img.Assignment & strip_info.ANTIGEN_WARNING) != 0) { flags += "+"; NumAntigenWarnings = NumAntigenWarnings + 1; }
                if (flags.Length > 0) str = str + " (" + flags + ")";
                row.Cells[j+1].AddParagraph(str);
            }
            row.Cells[0].Borders.Right.Width = Unit.FromMillimeter(OuterBorderWidht);
            row.Cells[0].Borders.Left.Width = Unit.FromMillimeter(OuterBorderWidht);
            // Cells[MaxColsPerTable] is always the last column, even when this range holds fewer
            // strips, so the right outer border stays at the table edge.
            row.Cells[MaxColsPerTable].Borders.Right.Width = Unit.FromMillimeter(OuterBorderWidht);
            row.Borders.Bottom.Width = Unit.FromMillimeter(OuterBorderWidht);

        }
        /// <summary>
        /// Renders the strip detail image to the PNG path and adds it above the saved JPEG, both
        /// 140 mm wide with aspect ratio locked. Both images sit in one row merged across all
        /// columns. The JPEG must already have been written by SaveTempStripImage.
        /// </summary>
        private void StripImageIndividual(Table table_, int i_, int span_) {
            var row = table_.AddRow();
            row.HeadingFormat = true;
            row.Format.Alignment = ParagraphAlignment.Center;
            row.Format.Font.Bold = true;
            row.Cells[0].MergeRight = span_;
            row.Cells[0].Borders.Left.Width = Unit.FromMillimeter(OuterBorderWidht);
            row.Cells[span_].Borders.Right.Width = Unit.FromMillimeter(OuterBorderWidht);
			Paragraph p = row.Cells[0].AddParagraph();
			GStrip img = _results[_selected_strips[i_]];
			string path = StripNumberToPath(img.StripNumber);
			StripDetailImageRender r = new StripDetailImageRender(img);
            r.SavePng(StripNumberToPolyPath(img.StripNumber));
			MigraDocCore.DocumentObjectModel.Shapes.Image image = p.AddImage(ImageSource.FromFile(StripNumberToPolyPath(img.StripNumber)));
			image.LockAspectRatio = true;
			image.Width = Unit.FromMillimeter(IndividualStripWidth);
			image = row.Cells[0].AddParagraph().AddImage(ImageSource.FromFile(path));
			image.LockAspectRatio = true;
			image.Width = Unit.FromMillimeter(IndividualStripWidth);
			

		}
		/// <summary>
		/// Adds one row with each strip's saved JPEG in cell j+1, scaled to 40 mm height with
		/// aspect ratio locked. The overall layout saves these images rotated before this runs.
		/// </summary>
		private void StripImages(Table table_, int from_, int to_) {
            var row = table_.AddRow();
            row.HeadingFormat = true;
            row.Format.Alignment = ParagraphAlignment.Center;
            row.Format.Font.Bold = true;
            for (int i = from_; i <= to_; i++) {
                int j = i - from_;
                GStrip img = _results[_selected_strips[i]];
                string path = StripNumberToPath(img.StripNumber);
                MigraDocCore.DocumentObjectModel.Shapes.Image image = row.Cells[j+1].AddParagraph().AddImage(ImageSource.FromFile(path));
                image.LockAspectRatio = true;
                image.Height = Unit.FromMillimeter(OverallStripHeight);
            }

            row.Cells[0].Borders.Left.Width = Unit.FromMillimeter(OuterBorderWidht);
            row.Cells[0].Borders.Right.Width = Unit.FromMillimeter(OuterBorderWidht);
            row.Cells[MaxColsPerTable].Borders.Right.Width = Unit.FromMillimeter(OuterBorderWidht);
              
        }
        /// <summary>
        /// Builds three parts of the per-strip table: a row per printed line with its position,
        /// value and assignment, then a shaded verdict row per test, then an optional
        /// antibody-group row. It adds to NumRejectedLines, NumOutsideLines and NumUnclearLines,
        /// which IndividualRemarks prints and resets for this strip.
        /// </summary>
        void IndividualTable(Table table_, GStrip strip_) {
			bool has_antibodies = HasAntibodies;
			var row = table_.AddRow();
			row.HeadingFormat = true;
			row.Format.Alignment = ParagraphAlignment.Left;
			row.Format.Font.Bold = true;
			row.Cells[0].AddParagraph(Galtevik.Resources.Resources.ResultLineOrder);
			row.Cells[1].AddParagraph(Galtevik.Resources.Resources.ResultLineName);
			row.Cells[2].AddParagraph(Galtevik.Resources.Resources.ResultLinePosition);
			row.Cells[3].AddParagraph(Galtevik.Resources.Resources.ResultLineIntensity);
			row.Cells[4].AddParagraph(Galtevik.Resources.Resources.ResultLineAssignment);
			row.Borders.Bottom.Width = Unit.FromMillimeter(OuterBorderWidht);
			// Number of rows the antibody cell is merged down when no antibody header is printed.
			// It is reduced by two when a conjugate control result exists.
			int cell_span = strip_.Lines.Count;
            
			if (strip_.ConjugateControlResult != null) { cell_span = cell_span - 2; }
			if (!WB) {
				if (has_antibodies) {
					row.Cells[AntibodiesColIndex].AddParagraph(Galtevik.Resources.Resources.ResultLineAntigenes);
				} else {
					row.Cells[AntibodiesColIndex].MergeDown = cell_span;
				}
			}
			row.Cells[0].Borders.Left.Width = Unit.FromMillimeter(OuterBorderWidht);
			row.Cells[0].Borders.Right.Width = Unit.FromMillimeter(OuterBorderWidht);
			row.Cells[AntibodiesColIndex].Borders.Right.Width = Unit.FromMillimeter(OuterBorderWidht);
			
			int line_order = 1;
			int last_test_number = -1;

			// Reference and Cutoff lines are never printed. A line whose name starts with
			// "Control." is kept only when its second dot-separated part equals the protocol's
			// Conjugate, so at most the matching control lines appear.
			foreach (Line line in strip_.Lines) {
                bool assigned_conj = false;
				bool intensity_compare = true;
                if (line.Name == "Reference" || line.Name == "Cutoff") continue;
                if (line.Name.Split(new char[] { '.' })[0] == "Control") {
                    if (line.Name.Split(new char[] { '.' })[1] != _name.Conjugate) continue;
                    assigned_conj = true;
                }
				if (intensity_compare) {
					row = table_.AddRow();
					row.Cells[0].Borders.Left.Width = Unit.FromMillimeter(OuterBorderWidht);
					row.Cells[0].Borders.Right.Width = Unit.FromMillimeter(OuterBorderWidht);
					row.Cells[AntibodiesColIndex].Borders.Right.Width = Unit.FromMillimeter(OuterBorderWidht);
					row.HeadingFormat = true;
					row.Format.Alignment = ParagraphAlignment.Left;
					row.Format.Font.Bold = false;
					// Scales the line position by 25.4 and divides by ViewModel.ImageVM.GodDPI.
					// For example, a position of 600 with a value of 300 prints as "50.80".
					double lp = line.Position * 25.4 / ViewModel.ImageVM.GodDPI;
					row.Cells[0].AddParagraph(line_order.ToString());
					row.Cells[1].AddParagraph(line.LocalizedName);
					row.Cells[2].AddParagraph(lp.ToString("F2"));
					if (assigned_conj) {
						row.Cells[1].Shading.Color = MigraDocCore.DocumentObjectModel.Colors.White;
					} else {
						row.Cells[1].Shading.Color = MigraDocCore.DocumentObjectModel.Colors.LightGray;
					}
					// The conjugate control row shows the same mark, "√" or "X", in both the
					// intensity (3) and assignment (4) columns. It shows nothing when
					// ConjugateControlResult is null.
					if (assigned_conj) {
						if (strip_.ConjugateControlResult != null) {
							if(strip_.ConjugateControlResult!=null) {
								if ((bool)strip_.ConjugateControlResult) {
								row.Cells[PivotColIndex + AssignmentColIndex].AddParagraph("√");
								row.Cells[PivotColIndex + AssignmentColIndex].Format.Font.Name = "Arial Unicode MS";
								row.Cells[PivotColIndex + AssignmentColIndex - 1].AddParagraph("√");
								row.Cells[PivotColIndex + AssignmentColIndex - 1].Format.Font.Name = "Arial Unicode MS";
								} else {
									row.Cells[PivotColIndex + AssignmentColIndex].AddParagraph("X");
									row.Cells[PivotColIndex + AssignmentColIndex].Format.Font.Name = "Arial Unicode MS";
									row.Cells[PivotColIndex + AssignmentColIndex - 1].AddParagraph("X");
									row.Cells[PivotColIndex + AssignmentColIndex - 1].Format.Font.Name = "Arial Unicode MS";
								}
							}
						}
					} else if ((line.Assignment & tl.exported.line.OVERTURNED) != 0) {
						row.Cells[3].AddParagraph("-");
						row.Cells[4].AddParagraph(Galtevik.Resources.Resources.AssignmentTextOverturned);
						NumRejectedLines = NumRejectedLines + 1;
					} else {
						string stripval;
						if ((line.Assignment & tl.exported.line.POSITIVE) != 0) {
							var val = line.DisplayValue;
							stripval = val.ToString("F2");
							// Unclear or broken lines get "!" after the value, so 1.234 prints as
							// "1.23!".
							if ((line.Assignment & tl.exported.line.UNCLEAR) != 0 ||(line.Assignment & tl.exported.line.BROKEN) != 0) stripval = stripval + "!";
							row.Cells[3].AddParagraph(stripval);
							row.Cells[PivotColIndex + AssignmentColIndex].AddParagraph(Galtevik.Resources.Resources.AsignmentTextPositive).Format.Font.Bold=true;
							// Antibody and warning texts are looked up only for positive lines and
							// only outside BLOT mode. Both are written into the same antibodies
							// cell, antibodies first.
							if (!WB && has_antibodies) {
								string lang = (string.IsNullOrEmpty(CultureInfo.CurrentCulture.Name)) ? "en-US" : CultureInfo.CurrentCulture.Name;
								string antibodes = TextTable.GetText(_type, _name.Name, line.Name + ".antibodies", lang);
								if (antibodes != null) row.Cells[PivotColIndex + AntibodiesColIndex].AddParagraph(antibodes);
							}
							if (!WB && line.IsAntigenWarning) {
								string lang = (string.IsNullOrEmpty(CultureInfo.CurrentCulture.Name)) ? "en-US" : CultureInfo.CurrentCulture.Name;
								string warning = TextTable.GetText(_type, _name.Name, line.Name + ".warning", lang);
								if (warning != null) row.Cells[PivotColIndex + AntibodiesColIndex].AddParagraph(warning);
							}
						} else if ((line.Assignment & tl.exported.line.BORDERLINE) != 0) {
							var val = line.DisplayValue;
							string np = val.ToString("F2");
							if ((line.Assignment & tl.exported.line.UNCLEAR) != 0 || (line.Assignment & tl.exported.line.BROKEN) != 0) np = np + "!";
							row.Cells[3].AddParagraph(np);
							row.Cells[4].AddParagraph(Galtevik.Resources.Resources.AsignmentTextBorderline);
						} else if ((line.Assignment & tl.exported.line.NEGATIVE) != 0) {
							var val = line.DisplayValue;
							string np = val.ToString("F2");
							if ((line.Assignment & tl.exported.line.UNCLEAR) != 0 || (line.Assignment & tl.exported.line.BROKEN) != 0) np = np + "!";
							row.Cells[3].AddParagraph(np);
							row.Cells[4].AddParagraph(Galtevik.Resources.Resources.AsignmentTextNegative);
						} else {
							row.Cells[3].AddParagraph("∅");
							row.Cells[4].AddParagraph(Galtevik.Resources.Resources.AssignmentTextOutside);
							row.Cells[3].Format.Font.Name = "Arial Unicode MS";
							NumOutsideLines = NumOutsideLines + 1;
						}
					}
					// Every printed row counts here, including control and overturned rows,
					// whenever either the unclear or the broken bit is set.
					if ((line.Assignment & tl.exported.line.UNCLEAR) != 0 || (line.Assignment & tl.exported.line.BROKEN) != 0) NumUnclearLines = NumUnclearLines + 1;
					// A thicker top border separates lines of different tests. Because
					// last_test_number starts at -1, the first printed line never gets one.
					if (line.TestNumber != last_test_number && last_test_number >= 0) {
						row.Borders.Top.Width = Unit.FromMillimeter(OuterBorderWidht);
					}
					last_test_number = line.TestNumber;

					line_order = line_order + 1;
				}
			}
            // Tests that have remarks text get asterisks starting at two: the first gets "**" and
            // the next "***". IndividualRemarks numbers its remark rows in the same order from the
            // same start, so the marks match.
            int paren_counter = 2;
			for (int i = 0; i < _tests.Count; i++) {
				string test = _tests[i];
				string str = test;
				string lang = (string.IsNullOrEmpty(CultureInfo.CurrentCulture.Name)) ? "en-US" : CultureInfo.CurrentCulture.Name;
                string remarks = TextTable.GetText(_type, _name.Name, test + ".remarks", lang);
				if (!string.IsNullOrEmpty(remarks)) {
					str += "\n" ;
					for (int paren_i=0;paren_i<paren_counter;paren_i++) {
                        str += "*";
                    }
                    paren_counter++;
				}
				row = table_.AddRow();
				row.Shading.Color = MigraDocCore.DocumentObjectModel.Colors.LightCyan;
				row.Cells[0].Borders.Left.Width = Unit.FromMillimeter(OuterBorderWidht);
				row.Cells[0].Borders.Right.Width = Unit.FromMillimeter(OuterBorderWidht);
				row.Cells[AntibodiesColIndex].Borders.Right.Width = Unit.FromMillimeter(OuterBorderWidht);
                if (i == _tests.Count - 1) row.Borders.Bottom.Width = Unit.FromMillimeter(OuterBorderWidht);
				row.HeadingFormat = true;
				row.Format.Alignment = ParagraphAlignment.Left;
				row.Format.Font.Bold = true;
				row.Cells[0].AddParagraph(str);
				row.Cells[1].MergeRight = ColCountIndividual - 1;
				// A strip with fewer test results than _tests defaults to UNASSIGNABLE. The
				// verdict is chosen by bit tests in the order positive, negative, borderline, then
				// disabled.
				uint test_result = strip_info.UNASSIGNABLE;
				if (i < strip_.Tests.Count) {
					test_result = strip_.Tests[i].Value;
				}
				if ((test_result & strip_info.POSITIVE)!=0) {
					row.Cells[1].AddParagraph(Galtevik.Resources.Resources.AsignmentTextPositive).Format.Font.Bold = true;
				} else if ((test_result & strip_info.NEGATIVE) != 0) {
					row.Cells[1].AddParagraph(Galtevik.Resources.Resources.AsignmentTextNegative);
				}else if ((test_result & strip_info.BORDERLINE) != 0) {
					row.Cells[1].AddParagraph(Galtevik.Resources.Resources.AsignmentTextBorderline);
				}else if ((test_result & AssignDisabled) != 0) {
					row.Cells[1].AddParagraph(Galtevik.Resources.Resources.AsignmentTextTestDisabled);
				}else {
					row.Cells[1].AddParagraph(Galtevik.Resources.Resources.AsignmentTextUnassignable);
				}

            }

            // Maps each group name from the "<line>.group" text to the indices of the protocol
            // lines in that group. Lines without a group name are left out.
            Dictionary<string, List<int>> _groups;
			bool _hdr_compare;
            _hdr_compare = false;
			bool _hdr_printed;

			_hdr_printed = false;
			_groups = new Dictionary<string, List<int>>();
			for (int i = 0; i < _name.Lines.Count; i++) {
				string lang = (string.IsNullOrEmpty(CultureInfo.CurrentCulture.Name)) ? "en-US" : CultureInfo.CurrentCulture.Name;
				string groupname = TextTable.GetText(_type, _name.Name, _name.Lines[i] + ".group", lang);
				if (!string.IsNullOrEmpty(groupname)) {
					if (!_groups.ContainsKey(groupname)) _groups[groupname] = new List<int>();
					_groups[groupname].Add(i);
				}
			}
			string header = "Type";
			string lang2 = (string.IsNullOrEmpty(CultureInfo.CurrentCulture.Name)) ? "en-US" : CultureInfo.CurrentCulture.Name;
			string ghead = TextTable.GetText(_type, _name.Name, "AntibodyGroupType", lang2);
			if (!string.IsNullOrEmpty(ghead)) header = ghead;
            List<string> antibodygroup_output_list = new List<string>();
            // Strip line index i is matched against protocol line indices, so the strip's lines
            // are taken to be in protocol order. Each positive grouped line adds its group name
            // once, in order of first appearance.
            for (int i = 0; i < strip_.Lines.Count; i++) {
                foreach (var pair in _groups) {
                    if (pair.Value.Contains(i) && ((strip_.Lines[i].Assignment & strip_info.POSITIVE) != 0)) {
                        _hdr_compare = true;
                        if(!antibodygroup_output_list.Contains(pair.Key)) antibodygroup_output_list.Add(pair.Key);
                        
                    }
                }
            }
            // The header row is labelled with the "AntibodyGroupType" text, or "Type" when that
            // text is missing. The collected group names then go into its merged cell 1.
            if (!_hdr_printed && _hdr_compare) {
                row = table_.AddRow();
                row.Cells[0].Borders.Left.Width = Unit.FromMillimeter(OuterBorderWidht);
                row.Cells[0].Borders.Right.Width = Unit.FromMillimeter(OuterBorderWidht);
                row.Cells[AntibodiesColIndex].Borders.Right.Width = Unit.FromMillimeter(OuterBorderWidht);
                row.HeadingFormat = true;
                row.Format.Alignment = ParagraphAlignment.Left;
                row.Format.Font.Bold = true;
                row.Cells[0].AddParagraph(header);
                row.Cells[1].MergeRight = ColCountIndividual-1;
                row.Borders.Top.Width = Unit.FromMillimeter(OuterBorderWidht);
                row.Borders.Bottom.Width = Unit.FromMillimeter(OuterBorderWidht);
                _hdr_printed = true;
            }
            if (_hdr_compare) {
                foreach (string s in antibodygroup_output_list) {
                    row.Cells[1].AddParagraph(s);
                }
            }

		}
		
		/// <summary>
		/// Set by OverallTable when any strip in the range has a positive line with an antigen
		/// warning.
		/// </summary>
		public bool HasAntigenWarnings { get; set; }
		/// <summary>
		/// Builds the overall result grid for strips from_..to_: a description row, one row per
		/// protocol line, one verdict row per test, and an optional antibody-group row. Cell k+1
		/// belongs to strip from_+k. It adds to the line counters and NumConjugateFails, which
		/// OverallRemarks reads next.
		/// </summary>
		void OverallTable(Table table_, int from_, int to_) {
			var row = table_.AddRow();
            row.Format.Alignment = ParagraphAlignment.Center;
			row.Cells[0].Borders.Right.Width = Unit.FromMillimeter(OuterBorderWidht);
			var paragraph = row.Cells[0].AddParagraph(Galtevik.Resources.Resources.ReportDescription);
			row.Borders.Bottom.Width = Unit.FromMillimeter(OuterBorderWidht);
			paragraph.Format.Font.Bold = true;
			row.Cells[0].Borders.Right.Width = Unit.FromMillimeter(OuterBorderWidht);
			row.Cells[0].Borders.Left.Width = Unit.FromMillimeter(OuterBorderWidht);
			row.Cells[MaxColsPerTable].Borders.Right.Width = Unit.FromMillimeter(OuterBorderWidht);
			for (int i = from_; i <= to_; i++) {
				int j = i - from_;
				GStrip img = _results[_selected_strips[i]];
				row.Cells[j + 1].AddParagraph(img.Description ?? "");
			}

			// HasAntigenWarnings is cleared here, so it reflects only the range of the latest
			// call.
			int last_test_number = -1; HasAntigenWarnings = false;
			for (int i = 0; i < _name.Lines.Count; i++) {
                bool assigned_conj = false;
                if (_name.Lines[i] == "Reference" || _name.Lines[i]=="Cutoff") continue;
                if (_name.Lines[i].Split(new char[] { '.' })[0] == "Control") {
                    if (_name.Lines[i].Split(new char[] { '.' })[1] != _name.Conjugate) continue; 
                    assigned_conj = true;
                }
                row = table_.AddRow();
			 
			    string lang = (string.IsNullOrEmpty(CultureInfo.CurrentCulture.Name)) ? "en-US" : CultureInfo.CurrentCulture.Name;
				string line_name=TextTable.GetText(_type, _name.Name, _name.Lines[i], lang);
				paragraph = row.Cells[0].AddParagraph(line_name ?? _name.Lines[i]);
			    paragraph.Format.Font.Bold = true;
                if (assigned_conj) {
                    row.Cells[0].Shading.Color = MigraDocCore.DocumentObjectModel.Colors.White;
                } else {
                    row.Cells[0].Shading.Color = MigraDocCore.DocumentObjectModel.Colors.LightGray;
                }
                row.Cells[0].Borders.Left.Width = Unit.FromMillimeter(OuterBorderWidht);
				row.Cells[0].Borders.Right.Width = Unit.FromMillimeter(OuterBorderWidht);
				row.Cells[MaxColsPerTable].Borders.Right.Width = Unit.FromMillimeter(OuterBorderWidht);
			    // Line i of each strip is read by protocol index. A strip with fewer lines gets
			    // assignment 0, which falls through to the "[∅]" outside entry and is counted in
			    // NumOutsideLines.
			    for (int j = from_; j <= to_; j++) {
					int k = j - from_;
					GStrip img = _results[_selected_strips[j]];
					string res = "[∅]"; uint res_a = 0;
                    double val = 0.0;
					if (i < img.Lines.Count) {
						res_a = img.Lines[i].Assignment;
                        val = img.Lines[i].DisplayValue;
                        // A positive line valued 1.234 prints as "1.23" followed by the short
                        // positive text, in bold. Negative and borderline lines use their own
                        // short texts. Any of them gets "!" when unclear or broken.
                        res = val.ToString("F2");
					}
                    // For the conjugate row, a null result leaves the cell empty. Each false
                    // result prints "X" and adds one to NumConjugateFails.
                    if (assigned_conj) {
                        if (img.ConjugateControlResult != null) {
                            if ((bool)img.ConjugateControlResult) {
                                res = "√";
                            } else {
                                res = "X";
                                NumConjugateFails += 1;                                
                            }
                            paragraph = row.Cells[k + 1].AddParagraph(res);
                            row.Cells[k + 1].Format.Font.Name = "Arial Unicode MS";
                        }
                    } else if ((res_a & line.OVERTURNED) != 0) {
                        res = "[-]";
                        paragraph = row.Cells[k + 1].AddParagraph(res);
                        NumRejectedLines = NumRejectedLines + 1;
                    } else if ((res_a & strip_info.POSITIVE) != 0) {
						res = res + Galtevik.Resources.Resources.AssignmentTextPositiveShort;
						if ((res_a & line.UNCLEAR) != 0 || (res_a & line.BROKEN) != 0) res = res + "!";
						paragraph = row.Cells[k + 1].AddParagraph(res);
						paragraph.Format.Font.Bold = true;
					} else if ((res_a & strip_info.NEGATIVE) != 0) {
						res = res + Galtevik.Resources.Resources.AssignmentTextNegativeShort;
						if ((res_a & line.UNCLEAR) != 0 || (res_a & line.BROKEN) != 0) res = res + "!";
						paragraph = row.Cells[k + 1].AddParagraph(res);
					} else if ((res_a & strip_info.BORDERLINE) != 0) {
                        res = res + Galtevik.Resources.Resources.AssignmentTextBorderlineShort;
                        if ((res_a & line.UNCLEAR) != 0 || (res_a & line.BROKEN) != 0) res = res + "!";
                        paragraph = row.Cells[k + 1].AddParagraph(res);
                        
                    } else {
						res = "[∅]";
						paragraph = row.Cells[k + 1].AddParagraph(res);
						row.Cells[k + 1].Format.Font.Name = "Arial Unicode MS";
						NumOutsideLines = NumOutsideLines + 1;
					}
					if ((res_a & line.UNCLEAR) != 0 || (res_a & line.BROKEN) != 0) NumUnclearLines = NumUnclearLines + 1;
					// last_test_number is updated per strip cell, so for the first strip of a row
					// it holds the previous line's test number. The top border is drawn when a
					// test boundary is crossed.
					if (i < img.Lines.Count && img.Lines[i].TestNumber != last_test_number && last_test_number >= 0) {
						row.Borders.Top.Width = Unit.FromMillimeter(OuterBorderWidht);
					}
					if (i < img.Lines.Count) last_test_number = img.Lines[i].TestNumber;
				    // Scans every protocol line of this strip again for each cell. It sets
				    // HasAntigenWarnings when any line is both positive and flagged with an
				    // antigen warning.
				    for (int oi = 0; oi < _name.Lines.Count; oi++) {                        
				        if(oi<img.Lines.Count && (img.Lines[oi].Assignment & strip_info.POSITIVE) != 0 && img.Lines[oi].IsAntigenWarning) {
				            HasAntigenWarnings = true;
				        }
				    }
				}
			}

			// Asterisk numbering follows the same rule as IndividualTable and OverallRemarks, so
			// each test's marks match its remark row.
			int paren_counter = 2;
			for (int i = 0; i < _tests.Count; i++) {
				string test = _tests[i];
				string str = test;
				string lang = (string.IsNullOrEmpty(CultureInfo.CurrentCulture.Name)) ? "en-US" : CultureInfo.CurrentCulture.Name;
			    string remarks = TextTable.GetText(_type, _name.Name, test + ".remarks", lang);
				if (!string.IsNullOrEmpty(remarks)) {
					str += "\n";
					for (int paren_j = 0; paren_j < paren_counter; paren_j++) {
						str += "*";
					}
                    paren_counter++;
				}
				row = table_.AddRow();
				row.Shading.Color = MigraDocCore.DocumentObjectModel.Colors.LightCyan;
				paragraph = row.Cells[0].AddParagraph(str);
				paragraph.Format.Font.Bold = true;
				row.Cells[0].Borders.Left.Width = Unit.FromMillimeter(OuterBorderWidht);
				row.Cells[0].Borders.Right.Width = Unit.FromMillimeter(OuterBorderWidht);
				row.Cells[MaxColsPerTable].Borders.Right.Width = Unit.FromMillimeter(OuterBorderWidht);
				if(i==0) row.Borders.Top.Width = Unit.FromMillimeter(OuterBorderWidht);
                if (i == _tests.Count - 1) row.Borders.Bottom.Width = Unit.FromMillimeter(OuterBorderWidht);
				for (int j = from_; j <= to_; j++) {
					int k = j - from_;
					GStrip img = _results[_selected_strips[j]];
					string res = "";
					uint res_a = strip_info.UNASSIGNABLE;
					if (i < img.Tests.Count) {
						res_a = img.Tests[i].Value;
					}
					// Uses exact equality, unlike the bit tests in IndividualTable. A value
					// carrying any extra bit besides POSITIVE, NEGATIVE or BORDERLINE falls
					// through to the disabled check and then to the unassignable text.
					if (res_a == strip_info.POSITIVE) {
						res = Galtevik.Resources.Resources.AsignmentTextPositive;
						paragraph = row.Cells[k + 1].AddParagraph(res);
						paragraph.Format.Font.Bold = true;
					}else if (res_a == strip_info.NEGATIVE) {
						res = Galtevik.Resources.Resources.AsignmentTextNegative;
						row.Cells[k + 1].AddParagraph(res);
					}else if (res_a == strip_info.BORDERLINE) {
						res = Galtevik.Resources.Resources.AsignmentTextBorderline;
						row.Cells[k + 1].AddParagraph(res);
					}else if ((res_a & AssignDisabled) != 0) {
						res = Galtevik.Resources.Resources.AsignmentTextTestDisabled;
						row.Cells[k + 1].AddParagraph(res);
					} else {
						res = Galtevik.Resources.Resources.AsignmentTextUnassignable;
						row.Cells[k + 1].AddParagraph(res);
					}
				}
			}

            // second part = groups. each processed separately, but includes valid data accumulating from all of the strips from the batch
			Dictionary<string, List<int>> _groups;
			// Becomes false once any protocol line has a group name. The whole group part is
			// skipped otherwise.
			bool _empty;
			bool _hdr_compare;
            _hdr_compare = false;
			bool _hdr_printed;

            _empty = true;
			_hdr_printed = false;
			_groups = new Dictionary<string, List<int>>();
			for (int i = 0; i < _name.Lines.Count; i++) {
				string lang = (string.IsNullOrEmpty(CultureInfo.CurrentCulture.Name)) ? "en-US" : CultureInfo.CurrentCulture.Name;
				string groupname = TextTable.GetText(_type, _name.Name, _name.Lines[i] + ".group", lang);
				if (!string.IsNullOrEmpty(groupname)) {
					if (!_groups.ContainsKey(groupname)) { _groups[groupname] = new List<int>(); _empty = false; }
					_groups[groupname].Add(i);
				}
			}
			if (!_empty) {
                string header = "Type";
                string lang2 = (string.IsNullOrEmpty(CultureInfo.CurrentCulture.Name)) ? "en-US" : CultureInfo.CurrentCulture.Name;
                string ghead = TextTable.GetText(_type, _name.Name, "AntibodyGroupType", lang2);
                if (!string.IsNullOrEmpty(ghead)) header = ghead;

                _hdr_compare = false;
                _hdr_printed = false;
                // Once a strip with a positive grouped line is seen, _hdr_compare stays true, and
                // the header row is added only once. Each strip's group names are written into its
                // own column k+1 of that header row.
                for (int j = from_; j <= to_; j++) {
                    int k = j - from_;
                    GStrip img = _results[_selected_strips[j]];
                    List<string> antibodygroup_output_list = new List<string>();
                    for (int i = 0; i < img.Lines.Count; i++) {
                        foreach (var pair in _groups) {
                            if (pair.Value.Contains(i) && (img.Lines[i].Assignment & strip_info.POSITIVE) != 0) {
                                _hdr_compare = true;
                                if (!antibodygroup_output_list.Contains(pair.Key)) { antibodygroup_output_list.Add(pair.Key); }
                            }
                        }
                    }
                    if (!_hdr_printed && _hdr_compare) {
                        row = table_.AddRow();
                        row.Cells[0].Shading.Color = MigraDocCore.DocumentObjectModel.Colors.LightGray;
                        paragraph = row.Cells[0].AddParagraph(header);
                        paragraph.Format.Font.Bold = true;
                        row.Cells[0].Borders.Left.Width = Unit.FromMillimeter(OuterBorderWidht);
                        row.Cells[0].Borders.Right.Width = Unit.FromMillimeter(OuterBorderWidht);
                        row.Cells[MaxColsPerTable].Borders.Right.Width = Unit.FromMillimeter(OuterBorderWidht);
                        row.Borders.Top.Width = Unit.FromMillimeter(OuterBorderWidht);
                        row.Borders.Bottom.Width = Unit.FromMillimeter(OuterBorderWidht);
                        _hdr_printed = true;
                    }
                    if (_hdr_compare) {
                        foreach (string s in antibodygroup_output_list) {
                            row.Cells[k + 1].AddParagraph(s);
                        }
                    }
                }
			}
			
		}
        /// <summary>
        /// Adds remark rows under a strip's table, in this order: possible associations, numbered
        /// test remarks, numbered test warnings, start-line and reference notes, counter notes, the
        /// calibration note and the conjugate failure note. It resets the counters it prints so the
        /// next strip starts from zero.
        /// </summary>
        void IndividualRemarks(Table table_,GStrip strip_) {
            HashSet<string> association_hash=new HashSet<string>();
            List<string> association_list = new List<string>();
            bool has_antigen_warning=false;
            Row row;
            // Association texts come from "<line>.asociation" for positive lines only. The hash
            // set drops repeats while the list keeps first-seen order.
            for(int i=0;i<_name.Lines.Count;i++) {
                if(i<strip_.Lines.Count) {
                    var line_=strip_.Lines[i];
                    if ((line_.Assignment & strip_info.POSITIVE) != 0) {
                        string lang = (string.IsNullOrEmpty(CultureInfo.CurrentCulture.Name)) ? "en-US" : CultureInfo.CurrentCulture.Name;
                        string assoc = TextTable.GetText(_type, _name.Name, line_.Name + ".asociation", lang);
                        if ((assoc != null) && (!association_hash.Contains(assoc))) {
                            association_list.Add(assoc);
                            association_hash.Add(assoc);
                        }
                        if(line_.IsAntigenWarning) { has_antigen_warning=true; }
                    }
                }
            }
            if(association_list.Count>0  ) {
                Paragraph paragraph;
                row = table_.AddRow();
                row.Cells[0].MergeRight = ColCountIndividual;
                row.Borders.Top.Width = Unit.FromMillimeter(OuterBorderWidht);
                row.Borders.Bottom.Width = Unit.FromMillimeter(OuterBorderWidht);
                row.Borders.Left.Width = Unit.FromMillimeter(OuterBorderWidht);
                row.Borders.Right.Width = Unit.FromMillimeter(OuterBorderWidht);
                paragraph = row.Cells[0].AddParagraph();
                paragraph.Format.Alignment = ParagraphAlignment.Left;
                paragraph.Format.Font.Bold = true;
                paragraph.Format.Font.Size =  8;
                paragraph.AddText(Galtevik.Resources.Resources.ReportPossibleAssociation + ":");
                foreach(string association_string in association_list) {
                    paragraph = row.Cells[0].AddParagraph();
                    paragraph.Format.LeftIndent = Unit.FromMillimeter(30);
                    paragraph.Format.Alignment = ParagraphAlignment.Left;
                    paragraph.Format.Font.Size = 8;
                    paragraph.AddText(association_string);
                }
            }
            // Numbering matches IndividualTable. For example, with tests A (remarks), B (none) and
            // C (remarks), A gets "**" and C gets "***".
            int paren_counter = 2;
			for (int i = 0; i < _tests.Count; i++) {
				string test = _tests[i];
				string str = test;
				string lang = (string.IsNullOrEmpty(CultureInfo.CurrentCulture.Name)) ? "en-US" : CultureInfo.CurrentCulture.Name;
				string remarks = TextTable.GetText(_type, _name.Name, test + ".remarks", lang);
				if (!string.IsNullOrEmpty(remarks)) {
					row = table_.AddRow();
					row.Cells[0].MergeRight = ColCountIndividual;
				    Paragraph p = row.Cells[0].AddParagraph(); p.Format.Alignment = ParagraphAlignment.Left; p.Format.Font.Bold = true; p.Format.Font.Size = 7;
					string rmrk_braces = "";
					for (int j = 0; j < paren_counter; j++) {
						rmrk_braces += "*"; 
					}
					p.AddText(rmrk_braces+" "+remarks);
                    paren_counter++;
				}
			}
		    // Test warning texts are printed only when this strip has a positive line with an
		    // antigen warning. Their numbering continues the remark counter, so after two remarks
		    // the first warning gets "****".
		    if(has_antigen_warning) {
		        for(int i = 0; i < _tests.Count; i++) {
				    string test = _tests[i];
				    string str = test;
				    string lang = (string.IsNullOrEmpty(CultureInfo.CurrentCulture.Name)) ? "en-US" : CultureInfo.CurrentCulture.Name;
				    string warning = TextTable.GetText(_type, _name.Name, test + ".warning", lang);
				    if (!string.IsNullOrEmpty(warning)) {
					    row = table_.AddRow();
					    row.Cells[0].MergeRight = ColCountIndividual;
                        Paragraph p = row.Cells[0].AddParagraph(); p.Format.Alignment = ParagraphAlignment.Left; p.Format.Font.Bold = true; p.Format.Font.Size = 7;
					    string rmrk_braces = "";
					    for (int j = 0; j < paren_counter; j++) {
						    rmrk_braces += "*"; 
					    }
					    p.AddText(rmrk_braces+" "+warning);
                        paren_counter++;
				    }
                }
			}
			// A corrected start line and an unset start line are reported exclusively, in the same
			// precedence as the header flags.
			if ((strip_.Assignment & strip_info.START_LINE_CORRECTED) != 0) {
				row = table_.AddRow();
				row.Cells[0].MergeRight = ColCountIndividual;
				Paragraph p = row.Cells[0].AddParagraph();
				p.AddText(Galtevik.Resources.Resources.ResultThisStartLineMoved);
				p.Format.Alignment = ParagraphAlignment.Left;
				p.Format.Font.Bold = true;
				p.Format.Font.Size = 7;
                p.Format.Font.Name = "Arial Unicode MS";
            } else if ((strip_.Assignment & strip_info.START_LINE_SET) == 0) { 
				row = table_.AddRow();
				row.Cells[0].MergeRight = ColCountIndividual;
				Paragraph p = row.Cells[0].AddParagraph();
				p.AddText(Galtevik.Resources.Resources.ThisStartLineFail);
				p.Format.Alignment = ParagraphAlignment.Left;
				p.Format.Font.Bold = true;
				p.Format.Font.Size = 7;
                p.Format.Font.Name = "Arial Unicode MS";
            }
            if ((strip_.Assignment & strip_info.REF_LINE_NOT_FOUND) != 0) {
				row = table_.AddRow();
				row.Cells[0].MergeRight = ColCountIndividual;
				Paragraph p = row.Cells[0].AddParagraph();
				p.AddText(Galtevik.Resources.Resources.ThisRefLineNotFound);
				p.Format.Alignment = ParagraphAlignment.Left;
				p.Format.Font.Bold = true;
				p.Format.Font.Size = 7;
                p.Format.Font.Name = "Arial Unicode MS";
            }
			// These counters were filled for this strip by IndividualTable. Resetting them after
			// printing keeps one strip's flags from appearing on the next strip's page.
			if (NumUnclearLines > 0) {
				row = table_.AddRow();
				row.Cells[0].MergeRight = ColCountIndividual;
				Paragraph p = row.Cells[0].AddParagraph();
				p.AddText(Galtevik.Resources.Resources.UnclearLinesPresent);
				p.Format.Alignment = ParagraphAlignment.Left;
				p.Format.Font.Bold = true;
				p.Format.Font.Size = 7;
                NumUnclearLines = 0;
                p.Format.Font.Name = "Arial Unicode MS";
            }
			if (NumRejectedLines > 0) {
				row = table_.AddRow();
				row.Cells[0].MergeRight = ColCountIndividual;
				Paragraph p = row.Cells[0].AddParagraph();
				p.AddText(Galtevik.Resources.Resources.RejectedLinesPresent);
				p.Format.Alignment = ParagraphAlignment.Left;
				p.Format.Font.Bold = true;
				p.Format.Font.Size = 7;
                NumRejectedLines = 0;
                p.Format.Font.Name = "Arial Unicode MS";
            }
			if (NumOutsideLines > 0) {
				row = table_.AddRow();
				row.Cells[0].MergeRight = ColCountIndividual;
				Paragraph p = row.Cells[0].AddParagraph();
				p.AddText(Galtevik.Resources.Resources.OutsideLinesPresent);
				p.Format.Alignment = ParagraphAlignment.Left;
				p.Format.Font.Bold = true;
				p.Format.Font.Size = 7;
                NumOutsideLines = 0;
                p.Format.Font.Name = "Arial Unicode MS";
            }
			// Printed on every strip page whenever CalibrationAlert is set.
			if (CalibrationAlert) {
				row = table_.AddRow();
				row.Cells[0].MergeRight = ColCountIndividual;
				Paragraph p = row.Cells[0].AddParagraph();
                p.AddText(Galtevik.Resources.Resources.UncalibratedImage);
				p.Format.Alignment = ParagraphAlignment.Left;
				p.Format.Font.Bold = true;
				p.Format.Font.Size = 7;
                NumOutsideLines = 0;
                p.Format.Font.Name = "Arial Unicode MS";
			}
            // Printed only when a conjugate result exists and is false. A null result adds
            // nothing.
            if(strip_.ConjugateControlResult != null) {
                if (!(bool)strip_.ConjugateControlResult ) {
				    row = table_.AddRow();
				    row.Cells[0].MergeRight = ColCountIndividual;
				    Paragraph p = row.Cells[0].AddParagraph();
				    p.AddText("X "+Galtevik.Resources.Resources.ConjugateControlFailed);
				    p.Format.Alignment = ParagraphAlignment.Left;
				    p.Format.Font.Bold = true;
				    p.Format.Font.Size = 7;
                    NumOutsideLines = 0;
                    p.Format.Font.Name = "Arial Unicode MS";
                }
            }
        }
        /// <summary>
        /// Adds notes under an overall table, each in a row merged across all MaxColsPerTable strip
        /// columns and the pivot column. Most notes depend on counters filled by StripImageHeaders
        /// and OverallTable for this table, and those counters are zeroed here after printing.
        /// </summary>
        void OverallRemarks(Table table_) {
            Paragraph p;
			Row row;
            
            // for all tests
			int paren_counter = 2;
			for (int i = 0; i < _tests.Count; i++) {
				string test = _tests[i];
				string str = test;
				string lang = (string.IsNullOrEmpty(CultureInfo.CurrentCulture.Name)) ? "en-US" : CultureInfo.CurrentCulture.Name;
				string remarks = TextTable.GetText(_type, _name.Name, test + ".remarks", lang);
				if (!string.IsNullOrEmpty(remarks)) {
					row = table_.AddRow();
					row.Cells[0].MergeRight = MaxColsPerTable;
					p = row.Cells[0].AddParagraph(); p.Format.Alignment = ParagraphAlignment.Left; p.Format.Font.Bold = true; p.Format.Font.Size = 7;
					string rmrk_braces = "";
					for (int j = 0; j < paren_counter; j++) {
						rmrk_braces += "*";
					}
					p.AddText(rmrk_braces + " " + remarks);
                    paren_counter++;
				}
			}
			// StartLineMoved checks all selected strips, so this note can appear under a table
			// whose own strips have no corrected start line.
			if (StartLineMoved) {
				row = table_.AddRow();
				row.Cells[0].MergeRight = MaxColsPerTable;
				p = row.Cells[0].AddParagraph();
				p.AddText(Galtevik.Resources.Resources.ResultStartLineMoved);
				p.Format.Alignment = ParagraphAlignment.Left;
				p.Format.Font.Bold = true;
				p.Format.Font.Size = 7;
                p.Format.Font.Name = "Arial Unicode MS";
            }
			if (NumStartLineFails > 0) {
				row = table_.AddRow();
				row.Cells[0].MergeRight = MaxColsPerTable;
				p = row.Cells[0].AddParagraph();
				p.AddText(Galtevik.Resources.Resources.StartLineFail);
				p.Format.Alignment = ParagraphAlignment.Left;
				p.Format.Font.Bold = true;
				p.Format.Font.Size = 7;
                NumStartLineFails = 0;
                p.Format.Font.Name = "Arial Unicode MS";
            }
			// One note is printed per test that has warning text, each prefixed with the
			// antigen-warning label. The counter is cleared afterwards.
			if (NumAntigenWarnings > 0) {
				// there might be several Antigen warnings in the test. Go through all tests and print them.
				for (int i = 0; i < _tests.Count; i++) {
					string test = _tests[i];
					string str = test;
					string lang = (string.IsNullOrEmpty(CultureInfo.CurrentCulture.Name)) ? "en-US" : CultureInfo.CurrentCulture.Name;
					string warning = TextTable.GetText(_type, _name.Name, test + ".warning", lang);
					if (!string.IsNullOrEmpty(warning)) {
						row = table_.AddRow();
						row.Cells[0].MergeRight = MaxColsPerTable;
						p = row.Cells[0].AddParagraph();
						p.AddText(Galtevik.Resources.Resources.AntigenWarningStrips + " " + warning);
						p.Format.Alignment = ParagraphAlignment.Left;
						p.Format.Font.Bold = true;
						p.Format.Font.Size = 7;
						p.Format.Font.Name = "Arial Unicode MS";
					}
				}
				NumAntigenWarnings = 0;
			}
			if (NumRefLineFails > 0) {
				row = table_.AddRow();
				row.Cells[0].MergeRight = MaxColsPerTable;
				p = row.Cells[0].AddParagraph();
				p.AddText(Galtevik.Resources.Resources.RefLineNotFound);
				p.Format.Alignment = ParagraphAlignment.Left;
				p.Format.Font.Bold = true;
				p.Format.Font.Size = 7;
                NumRefLineFails = 0;
                p.Format.Font.Name = "Arial Unicode MS";
            }
			if (NumUnclearLines > 0) {
				row = table_.AddRow();
				row.Cells[0].MergeRight = MaxColsPerTable;
				p = row.Cells[0].AddParagraph();
				p.AddText(Galtevik.Resources.Resources.UnclearLinesPresent);
				p.Format.Alignment = ParagraphAlignment.Left;
				p.Format.Font.Bold = true;
				p.Format.Font.Size = 7;
                NumUnclearLines = 0;
                p.Format.Font.Name = "Arial Unicode MS";
            }
			if (NumRejectedLines > 0) {
				row = table_.AddRow();
				row.Cells[0].MergeRight = MaxColsPerTable;
				p = row.Cells[0].AddParagraph();
				p.AddText(Galtevik.Resources.Resources.RejectedLinesPresent);
				p.Format.Alignment = ParagraphAlignment.Left;
				p.Format.Font.Bold = true;
				p.Format.Font.Size = 7;
                NumRejectedLines = 0;
                p.Format.Font.Name = "Arial Unicode MS";
            }
			if (NumOutsideLines > 0) {
				row = table_.AddRow();
				row.Cells[0].MergeRight = MaxColsPerTable;
				p = row.Cells[0].AddParagraph();
				p.AddText(Galtevik.Resources.Resources.OutsideLinesPresent);
				p.Format.Alignment = ParagraphAlignment.Left;
				p.Format.Font.Bold = true;
				p.Format.Font.Size = 7;
                NumOutsideLines = 0;
                p.Format.Font.Name = "Arial Unicode MS";
            }
			if (CalibrationAlert) {
				row = table_.AddRow();
				row.Cells[0].MergeRight = MaxColsPerTable;
				p = row.Cells[0].AddParagraph();
				p.AddText(Galtevik.Resources.Resources.UncalibratedImage);
				p.Format.Alignment = ParagraphAlignment.Left;
				p.Format.Font.Bold = true;
				p.Format.Font.Size = 7;
                NumOutsideLines = 0;
                p.Format.Font.Name = "Arial Unicode MS";
            }
            if (NumConjugateFails > 0) {
				row = table_.AddRow();
				row.Cells[0].MergeRight = MaxColsPerTable;
				p = row.Cells[0].AddParagraph();
				p.AddText("X - "+Galtevik.Resources.Resources.ConjugateControlFailed);
				p.Format.Alignment = ParagraphAlignment.Left;
				p.Format.Font.Bold = true;
				p.Format.Font.Size = 7;
                NumOutsideLines = 0;
                NumConjugateFails = 0;
                p.Format.Font.Name = "Arial Unicode MS";
            }
		}
        /// <summary>
        /// Adds one section per overall table. For example, 23 strips with limit 10 give the ranges
        /// 0–9, 10–19 and 20–22. Each table has a pivot column plus MaxColsPerTable strip columns,
        /// whatever the range size. The footer is added last, after the table is complete.
        /// </summary>
        public void OverallFancy() {
            for (int i = 0; i < TableCount; i++) {
                Section section = _document.AddSection();
				TextFrame main_frame = BindingFrame(section);
				// For i = 2 with 23 strips, from is 20 and to is min(30, 23) - 1 = 22.
				int from = i * MaxColsPerTable;
                int to = Math.Min((i + 1) * MaxColsPerTable, StripCount) - 1;
                
                Table table = main_frame.AddTable();
                table.Style = "tableStyle";
				table.TopPadding = Unit.FromMillimeter(1);
				table.BottomPadding = Unit.FromMillimeter(1);
				table.LeftPadding = Unit.FromMillimeter(1);
				table.RightPadding = Unit.FromMillimeter(1);
				table.Rows.LeftIndent = Unit.FromMillimeter(1);
				table.Borders.Color = Colors.DarkBlue;
				table.Borders.Style = MigraDocCore.DocumentObjectModel.BorderStyle.Single;
				table.BottomPadding = Unit.FromMillimeter(1);
				table.TopPadding = Unit.FromMillimeter(1);

				table.AddColumn(Unit.FromMillimeter(PivotColWidth)).Format.Alignment = ParagraphAlignment.Center;
                for (int c=0;c<MaxColsPerTable;c++)
                    table.AddColumn(Unit.FromMillimeter(ColWidth)).Format.Alignment = ParagraphAlignment.Center;

                // With merge 3, the lab block takes cells 0–3 and the headings take cells 4–10
                // when the limit is 10.
                ProtocolHeading(table, Galtevik.Resources.Resources.ReportHeadline1, _type + " " + _name.Name, MaxColsPerTable, 3, false);
                BlotInfo(table, MaxColsPerTable, 3);
                // The caption uses the strip numbers of the first and last strips in the range,
                // for example "(3 - 12):".
                string caption = "("+_results[_selected_strips[from]].StripNumber.ToString();
				caption = caption + " - " + _results[_selected_strips[to]].StripNumber.ToString() + "):";
                AddStripImageCaptions(table, Galtevik.Resources.Resources.ReportImageText, null, caption, MaxColsPerTable);
                // The rotated JPEGs must be written before StripImages loads them from the same
                // paths.
                for (int n = from; n <= to; n++) {
                    SaveTempStripImage(n,true);
                }
                StripImageHeaders(table, from, to);
                StripImages(table, from, to);

                AddStripImageCaptions(table, Galtevik.Resources.Resources.ReportResultsText, null, caption, MaxColsPerTable);
                // The strip header row is repeated above the result rows. This second call adds to
                // the flag counters again.
                StripImageHeaders(table, from, to);
                OverallTable(table, from, to);
                // Must follow OverallTable, because it reads and then resets the counters that
                // OverallTable has just filled for this range.
                OverallRemarks(table);
                CommonFooter(section);
            }
        }
    }
}
