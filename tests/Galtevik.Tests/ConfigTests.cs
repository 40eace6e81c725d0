using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Galtevik.Model;
using WPFLocalizeExtension.Engine;
using Xunit;

// The tables, settings and registry under test are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galtevik.Tests
{
    /// <summary>
    /// The blot, text and LIS code tables that start-up and the blot update fill, read from the shipped config data.
    /// </summary>
    public class ConfigTests
    {
        internal static string Config(string path_)
        {
            return Path.Combine(Path.GetDirectoryName(typeof(ConfigTests).Assembly.Location), "config", path_);
        }

        static string Blot(string attributes_, string content_)
        {
            return "<test_line_clinical_diagnostics><immunoblot><blots><blot protocol=\"BLOT\" name=\"X\" " + attributes_ + ">"
                + content_ + "</blot></blots></immunoblot></test_line_clinical_diagnostics>";
        }

        // Job 1: start-up's parsers read each shipped blot and text file as MainWindowVM's AddBlot and AddText do.
        [Fact]
        public void StartupReadsShippedConfig()
        {
            Assert.True(File.Exists(Config("config.xml")) && File.Exists(Config("calibration.xml")));
            var versions = new XMLVersionTable();
            var codes = new LISCodesTable();
            string type, name, file;
            Version version;
            foreach (string path in Directory.GetFiles(Config("blots"), "*.xml"))
            {
                string xml = File.ReadAllText(path);
                codes.ParseBlotXml(xml);
                versions.ParseBlotXml(xml, out type, out name, out version);
                versions.SetBlotVersionAndFile(type, name, version, path);
            }
            foreach (string path in Directory.GetFiles(Config("texts"), "*.xml"))
            {
                string xml = File.ReadAllText(path);
                versions.ParseTextXml(xml, out type, out name, out version);
                TextTable.Parse(xml);
                versions.SetTextVersionAndFile(type, name, version, path);
            }
            Assert.True(versions.GetBlotVersionAndFile("BLOT", "Demo Panel", out version, out file));
            Assert.Equal(new Version(1, 0), version);
            Assert.True(versions.GetTextVersionAndFile("BLOT", "Demo Panel", out version, out file));
            Assert.Equal("DEMO1", codes.Codes[Tuple.Create("BLOT", "Demo Panel")].ProtocolCode);
            Assert.Equal("DEMOB", codes.Codes[Tuple.Create("BLOT", "Demo Panel")].TestCodes["Panel B"]);
            Assert.Equal("Antigen 1", TextTable.GetText("BLOT", "Demo Panel", "Ag-1", "en-US"));
            // AddBatch takes a batch only for a blot already read.
            foreach (string path in Directory.GetFiles(Config("batches"), "*.xml"))
            {
                XElement blot = XDocument.Load(path).Descendants("blot").Single();
                Assert.True(versions.GetBlotVersionAndFile((string)blot.Attribute("protocol"), (string)blot.Attribute("name"), out version, out file));
            }
        }

        // Job 15: a blot file versions the blot on its blot element and the texts on its texts element, each on its
        // own; a missing or malformed version throws, which the update catches for that part alone.
        [Theory]
        [InlineData("version=\"1.10\"", "<texts version=\"1.2\"/>", "1.10", "1.2")]
        [InlineData("version=\"1.10\"", "", "1.10", null)]
        [InlineData("version=\"1.x\"", "<texts version=\"2.0\"/>", null, "2.0")]
        public void ParsesBlotAndTextVersionsApart(string blotAttributes_, string texts_, string blotVersion_, string textVersion_)
        {
            string xml = Blot(blotAttributes_, texts_);
            string type, name;
            Version version;
            Assert.Equal(blotVersion_, Parse(() => { new XMLVersionTable().ParseBlotXml(xml, out type, out name, out version); return version; }));
            Assert.Equal(textVersion_, Parse(() => { new XMLVersionTable().ParseTextXml(xml, out type, out name, out version); return version; }));
        }

        static string Parse(Func<Version> parse_)
        {
            try { return parse_().ToString(); } catch (Exception) { return null; }
        }

        // Job 12: a LIS code comes from the attribute, else from a child element, else is ""; an empty attribute stays.
        [Theory]
        [InlineData("LISCode=\"A1\"", "<LISCode>B2</LISCode>", "A1")]
        [InlineData("LISCode=\"\"", "<LISCode>B2</LISCode>", "")]
        [InlineData("", "<LISCode>B2</LISCode>", "B2")]
        [InlineData("", "", "")]
        public void ReadsLisCodes(string attribute_, string child_, string expected_)
        {
            var table = new LISCodesTable();
            table.ParseBlotXml(Blot(attribute_, child_ + "<tests><test name=\"T\" " + attribute_ + ">" + child_ + "</test></tests>"));
            Assert.Equal(expected_, table.Codes[Tuple.Create("BLOT", "X")].ProtocolCode);
            Assert.Equal(expected_, table.Codes[Tuple.Create("BLOT", "X")].TestCodes["T"]);
        }

        // Jobs 7 and 16: a line is named by the blot's text in the chosen language (en-US when the culture has no
        // name), or by its own name when there is no text.
        [Theory]
        [InlineData("en-US", "Antigen 1")]
        [InlineData("", "Antigen 1")]
        [InlineData("cs-CZ", "Ag-1")]
        public void NamesLinesByShippedTexts(string culture_, string expected_)
        {
            foreach (string path in Directory.GetFiles(Config("texts"), "*.xml"))
                TextTable.Parse(File.ReadAllText(path));
            CultureInfo saved = Thread.CurrentThread.CurrentCulture, savedUI = Thread.CurrentThread.CurrentUICulture;
            // The language is switched as start-up and the settings window switch it.
            LocalizeDictionary.Instance.Culture = CultureInfo.GetCultureInfo(culture_);
            try
            {
                Assert.Equal(expected_, new Line("BLOT", "Demo Panel", 16, 0, 0, "Ag-1").LocalizedName);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = saved;
                Thread.CurrentThread.CurrentUICulture = savedUI;
            }
        }
    }
}
