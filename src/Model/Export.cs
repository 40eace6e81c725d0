/*
 * Writes the current analysis results to an Excel workbook, a semicolon-separated text file, or an
 * in-house LIS XML export. Callers fill ResultsVM and ProtocolInfoVM before calling an export
 * method, plus Author for the workbook and LISCodesTable for the LIS export; each method throws a
 * plain Exception when one of the inputs it checks is null. Both table exports walk the protocol's
 * line names and skip Reference and Cutoff. They look each line up by name in every strip, so a
 * strip that lacks a line still leaves its column or field in place. Line names are localized
 * through TextTable for the current culture.
 */
using System.IO;
using OfficeOpenXml;
using System.Drawing;
using OfficeOpenXml.Style;
using System.Globalization;
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Galtevik.ViewModel;
using tl.exported;
using Galtevik.View;
using Galtevik.Resources;

namespace Galtevik.Model
{
    /// <summary>
    /// Holds no results of its own; every export reads whatever the public properties point to when
    /// it is called.
    /// </summary>
    class Export
    {
        /// <summary>
        /// Every CSV file is written in Windows code page 1250, not UTF-8.
        /// </summary>
        private readonly Encoding CSVEncoding = Encoding.GetEncoding(1250);

        /// <summary>
        /// Line cells are coloured by their assignment flag: positive uses the red pair, borderline
        /// the yellow pair and negative the green pair.
        /// </summary>
        private readonly Color XLSColorPositive = Color.FromArgb(0xFF, 0xC7, 0xCE); // red background
        private readonly Color XLSColorPositiveText = Color.FromArgb(0x9C, 0x00, 0x06); // red text
        private readonly Color XLSColorBorderline = Color.FromArgb(0xFF, 0xEB, 0x9C); // yellow background
        private readonly Color XLSColorBorderlineText = Color.FromArgb(0x9C, 0x65, 0x00); // yellow text
        private readonly Color XLSColorNegative = Color.FromArgb(0xC6, 0xEF, 0xCE); // green background
        private readonly Color XLSColorNegativeText = Color.FromArgb(0x00, 0x61, 0x00); // green text

        /// <summary>
        /// Ends every CSV field, including the empty spacer fields that pad each strip to two
        /// columns.
        /// </summary>
        private static string CSVSep = ";";
        /// <summary>
        /// Culture name used for TextTable lookups in CSV when the current culture's name is empty,
        /// as it is for the invariant culture.
        /// </summary>
        private static string CSVDefaultCI = "en-US";
        #region Public
        public ResultsVM ResultsVM { get; set; }
        public ProtocolInfoVM ProtocolInfoVM { get; set; }
        public LISCodesTable LISCodesTable { get; set; }
        /// <summary>
        /// Written into the workbook properties and passed to the LIS export; only ExportToXlsx
        /// refuses a null value.
        /// </summary>
        public string Author;
        #endregion
        #region Funkce

        /// <summary>
        /// Funkce pro export výsledků do XLS souboru.
        /// </summary>
        /// <param name="filename_">Cesta + název souboru.</param>
        public void ExportToXlsx(string filename_)
        {
            // Author is checked only here because the workbook's Author property is set from it
            // before saving.
            if ((ResultsVM == null) || (ProtocolInfoVM == null) || (Author == null))
            {
                throw new Exception();
            }
            //reference positive + borderline to 1.00
            double convert = 9.25; // 18.5/2
            // The divisor for the second sheet is the sum of the positive and borderline
            // thresholds times 50. For example, thresholds 0.1 and 0.085 give 0.185 × 50 = 9.25,
            // which equals the default kept when either threshold is null.
            if (ResultsVM.LastBorderlineThreshold != null && ResultsVM.LastPositiveThreshold != null)
            {
                convert = (double)(ResultsVM.LastPositiveThreshold + ResultsVM.LastBorderlineThreshold);
                convert *= 50.0d;
            }
            // Name suffixes for the two passes: the first sheet has only the protocol name, and
            // the second adds a dash and the positivity-index text.
            string[] parta = new string[] { "", "-" + Galtevik.Resources.Resources.PositivityIndex };

            // create file
            FileInfo excelFile = new FileInfo(filename_);
            // The old file is deleted before the package is opened so the package does not load
            // the existing workbook and add sheets to it. A new FileInfo is then made for the same
            // path.
            if (excelFile.Exists)
            {
                excelFile.Delete();
                excelFile = new FileInfo(filename_);
            }
            ExcelWorksheet workSheet = null;
            // Nothing reaches the disk until package.Save runs after both sheets are built, so an
            // exception inside this block leaves no new file.
            using (ExcelPackage package = new ExcelPackage(excelFile))
            {
                // Builds two sheets with the same layout; part 0 writes raw line values and part 1
                // writes values divided by convert.
                for (int part = 0; part < 2; ++part)
                {
                    // name sheet 
                    workSheet = package.Workbook.Worksheets.Add(ProtocolInfoVM.SelectedName.Name + parta[part]);

                    #region I. SPOJENÍ PRVNÍCH 3 BUNĚK A POMOCNÁ OBDÉLNÍKOVÁ OBRUBA TĚCHTO BUNĚK
                    // hlavička šarže
                    workSheet.Cells[1, 1].Value = Galtevik.Resources.Resources.ReportBatchInfo;
                    // číslo stripu
                    workSheet.Cells[1, 2].Value = Galtevik.Resources.Resources.ReportSampleNum;
                    // intenzita
                    workSheet.Cells[1, 3].Value = Galtevik.Resources.Resources.IntensityText;

                    // sloučení buněk
                    workSheet.Cells[1, 1, 3, 1].Merge = true;
                    // The batch and sample-number headers each span rows 1 to 3, beside both
                    // header rows of the line and test blocks.
                    workSheet.Cells[1, 2, 3, 2].Merge = true;

                    // vertikální zarovnání - vycentrování
                    workSheet.Cells[1, 1].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                    workSheet.Cells[1, 1, 3, 1].Style.Border.BorderAround(ExcelBorderStyle.Thin);

                    workSheet.Cells[1, 2].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                    workSheet.Cells[1, 2, 3, 2].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                    #endregion

                    // Falls back to en-US when the current culture has an empty name, as the
                    // invariant culture does, so TextTable always gets a culture name.
                    string cultureName = String.IsNullOrEmpty(System.Globalization.CultureInfo.CurrentCulture.Name) ? ("en-US") : (System.Globalization.CultureInfo.CurrentCulture.Name);

                    // i counts columns. Line columns start at 3 because columns 1 and 2 hold the
                    // batch and sample number, and after the loop i is the last line column. For
                    // example, lines Reference, A, B, Cutoff put A in column 3 and B in column 4,
                    // leaving i = 4.
                    int i = 2;
                    foreach (string galteVik in ProtocolInfoVM.SelectedName.Lines)
                    {
                        // Reference and Cutoff get no column here. The data loop below skips the
                        // same two names, which keeps values under their headers.
                        if (galteVik == "Reference" || galteVik == "Cutoff")
                        {
                            continue;
                        }
                        ++i;
                        // vyřeším lokalizaci
                        string localizedName = TextTable.GetText(ProtocolInfoVM.SelectedType, ProtocolInfoVM.SelectedName.Name, galteVik, (cultureName));
                        // jméno linešky
                        workSheet.Cells[3, i].Value = localizedName ?? galteVik; // jméno linešky
                        workSheet.Cells[3, i].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                    }
                    // The intensity header covers rows 1 and 2 from column 3 to the last line
                    // column; the line names sit under it in row 3.
                    workSheet.Cells[1, 3, 2, i].Merge = true;
                    workSheet.Cells[1, 3].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                    workSheet.Cells[1, 3, 2, i].Style.Border.BorderAround(ExcelBorderStyle.Thin);

                    // a oddělím horizontální bordel
                    workSheet.Cells[3, 1, 3, i].Style.Border.Bottom.Style = ExcelBorderStyle.Double;

                    // Test columns follow the last line column. In the example above, test is 5,
                    // and two tests fill columns 5 and 6.
                    int test = i + 1;
                    workSheet.Cells[1, test].Value = Galtevik.Resources.Resources.ExcelTestResult; //"Výsledky testů";
                    foreach (string testStrip in ProtocolInfoVM.ProtocolTests)
                    {
                        ++i;
                        // vyřeším lokalizaci
                        string localizedName = TextTable.GetText(ProtocolInfoVM.SelectedType, ProtocolInfoVM.SelectedName.Name, testStrip, (cultureName));
                        // jméno linešky
                        workSheet.Cells[3, i].Value = localizedName ?? testStrip;
                        workSheet.Cells[3, i].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                    }
                    // The test-results header is merged over rows 1 and 2 across every test
                    // column, like the intensity header.
                    workSheet.Cells[1, test, 2, i].Merge = true;
                    workSheet.Cells[1, test].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                    workSheet.Cells[1, test, 2, i].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                    // a oddělím horizontální bordel
                    workSheet.Cells[3, test, 3, i].Style.Border.Bottom.Style = ExcelBorderStyle.Double;
                    #region III. VÝSLEDKY LINIÍ A TESTŮ JEDNOTLIVÝCH STRIPŮ
                    // Data starts at row 4, one row per strip, below the three header rows. i is
                    // reset to 1 for each strip so that columns line up again with the headers.
                    int j = 3;
                    foreach (GStrip strip in ResultsVM.Results)
                    {
                        ++j;
                        i = 1;

                        workSheet.Cells[j, i].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                        // Column 1 repeats the selected batch on every row, and column 2 holds the
                        // strip description or an empty string.
                        workSheet.Cells[j, i++].Value = ProtocolInfoVM.SelectedBatch;

                        workSheet.Cells[j, i].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                        workSheet.Cells[j, i++].Value = strip.Description ?? "";

                        foreach (string line in ProtocolInfoVM.SelectedName.Lines)
                        {
                            if ((line == "Reference") || (line == "Cutoff")) continue;
                            string outputValue = null;
                            // For a line whose name contains "Control", the conjugate control
                            // result becomes text: √ for true and X for false. When the result is
                            // unset, the value is left null and the number is written instead.
                            if (line.Contains("Control"))
                            {
                                if (strip.ConjugateControlResult != null)
                                {
                                    if ((bool)strip.ConjugateControlResult)
                                    {
                                        outputValue = "√";
                                    }
                                    else
                                    {
                                        outputValue = "X";
                                    }
                                }
                            }
                            // Najdu line
                            var tline = strip.Lines.FirstOrDefault(lll => lll.Name == line);
                            // Pokud není přeskakuji - kotroly jsou speciální
                            if (tline != null && ((tline.Assignment & tl.exported.line.OVERTURNED) == 0))
                            {
                                // Reached only when the strip has this line and it lacks the
                                // OVERTURNED flag. A control text, when present, replaces the
                                // number and the cell gets no coloured fill.
                                if (outputValue != null)
                                {
                                    workSheet.Cells[j, i].Value = outputValue;
                                }
                                else
                                {
                                    // The first sheet shows the raw value and the second divides
                                    // it by convert. With convert at 9.25, a value of 18.5 shows
                                    // as 2.00.
                                    if (part == 0)
                                    {
                                        workSheet.Cells[j, i].Value = tline.Value;
                                    }
                                    else
                                    {
                                        workSheet.Cells[j, i].Value = (tline.Value) / convert;
                                    }
                                    // The fill is set to solid before the flags are tested.
                                    // Positive is tested first, then borderline, then negative,
                                    // and the first flag found picks the colours; a line with none
                                    // of them gets no colour set.
                                    workSheet.Cells[j, i].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                    if ((tline.Assignment & tl.exported.line.POSITIVE) != 0)
                                    {
                                        workSheet.Cells[j, i].Style.Fill.BackgroundColor.SetColor(XLSColorPositive);
                                        workSheet.Cells[j, i].Style.Font.Color.SetColor(XLSColorPositiveText);
                                    }
                                    else if ((tline.Assignment & tl.exported.line.BORDERLINE) != 0)
                                    {
                                        workSheet.Cells[j, i].Style.Fill.BackgroundColor.SetColor(XLSColorBorderline);
                                        workSheet.Cells[j, i].Style.Font.Color.SetColor(XLSColorBorderlineText);
                                    }
                                    else if ((tline.Assignment & tl.exported.line.NEGATIVE) != 0)
                                    {
                                        workSheet.Cells[j, i].Style.Fill.BackgroundColor.SetColor(XLSColorNegative);
                                        workSheet.Cells[j, i].Style.Font.Color.SetColor(XLSColorNegativeText);
                                    }
                                }
                            }
                            // Every line column gets a border and the number format, even when it
                            // was left empty, so i moves exactly one column per header column.
                            workSheet.Cells[j, i].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                            workSheet.Cells[j, i++].Style.Numberformat.Format = "#,#0.00"; // je cislo
                        }
                        // Test cells follow the strip's own Tests order, one column each, starting
                        // after the last line column.
                        foreach (Test stripTest in strip.Tests)
                        {
                            // Unassignable is the default. When several flags are set, positive
                            // wins over negative, and negative wins over borderline.
                            string result = Galtevik.Resources.Resources.AsignmentTextUnassignable;
                            if ((stripTest.Value & strip_info.POSITIVE) != 0)
                            {
                                result = Galtevik.Resources.Resources.AsignmentTextPositive;
                            }
                            else if ((stripTest.Value & strip_info.NEGATIVE) != 0)
                            {
                                result = Galtevik.Resources.Resources.AsignmentTextNegative;
                            }
                            else if ((stripTest.Value & strip_info.BORDERLINE) != 0)
                            {
                                result = Galtevik.Resources.Resources.AsignmentTextBorderline;
                            }
                            workSheet.Cells[j, i].Value = result;
                            workSheet.Cells[j, i].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                            i++;
                        }
                    }
                    // zarovnání pro buňky v tabulce na střed
                    workSheet.Cells.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                    // Autofit columns for all cells
                    workSheet.Cells.AutoFitColumns();
                    #endregion
                }

                package.Workbook.Properties.Author = Author;
                // save xls file
                package.Save();
            }
        }
        /// <summary>
        /// Funkce pro export výsledků do CSV souboru. MOŽNO JE OTEVŘÍT I V EXCELU
        /// </summary>
        /// <param name="filename_">cesta + název souboru</param>
        public void ExportToCsv(string filename_)
        {
            // Author is not checked here because the CSV output does not use it.
            if ((ResultsVM == null) || (ProtocolInfoVM == null))
            {
                throw new Exception();
            }

            // The file is overwritten, not appended. The whole table is built in memory and
            // written in one call at the end.
            using (StreamWriter csv = new StreamWriter(filename_, false, CSVEncoding))
            {
                // The first column holds row labels, then each strip takes two columns: a value
                // and an assignment mark. Header and description rows therefore add two separators
                // per strip.
                StringBuilder csvOut = new StringBuilder();
                // První sloupeček je pro popis
                csvOut.Append(CSVSep);

                foreach (GStrip strip in ResultsVM.Results)
                {
                    // číslo stripu
                    csvOut.Append(Galtevik.Resources.Resources.ReportSampleNum).Append(" ").Append(strip.StripNumber).Append(CSVSep).Append(CSVSep);
                }
                csvOut.AppendLine();

                // Popis vzorku
                csvOut.Append(Galtevik.Resources.Resources.ReportDescription).Append(CSVSep);
                foreach (GStrip strip in ResultsVM.Results)
                {
                    // A null description becomes an empty field before the quoting check.
                    string description = (strip.Description != null) ? (strip.Description) : ("");
                    // A description holding the separator, a quote or a line break goes in quotes, its quotes doubled
                    if (description.IndexOfAny((CSVSep + "\"\r\n").ToCharArray()) >= 0) description = "\"" + description.Replace("\"", "\"\"") + "\"";
                    csvOut.Append(description).Append(CSVSep).Append(CSVSep);
                }
                csvOut.AppendLine();

                //hledám locale jméno pro protokol a linii
                string cultureName = String.IsNullOrEmpty(System.Globalization.CultureInfo.CurrentCulture.Name) ? (CSVDefaultCI) : (System.Globalization.CultureInfo.CurrentCulture.Name);

                // Jméno galtevik
                foreach (string galteVik in ProtocolInfoVM.SelectedName.Lines)
                {
                    if (galteVik == "Reference" || galteVik == "Cutoff")
                    {
                        continue;
                    }
                    string localizedName = TextTable.GetText(ProtocolInfoVM.SelectedType, ProtocolInfoVM.SelectedName.Name, galteVik, cultureName);
                    csvOut.Append(localizedName ?? galteVik).Append(CSVSep);
                    // For each strip, the value field holds the value with two decimals in the
                    // current culture. It stays empty when the strip lacks the line or the line is
                    // OVERTURNED.
                    foreach (GStrip strip in ResultsVM.Results)
                    {
                        var lline = strip.Lines.FirstOrDefault(lll => lll.Name == galteVik);
                        if (lline != null && ((lline.Assignment & line.OVERTURNED) == 0))
                        {
                            csvOut.Append(lline.Value.ToString("F2"));
                        }
                        csvOut.Append(CSVSep);
                        // The mark field is [-] for an overturned line. Otherwise it is the short
                        // positive, negative or borderline text, tested in that order, with "!"
                        // added when UNCLEAR or BROKEN is also set, or [∅] when none applies. For
                        // example, a line flagged POSITIVE and BROKEN gets the short positive text
                        // followed by "!".
                        if (lline != null && ((lline.Assignment & line.OVERTURNED) != 0))
                        {
                            csvOut.Append("[-]");
                        }
                        else if (lline != null && ((lline.Assignment & line.POSITIVE) != 0))
                        {
                            csvOut.Append(Galtevik.Resources.Resources.AssignmentTextPositiveShort);
                            if ((lline.Assignment & line.UNCLEAR) != 0 || (lline.Assignment & line.BROKEN) != 0)
                            {
                                csvOut.Append("!");
                            }
                        }
                        else if (lline != null && ((lline.Assignment & line.NEGATIVE) != 0))
                        {
                            csvOut.Append(Galtevik.Resources.Resources.AssignmentTextNegativeShort);
                            if ((lline.Assignment & line.UNCLEAR) != 0 || (lline.Assignment & line.BROKEN) != 0)
                            {
                                csvOut.Append("!");
                            }
                        }
                        else if (lline != null && ((lline.Assignment & line.BORDERLINE) != 0))
                        {
                            csvOut.Append(Galtevik.Resources.Resources.AssignmentTextBorderlineShort);
                            if ((lline.Assignment & line.UNCLEAR) != 0 || (lline.Assignment & line.BROKEN) != 0)
                            {
                                csvOut.Append("!");
                            }
                        }
                        else
                        {
                            csvOut.Append("[∅]"); // Unassignable
                        }
                        csvOut.Append(CSVSep); // Prazdny stlpec oddelovaci
                    }
                    csvOut.AppendLine();
                }

                // Jméno teststrip
                foreach (string testStrip in ProtocolInfoVM.ProtocolTests)
                {
                    // Test rows print the test name as given, without the TextTable lookup used
                    // for line names.
                    csvOut.Append(testStrip).Append(CSVSep);
                    foreach (GStrip strip in ResultsVM.Results)
                    {
                        // Tests are matched by name in each strip. A missing test, or one with no
                        // known flag, gets the unassignable text; flags are tested in the order
                        // positive, negative, borderline, invalid.
                        var ltest = strip.Tests.FirstOrDefault(ttt => ttt.Name == testStrip);
                        if (ltest != null && (ltest.Value & strip_info.POSITIVE) != 0)
                        {
                            csvOut.Append(Galtevik.Resources.Resources.AsignmentTextPositive);
                        }
                        else if (ltest != null && (ltest.Value & strip_info.NEGATIVE) != 0)
                        {
                            csvOut.Append(Galtevik.Resources.Resources.AsignmentTextNegative);
                        }
                        else if (ltest != null && (ltest.Value & strip_info.BORDERLINE) != 0)
                        {
                            csvOut.Append(Galtevik.Resources.Resources.AsignmentTextBorderline);
                        }
                        else if (ltest != null && (ltest.Value & strip_info.INVALID) != 0)
                        {
                            csvOut.Append(Galtevik.Resources.Resources.AsignmentTextTestDisabled);
                        }
                        else
                        {
                            csvOut.Append(Galtevik.Resources.Resources.AsignmentTextUnassignable);
                        }
                        // The second separator leaves each strip's mark column empty, so test
                        // results line up with the value columns.
                        csvOut.Append(CSVSep).Append(CSVSep);
                    }
                    csvOut.AppendLine();
                }
                // The only write to the file; if building the text throws, the file is left empty
                // after being truncated on open.
                csv.Write(csvOut);
            }
        }

        // IN-House LIS xml
        public void ExportToLis()
        {
            // Unlike the table exports, this one also needs the LIS code table, which is handed to
            // LISExport.
            if ((ResultsVM == null) || (ProtocolInfoVM == null) || (LISCodesTable == null))
            {
                throw new Exception();
            }
            // LISExport receives a separate list holding the same strips, not the view model's
            // collection.
            List<GStrip> selectedStrips = new List<GStrip>(ResultsVM.Results.AsEnumerable());

            // The version string is Major.Minor.Build of the executing assembly, or empty when
            // there is no version.
            Version appVersion = Assembly.GetExecutingAssembly().GetName().Version;
            string appVersionStr = "";
            if (appVersion != null)
            {
                appVersionStr = "" + appVersion.Major + "." + appVersion.Minor + "." + appVersion.Build;
            }

            LISExport outputLIS = new LISExport(ProtocolInfoVM.SelectedType, ProtocolInfoVM.SelectedName, ProtocolInfoVM.SelectedBatch, selectedStrips, Author, appVersionStr, Settings.ExportDir, LISCodesTable);
            // The positivity index uses the same (positive + borderline) × 50 as the workbook
            // divisor, and is set only when both thresholds are known.
            if (ResultsVM.LastBorderlineThreshold != null && ResultsVM.LastPositiveThreshold != null)
            {
                outputLIS.PositivityIndex = ResultsVM.LastPositiveThreshold + ResultsVM.LastBorderlineThreshold;
                outputLIS.PositivityIndex *= 50;
            }

            // SaveXml returns the path of the written file, which is shown in the success message.
            string path = outputLIS.SaveXml();

            // The results are marked exported only after SaveXml returns, so an exception there
            // leaves the flag unchanged.
            ResultsVM.Exported = true;
            // The success message is owned by the active application window, or by no window when
            // none is active.
            TaskDialogLocalizedWrapper.ShowMessage(
              System.Windows.Application.Current.Windows.OfType<System.Windows.Window>().SingleOrDefault(x => x.IsActive)
              , (Galtevik.Resources.Resources.ExportSuccessMessage + path));

        }
        #endregion
    }
}
