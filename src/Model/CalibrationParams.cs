/*
 * Holds a scanner's image calibration values and keeps them in two places: per-scanner registry
 * keys and a text comment that the exiv2 tool writes into an image file. The registry loader
 * merges the machine and user hives by calibration time stamp, takes whichever complete set is
 * newer, and returns null when neither hive has one. The comment form is a colon-separated string
 * that starts with a fixed tag. Its extended variant appends saturation, contrast, gamma and an
 * optional brightness, and the loader tells the two forms apart by their field count.
 */
using System;
using System.Windows;
using System.Diagnostics;
using System.Globalization;

namespace Galtevik.Model
{
    /// <summary>
    /// The extended values are only written and read while Extended is true; ExtendedBrightness may
    /// stay null even then.
    /// </summary>
    class CalibrationParams
    {
        public Double Dark { get; set; }
        public Double White { get; set; }
        public Double Gamma { get; set; }
        public Double Brightness { get; set; }
        public Double Contrast { get; set; }

        public Boolean Extended { get; set; }
        public Double ExtendedSaturation { get; set; }
        public Double ExtendedContrast { get; set; }
        public Double ExtendedGamma { get; set; }
        public Double? ExtendedBrightness { get; set; }

        /// <summary>
        /// Time stamp of the calibration; the registry loader uses it to choose between the hives
        /// and treats null as no calibration.
        /// </summary>
        public DateTime? Calibrated { get; set; }

        /// <summary>
        /// ExtendedBrightness is left null, which both save methods treat as no brightness value.
        /// </summary>
        public CalibrationParams()
        {
            Dark = 0;
            White = 1;
            Gamma = 1;
            Brightness = 0;
            Contrast = 0;

            Extended = false;
            ExtendedSaturation = 0;
            ExtendedContrast = 1;
            ExtendedGamma = 1;

            Calibrated = null;
        }

        /// <summary>
        /// Writes to a key named after the upper-cased scanner id, in the machine hive for
        /// administrators and in the user hive otherwise. Calibrated must have a value, or
        /// Calibrated.Value throws before anything is written. Doubles are stored as
        /// invariant-culture strings so the loader parses them the same way under any locale.
        /// </summary>
        public void SaveToRegistry(string scannerId_)
        {
            Utility.ModifyRegistry.ModifyRegistry settings = new Utility.ModifyRegistry.ModifyRegistry();

            settings.SubKey = "SOFTWARE\\Galtevik\\Immunoblot\\Scanner\\"+ scannerId_.ToUpper();
            settings.BaseRegistryKey = App.IsUserAdministrator() ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;

            // ToBinary keeps the DateTime kind together with the ticks, and the loader reverses it
            // with FromBinary.
            settings.Write("calibrated", Calibrated.Value.ToBinary(), Microsoft.Win32.RegistryValueKind.QWord);
            settings.Write("dark", Dark.ToString(CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
            settings.Write("white", White.ToString(CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
            settings.Write("gamma", Gamma.ToString(CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
            settings.Write("brightness", Brightness.ToString(CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
            settings.Write("contrast", Contrast.ToString(CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);

            // bool.ToString writes "True" or "False", which bool.TryParse reads back in the
            // loader.
            settings.Write("extended", Extended.ToString(CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
            // When Extended is false, extended_* values from an earlier save stay in the registry;
            // the loader ignores them because it checks this flag first.
            if (Extended)
            {
                settings.Write("extended_saturation", ExtendedSaturation.ToString(CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
                settings.Write("extended_contrast", ExtendedContrast.ToString(CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
                settings.Write("extended_gamma", ExtendedGamma.ToString(CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
                if (ExtendedBrightness.HasValue)
                    settings.Write("extended_brightness", ExtendedBrightness.Value.ToString(CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
                else
                    settings.DeleteKey("extended_brightness");
            }
        }

        /// <summary>
        /// Returns the merged calibration for one scanner, or null. The machine hive is read first.
        /// The user hive replaces the time stamp and the five basic values only when its time stamp
        /// is newer and all five parse, and the extended values then come from the hive whose
        /// calibration was taken.
        /// </summary>
        public static CalibrationParams LoadFromRegistry(string scannerId_)
        {
            CalibrationParams res = new CalibrationParams();
            Utility.ModifyRegistry.ModifyRegistry settings = new Utility.ModifyRegistry.ModifyRegistry();

            settings.SubKey = "SOFTWARE\\Galtevik\\Immunoblot\\Scanner\\" + scannerId_.ToUpper();

            // Load machine level settings
            settings.BaseRegistryKey = Microsoft.Win32.Registry.LocalMachine;
            // The QWord written by SaveToRegistry comes back as a boxed long; a missing or
            // differently typed value gives null here.
            long? calibrated = settings.Read("calibrated") as long?;
            double d0, d1, d2, d3, d4;
            // All five values must parse together; a single bad one leaves the machine set at the
            // defaults and Calibrated null.
            if (calibrated != null &&
                double.TryParse(settings.Read("dark") as string, NumberStyles.Float, CultureInfo.InvariantCulture, out d0) &&
                double.TryParse(settings.Read("white") as string, NumberStyles.Float, CultureInfo.InvariantCulture, out d1) &&
                double.TryParse(settings.Read("gamma") as string, NumberStyles.Float, CultureInfo.InvariantCulture, out d2) &&
                double.TryParse(settings.Read("brightness") as string, NumberStyles.Float, CultureInfo.InvariantCulture, out d3) &&
                double.TryParse(settings.Read("contrast") as string, NumberStyles.Float, CultureInfo.InvariantCulture, out d4))
            {
                res.Calibrated = DateTime.FromBinary(calibrated.Value);
                res.Dark = d0;
                res.White = d1;
                res.Gamma = d2;
                res.Brightness = d3;
                res.Contrast = d4;
            }
            bool extended;
            // Machine-hive extended values need only a time stamp and a readable flag; they stay
            // unless the user hive's calibration takes over below.
            if (calibrated != null &&
                bool.TryParse(settings.Read("extended") as string, out extended))
            {
                if (extended)
                {
                    double d5, d6, d7;
                    // Saturation, contrast and gamma must all parse or Extended is switched off;
                    // brightness is optional and stays null when absent.
                    if (double.TryParse(settings.Read("extended_saturation") as string, NumberStyles.Float, CultureInfo.InvariantCulture, out d5) &&
                        double.TryParse(settings.Read("extended_contrast") as string, NumberStyles.Float, CultureInfo.InvariantCulture, out d6) &&
                        double.TryParse(settings.Read("extended_gamma") as string, NumberStyles.Float, CultureInfo.InvariantCulture, out d7))
                    {
                        res.Extended = true;
                        res.ExtendedSaturation = d5;
                        res.ExtendedContrast = d6;
                        res.ExtendedGamma = d7;
                        double d8;
                        if (double.TryParse(settings.Read("extended_brightness") as string, NumberStyles.Float, CultureInfo.InvariantCulture, out d8))
                        {
                            res.ExtendedBrightness = d8;
                        }
                    }
                    else
                        res.Extended = false;
                }
                else
                    res.Extended = false;
            }
            else
                res.Extended = false;

            // Load current user settings if exist and the time stamp is newer
            settings.BaseRegistryKey = Microsoft.Win32.Registry.CurrentUser;
            long? calibrated2 = settings.Read("calibrated") as long?;
            if (calibrated2 != null)
            {
                // For example, when the machine time stamp is earlier than the user time stamp and
                // all five user values parse, the user set replaces the machine set; with equal
                // time stamps the machine set stays.
                if (res.Calibrated == null || res.Calibrated.Value < DateTime.FromBinary(calibrated2.Value))
                {
                    double e0, e1, e2, e3, e4;
                    if (double.TryParse(settings.Read("dark") as string, NumberStyles.Float, CultureInfo.InvariantCulture, out e0) &&
                        double.TryParse(settings.Read("white") as string, NumberStyles.Float, CultureInfo.InvariantCulture, out e1) &&
                        double.TryParse(settings.Read("gamma") as string, NumberStyles.Float, CultureInfo.InvariantCulture, out e2) &&
                        double.TryParse(settings.Read("brightness") as string, NumberStyles.Float, CultureInfo.InvariantCulture, out e3) &&
                        double.TryParse(settings.Read("contrast") as string, NumberStyles.Float, CultureInfo.InvariantCulture, out e4))
                    {
                        res.Calibrated = DateTime.FromBinary(calibrated2.Value);
                        res.Dark = e0;
                        res.White = e1;
                        res.Gamma = e2;
                        res.Brightness = e3;
                        res.Contrast = e4;
                    }
                }
            }
            bool extended2;
            // The user's extended values go with the user's calibration, so only when it was taken above
            if (calibrated2 != null && res.Calibrated == DateTime.FromBinary(calibrated2.Value) &&
                bool.TryParse(settings.Read("extended") as string, out extended2))
            {
                if (extended2)
                {
                    double e5, e6, e7;
                    if (double.TryParse(settings.Read("extended_saturation") as string, NumberStyles.Float, CultureInfo.InvariantCulture, out e5) &&
                        double.TryParse(settings.Read("extended_contrast") as string, NumberStyles.Float, CultureInfo.InvariantCulture, out e6) &&
                        double.TryParse(settings.Read("extended_gamma") as string, NumberStyles.Float, CultureInfo.InvariantCulture, out e7))
                    {
                        res.Extended = true;
                        res.ExtendedSaturation = e5;
                        res.ExtendedContrast = e6;
                        res.ExtendedGamma = e7;
                        double e8;
                        if (double.TryParse(settings.Read("extended_brightness") as string, NumberStyles.Float, CultureInfo.InvariantCulture, out e8))
                        {
                            res.ExtendedBrightness = e8;
                        }
                    }
                    else
                        res.Extended = false;
                }
                else
                    res.Extended = false;
            }
            else if (!res.Extended)
                res.Extended = false;

            // Null when neither hive had a time stamp together with five parseable basic values.
            if (res.Calibrated != null)
                return res;
            return null;
        }

        /// <summary>
        /// Writes the calibration as the image comment by running exiv2.exe from the application
        /// folder and waiting for it to finish. For example, Dark 0.1, White 0.9 and Gamma 1.2 give
        /// "Immunoblot-calibrate:0.1:0.9:1.2". With Extended, saturation 0.5, contrast 1 and gamma
        /// 1 append ":1:0.5:1:1" for eight fields, and a brightness value adds a ninth.
        /// </summary>
        public void SaveToMetadata(string filename_)
        {
            // Save calibration in EXIF
            string Calibrate;
            // old legacy format
            Calibrate = "Immunoblot-calibrate:" + Dark.ToString(CultureInfo.InvariantCulture)
                        + ":" + White.ToString(CultureInfo.InvariantCulture)
                        + ":" + Gamma.ToString(CultureInfo.InvariantCulture);
            // new format to add extended calibration
            if (Extended)
            {
                // The literal 1 becomes field index 4; LoadFromMetadata does not parse it, but the
                // fields after it must keep their positions.
                Calibrate = "" + Calibrate
                    + ":1:" + ExtendedSaturation.ToString(CultureInfo.InvariantCulture)
                    + ":" + ExtendedContrast.ToString(CultureInfo.InvariantCulture)
                    + ":" + ExtendedGamma.ToString(CultureInfo.InvariantCulture);
                if (ExtendedBrightness != null)
                    Calibrate = "" + Calibrate
                        + ":" + ((double)ExtendedBrightness).ToString(CultureInfo.InvariantCulture);
            }
            using (Process procQ = new Process())
            {
                procQ.StartInfo = new ProcessStartInfo();
                procQ.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;  // directory contains exiv2.exe
                procQ.StartInfo.FileName = "exiv2.exe";
                // The comment and the file name are each wrapped in double quotes so that spaces
                // inside them do not split them into separate arguments.
                procQ.StartInfo.Arguments = "-c \"" + Calibrate + "\" \"" + filename_ + "\"";
                procQ.StartInfo.UseShellExecute = false;
                procQ.StartInfo.CreateNoWindow = true;
                procQ.Start();
                // Blocks until exiv2 exits; its exit code is not checked.
                procQ.WaitForExit();
            }
        }

        /// <summary>
        /// Reads the image comment through exiv2 and parses it. Four fields give a basic
        /// calibration and eight or more an extended one; five to seven fields, a different tag or
        /// any unparseable number return null. Calibrated stays null in the result because the
        /// comment carries no time stamp.
        /// </summary>
        public static CalibrationParams LoadFromMetadata(string filename_)
        {
            string output;
            using (Process procQ = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,  // directory contains exiv2.exe
                    FileName = "exiv2.exe",
                    Arguments = "-pc \"" + filename_ + "\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                }
            })
            {
                procQ.Start();
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // output pipe while this side waits for it to exit.
                output = procQ.StandardOutput.ReadToEnd();
                procQ.WaitForExit();
            }

            // NumberStyles.Float allows trailing white space, so a line break after the last field
            // still parses.
            string[] Value = output.Split(':');
            double calDark, calWhite, calGamma;
            if (Value.Length == 4 && Value[0] == "Immunoblot-calibrate" &&
                double.TryParse(Value[1], NumberStyles.Float, CultureInfo.InvariantCulture, out calDark) &&
                double.TryParse(Value[2], NumberStyles.Float, CultureInfo.InvariantCulture, out calWhite) &&
                double.TryParse(Value[3], NumberStyles.Float, CultureInfo.InvariantCulture, out calGamma))
            {
                return new CalibrationParams
                {
                    Dark = calDark,
                    White = calWhite,
                    Gamma = calGamma,

                    Extended = false,
                };
            }
            // Field 4 is skipped because it holds the marker that SaveToMetadata writes before the
            // extended values.
            if (Value.Length >= 8 && Value[0] == "Immunoblot-calibrate")
            {
                CalibrationParams res = new CalibrationParams();
                double resDark, resWhite, resGamma, resSaturation, resContrast, resExponent;
                if (double.TryParse(Value[1], NumberStyles.Float, CultureInfo.InvariantCulture, out resDark) &&
                    double.TryParse(Value[2], NumberStyles.Float, CultureInfo.InvariantCulture, out resWhite) &&
                    double.TryParse(Value[3], NumberStyles.Float, CultureInfo.InvariantCulture, out resGamma) &&
                    double.TryParse(Value[5], NumberStyles.Float, CultureInfo.InvariantCulture, out resSaturation) &&
                    double.TryParse(Value[6], NumberStyles.Float, CultureInfo.InvariantCulture, out resContrast) &&
                    double.TryParse(Value[7], NumberStyles.Float, CultureInfo.InvariantCulture, out resExponent))
                {
                    res.Dark = resDark;
                    res.White = resWhite;
                    res.Gamma = resGamma;

                    res.Extended = true;
                    res.ExtendedSaturation = resSaturation;
                    res.ExtendedContrast = resContrast;
                    res.ExtendedGamma = resExponent;

                    double resBrightness;
                    if (Value.Length >= 9 && double.TryParse(Value[8], NumberStyles.Float, CultureInfo.InvariantCulture, out resBrightness))
                    {
                        res.ExtendedBrightness = resBrightness;
                    }
                    return res;
                }
            }
            return null;
        }
    }
}
