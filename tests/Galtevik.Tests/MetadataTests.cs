using System.IO;
using Galtevik.Model;
using Xunit;

namespace Galtevik.Tests
{
    /// <summary>
    /// Jobs 3 and 2: a saved image keeps the scanner calibration in its metadata, written and read back through
    /// exiv2.exe beside the program.
    /// </summary>
    public class MetadataTests
    {
        // The head of a JPEG file: SOI, the JFIF header, then start of scan and end of image.
        static readonly byte[] Jpeg = { 0xFF, 0xD8, 0xFF, 0xE0, 0, 16, 0x4A, 0x46, 0x49, 0x46, 0, 1, 1, 0, 0, 1, 0, 1, 0, 0, 0xFF, 0xDA, 0, 2, 0xFF, 0xD9 };

        // The legacy form holds dark, white and gamma; the extended form adds saturation, contrast, gamma and,
        // when there is one, brightness.
        [Theory]
        [InlineData(false, null)]
        [InlineData(true, null)]
        [InlineData(true, -0.25)]
        public void SavedCalibrationLoadsBack(bool extended_, double? brightness_)
        {
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(file, Jpeg);
                new CalibrationParams { Dark = 0.1, White = 0.9, Gamma = 1.25, Extended = extended_, ExtendedSaturation = 1.5, ExtendedContrast = 0.75, ExtendedGamma = 2, ExtendedBrightness = brightness_ }.SaveToMetadata(file);
                CalibrationParams loaded = CalibrationParams.LoadFromMetadata(file);
                Assert.Equal(new double[] { 0.1, 0.9, 1.25 }, new[] { loaded.Dark, loaded.White, loaded.Gamma });
                Assert.Equal(extended_, loaded.Extended);
                if (extended_)
                    Assert.Equal(new double[] { 1.5, 0.75, 2 }, new[] { loaded.ExtendedSaturation, loaded.ExtendedContrast, loaded.ExtendedGamma });
                Assert.Equal(brightness_, loaded.ExtendedBrightness);
            }
            finally
            {
                File.Delete(file);
            }
        }

        // An image saved without calibration loads with none, which the program reports.
        [Fact]
        public void ImageWithoutCalibrationLoadsNone()
        {
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(file, Jpeg);
                Assert.Null(CalibrationParams.LoadFromMetadata(file));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
