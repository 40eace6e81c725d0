/*
 * Turns a batch of analysed strips into a result XML document, writes it as a timestamped file in
 * the SendTo folder and returns that file's path. SaveXml builds the root element, asks PatientXml
 * for one PATIENT subtree per strip, then appends a SENDTO element. PatientXml maps test and line
 * flag bits to result texts and looks up export codes in the LISCodesTable, keyed by protocol type
 * and name. CodesTable and Name must be set before saving, because the code lookups read them
 * without null checks.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using tl.exported;

namespace Galtevik.Model
{
    /// <summary>
    /// Its Encoding property reports the encoding passed in, instead of the StringWriter default of
    /// UTF-16. Writers that put the encoding into an XML declaration therefore declare the chosen
    /// one.
    /// </summary>
    public sealed class StringWriterWithEncoding : StringWriter
    {
        private readonly Encoding encoding;

        public StringWriterWithEncoding(Encoding encoding)
        {
            this.encoding = encoding;
        }

        public override Encoding Encoding
        {
            get { return encoding; }
        }
    }

    class LISExport
    {
        /// <summary>
        /// Bit in a test's Value that marks the test as disabled; such a test gets no TEST element.
        /// </summary>
        private const uint TestDisabledFlag = ViewModel.ResultsVM.TEST_DISABLED;

        public string Type { get; set; }
        public ProtocolName Name { get; set; }
        public string Batch { get; set; }
        public System.Collections.Generic.List<GStrip> Strips { get; set; }
        public string Author { get; set; }
        public string Version { get; set; }
        public string SendTo { get; set; }

        public LISCodesTable CodesTable { get; set; }
        /// <summary>
        /// Reference intensity used as the divisor for each VALUE's positivity_index attribute;
        /// when null, the attribute is left out.
        /// </summary>
        public double? PositivityIndex { get; set; }

        public LISExport(string protocolType_, ProtocolName protocolName_, string batch_, System.Collections.Generic.List<GStrip> strips_, string author_, string version_, string sendTo_, LISCodesTable codesTable_)
        {
            Type = protocolType_;
            Name = protocolName_;
            Batch = batch_;
            Strips = strips_;
            Author = author_;
            Version = version_;
            SendTo = sendTo_;

            CodesTable = codesTable_;
        }

        public string SaveXml()
        {
            // Read once, so the date and time attributes and the file name all use the same
            // instant.
            var now = System.DateTime.Now;

            XmlDocument xd = new XmlDocument();
            XmlNode docNode = xd.CreateXmlDeclaration("1.0", "utf-8", null);
            xd.AppendChild(docNode);

            var rootNode = xd.CreateElement("RESULTS");
            AddAttribute(rootNode, "name", ResultsName());
            AddAttribute(rootNode, "WBstrip", Batch);
            AddAttribute(rootNode, "instrument", "Immunoblot");
            AddAttribute(rootNode, "version", "1.9.0");
            AddAttribute(rootNode, "from", AppDomain.CurrentDomain.FriendlyName);
            AddAttribute(rootNode, "to", "HOST");
            AddAttribute(rootNode, "date", now.ToString("yyyy-MM-dd"));
            AddAttribute(rootNode, "time", now.ToString("HH:mm:ss"));
            xd.AppendChild(rootNode);

            if (Strips != null)
            {
                foreach (var strip in Strips)
                {
                    var patientNode = PatientXml(xd, strip);
                    rootNode.AppendChild(patientNode);
                }
            }

            var sendtoNode = xd.CreateElement("SENDTO");
            AddAttribute(sendtoNode, "path", SendTo);
            AddAttribute(sendtoNode, "address", "");
            rootNode.AppendChild(sendtoNode);

            // For a SendTo of out, the name is out\ followed by the yyyy-MM-dd_HHmmss timestamp
            // and .xml. XmlTextWriter creates or overwrites that file, so two saves within the
            // same second target the same name.
            string fileName = SendTo + "\\" + now.ToString("yyyy-MM-dd_HHmmss") + ".xml";
            // Disposing the writer flushes and closes the file before its path is returned.
            using (var xw = new XmlTextWriter(fileName, Encoding.GetEncoding("utf-8")))
            {
                xw.Formatting = Formatting.Indented;
                xd.WriteTo(xw);
            }

            return fileName;
        }

        private void AddAttribute(XmlNode node_, string name_, string value_)
        {
            var attr = node_.OwnerDocument.CreateAttribute(name_);
            attr.Value = value_;
            node_.Attributes.Append(attr);
        }

        /// <summary>
        /// Builds one PATIENT element that holds a single SAMPLE. The SAMPLE's TEST children are
        /// the strip's enabled tests, and each TEST has VALUE children for the strip's lines that
        /// belong to that test.
        /// </summary>
        private XmlNode PatientXml(XmlDocument doc_, GStrip strip)
        {
            var patientNode = doc_.CreateElement("PATIENT");
            AddAttribute(patientNode, "number", strip.StripNumber.ToString());
            AddAttribute(patientNode, "code", strip.Description);

            var sampleNode = doc_.CreateElement("SAMPLE");
            AddAttribute(sampleNode, "number", strip.StripNumber.ToString());
            AddAttribute(sampleNode, "code", strip.Description);
            AddAttribute(sampleNode, "sample", strip.StripNumber.ToString());
            AddAttribute(sampleNode, "description", "Vzorek č. " + strip.StripNumber.ToString());
            AddAttribute(sampleNode, "operator", Author);
            patientNode.AppendChild(sampleNode);

            if (strip.Tests != null)
            {
                int testIndex = 0;
                foreach (var test in strip.Tests)
                {
                    // Incremented before the disabled-test skip so numbering keeps the strip's own
                    // test positions. For tests [A, disabled, B], B is numbered 3 and matches
                    // lines with TestNumber 2.
                    ++testIndex;
                    if ((test.Value & TestDisabledFlag) != 0)
                        continue;

                    var testNode = doc_.CreateElement("TEST");
                    AddAttribute(testNode, "number", testIndex.ToString());
                    AddAttribute(testNode, "name", TestName(test.Name));
                    AddAttribute(testNode, "value", TestValue(test.Value));

                    // A corrected start line marks every test on the strip as user-modified;
                    // otherwise a test is marked only when one of its lines was overturned.
                    bool testModified = (strip.Assignment & strip_info.START_LINE_CORRECTED) != 0;
                    int lineIndex = 0;
                    foreach (var line in strip.Lines)
                    {
                        // Line TestNumber is zero-based while testIndex is one-based, hence the
                        // minus one: lines with TestNumber 0 belong to the first test.
                        if (line.TestNumber != testIndex - 1)
                            continue;

                        // Counted before the positive/borderline filter below, so a dropped line
                        // still uses up a number. For lines [negative, positive] with the filter
                        // on, only the positive line is written, and it is numbered 2.
                        ++lineIndex;
                        bool lineModified = LineUserModified(line.Assignment);
                        // An overturned line still marks its test as modified even if the filter
                        // below drops its VALUE element.
                        testModified |= lineModified;

                        var lineNode = doc_.CreateElement("VALUE");
                        AddAttribute(lineNode, "number", lineIndex.ToString());
                        AddAttribute(lineNode, "kind", "");
                        AddAttribute(lineNode, "name", line.Name);
                        AddAttribute(lineNode, "value", LineValue(line.Assignment));
                        AddAttribute(lineNode, "usermodified", lineModified ? "True" : "False");
                        AddAttribute(lineNode, "intensity", line.Value.ToString("0.00", CultureInfo.InvariantCulture));

                        if (PositivityIndex.HasValue)
                        {
                            // Intensity divided by the reference, for example 0.50 / 0.25 gives
                            // 2.00. Invariant culture keeps a dot as the decimal separator.
                            double positivityIndex = line.Value / PositivityIndex.Value;
                            AddAttribute(lineNode, "positivity_index", positivityIndex.ToString("0.00", CultureInfo.InvariantCulture));
                        }

                        bool addline = true;
                        // With this setting on, only lines assigned exactly positive or borderline
                        // are appended; all matching lines are still counted and checked for
                        // changes.
                        if (Settings.LisExportPositiveBorderlineOnly &&
                            line.Assignment != tl.exported.line.POSITIVE && line.Assignment != tl.exported.line.BORDERLINE)
                        {
                            addline = false;
                        }
                        if (addline)
                        {
                            testNode.AppendChild(lineNode);
                        }
                    }

                    // Added after the line loop because it depends on the overturned bit of every
                    // matching line.
                    AddAttribute(testNode, "usermodified", testModified ? "True" : "False");
                    sampleNode.AppendChild(testNode);
                }
            }
            return patientNode;
        }

        /// <summary>
        /// Protocol-level export code for this protocol type and name, or an empty string when the
        /// table has no entry.
        /// </summary>
        string ResultsName()
        {
            var tup = Tuple.Create(Type, Name.Name);
            if (CodesTable.Codes.ContainsKey(tup))
                return CodesTable.Codes[tup].ProtocolCode;
            else
                return "";
        }

        /// <summary>
        /// Export code for one test under this protocol, or an empty string if either the protocol
        /// or the test name is missing from the table.
        /// </summary>
        string TestName(string testName)
        {
            var tup = Tuple.Create(Type, Name.Name);
            if (CodesTable.Codes.ContainsKey(tup) && CodesTable.Codes[tup].TestCodes.ContainsKey(testName))
                return CodesTable.Codes[tup].TestCodes[testName];
            else
                return "";
        }

        /// <summary>
        /// Bits are checked in a fixed order and the first match wins: a value with both NEGATIVE
        /// and POSITIVE set reads as negative. A value with none of the four bits gives an empty
        /// string.
        /// </summary>
        string TestValue(uint flag)
        {
            string valStr = "";

            if ((flag & strip_info.NEGATIVE) != 0)
                valStr = Resources.Resources.AsignmentTextNegative;
            else if ((flag & strip_info.BORDERLINE) != 0)
                valStr = Resources.Resources.AsignmentTextBorderline;
            else if ((flag & strip_info.POSITIVE) != 0)
                valStr = Resources.Resources.AsignmentTextPositive;
            else if ((flag & strip_info.UNASSIGNABLE) != 0)
                valStr = Resources.Resources.AsignmentTextUnassignable;
            else
                valStr = "";

            return valStr;
        }

        /// <summary>
        /// An overturned line reads as negative ahead of any other bit, and UNCLEAR is reported as
        /// negative too. A line with none of these bits yields an empty string.
        /// </summary>
        string LineValue(uint flag)
        {
            string valStr = "";
            if ((flag & line.OVERTURNED) != 0)
                valStr = Resources.Resources.AsignmentTextNegative;
            else if ((flag & (line.NEGATIVE | line.UNCLEAR)) != 0)
                valStr = Resources.Resources.AsignmentTextNegative;
            else if ((flag & line.BORDERLINE) != 0)
                valStr = Resources.Resources.AsignmentTextBorderline;
            else if ((flag & line.POSITIVE) != 0)
                valStr = Resources.Resources.AsignmentTextPositive;

            return valStr;
        }

        /// <summary>
        /// Only the OVERTURNED bit counts as a user change for a line.
        /// </summary>
        bool LineUserModified(uint flag)
        {
            return (flag & line.OVERTURNED) != 0;
        }
    }
}
