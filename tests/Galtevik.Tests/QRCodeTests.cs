using System.Reflection;
using Galtevik.Model;
using Xunit;

namespace Galtevik.Tests
{
    /// <summary>
    /// Job 2: the QR code on a loaded image presets the blot. Process needs a WPF image, so the code string goes to
    /// the parsing step it hands the decoded text to.
    /// </summary>
    public class QRCodeTests
    {
        static QRCodeProcessor Parse(string code_)
        {
            var processor = new QRCodeProcessor();
            try
            {
                typeof(QRCodeProcessor).GetMethod("ParseCode", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(processor, new object[] { code_ });
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
            return processor;
        }

        // Type digits, the LIS code trimmed from its field, the conjugate flag, version and material; a code one
        // character short is padded; the QR variant is only for the two named LIS codes.
        [Theory]
        [InlineData("11DEMO1 0112345X9", "BLOT", "DEMO1", "0", "11", "2345X9", false)]
        [InlineData("12BLANA 1010123X", "BLOT-LINE", "BLANA", "1", "01", "0123X ", true)]
        [InlineData("21BLANA 0112345X9", "BLOT", "BLANA", "0", "11", "2345X9", false)]
        public void ParsesCodeFields(string code_, string type_, string lis_, string conjugate_, string version_, string material_, bool isQR_)
        {
            QRCodeProcessor qr = Parse(code_);
            Assert.Equal(type_, qr.BlotType);
            Assert.Equal(lis_, qr.LISCode);
            Assert.Equal(conjugate_, qr.Conjugate);
            Assert.Equal(version_, qr.Version);
            Assert.Equal(material_, qr.Material);
            Assert.Equal(isQR_, qr.IsQR);
        }

        // A code of another length, or a type digit other than 1 or 2, is refused.
        [Theory]
        [InlineData("11DEMO1 0")]
        [InlineData("13DEMO1 0112345X9")]
        public void RefusesMalformedCode(string code_)
        {
            Assert.Throws<QRCodeException>(() => Parse(code_));
        }
    }
}
