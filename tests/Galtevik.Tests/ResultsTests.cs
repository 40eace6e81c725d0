using System.IO;
using System.Runtime.Serialization;
using System.Xml.Linq;
using Galtevik.Model;
using Galtevik.ViewModel;
using Xunit;

namespace Galtevik.Tests
{
    /// <summary>
    /// What the results, the report and the exports show. A GStrip holds WPF types, which Mono cannot load, so these go
    /// through the parts that take no strip.
    /// </summary>
    public class ResultsTests
    {
        // Jobs 7 and 8: a line's value shows as intensity, or divided by the positivity index (the mean of the
        // batch's cut-offs in percent), and the report's borderline range follows the same choice.
        [Theory]
        [InlineData(DisplayValueType.Intensity, 45.0, 15.0, 30.0)]
        [InlineData(DisplayValueType.PositivityIndex, 2.0, 2.0 / 3, 4.0 / 3)]
        public void ShowsValuesByDisplayType(DisplayValueType type_, double value_, double borderline_, double positive_)
        {
            PositivityIndexDecorator.Borderline = 0.15;
            PositivityIndexDecorator.Positive = 0.30;
            PositivityIndexDecorator.Change(type_);
            try
            {
                Assert.Equal(value_, new Line("BLOT", "Demo Panel", 16, 45, 0, "Ag-1").DisplayValue, 9);
                Assert.Equal(borderline_, PositivityIndexDecorator.DisplayBorderline, 9);
                Assert.Equal(positive_, PositivityIndexDecorator.DisplayPositive, 9);
            }
            finally
            {
                PositivityIndexDecorator.Change(DisplayValueType.Intensity);
            }
        }

        // Job 12: the LIS file names the blot by its LIS code from the blot file ("" for a blot without one), and
        // gives the batch and where it was sent. Without strips, as a GStrip cannot be made here.
        [Theory]
        [InlineData("BLOT", "DEMO1")]
        [InlineData("OTHER", "")]
        public void LisExportNamesBlotByItsCode(string type_, string code_)
        {
            var codes = new LISCodesTable();
            foreach (string path in Directory.GetFiles(ConfigTests.Config("blots"), "*.xml"))
                codes.ParseBlotXml(File.ReadAllText(path));
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "galtevik-lis")).FullName;
            string file = new LISExport(type_, new ProtocolName { Name = "Demo Panel" }, "B001", null, "Author", "1.9.0", dir, codes).SaveXml();
            try
            {
                XElement results = XDocument.Parse(File.ReadAllText(file)).Root;
                Assert.Equal(code_, (string)results.Attribute("name"));
                Assert.Equal("B001", (string)results.Attribute("WBstrip"));
                Assert.Equal(dir, (string)results.Element("SENDTO").Attribute("path"));
            }
            finally
            {
                File.Delete(file);
                Directory.Delete(dir, true);
            }
        }

        // Job 13: descriptions saved to a file load back the same, accents too, in place of those held before; a set
        // with none yet saves an empty file. Made without the constructor, which registers with App.Messenger and so needs WPF.
        [Fact]
        public void DescriptionsLoadBackWhatWasSaved()
        {
            var saved = (StripDescriptions)FormatterServices.GetUninitializedObject(typeof(StripDescriptions));
            saved.Descriptions[1] = "Vzorek č. 1 – Příliš žluťoučký kůň";
            saved.Descriptions[12] = "";
            var loaded = (StripDescriptions)FormatterServices.GetUninitializedObject(typeof(StripDescriptions));
            loaded.Descriptions[5] = "before";
            string file = Path.GetTempFileName();
            try
            {
                saved.SaveXml(file);
                loaded.LoadXml(file);
                Assert.Equal(saved.Descriptions, loaded.Descriptions);
                ((StripDescriptions)FormatterServices.GetUninitializedObject(typeof(StripDescriptions))).SaveXml(file);
                loaded.LoadXml(file);
                Assert.Empty(loaded.Descriptions);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
