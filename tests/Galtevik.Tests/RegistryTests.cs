using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Galtevik.Model;
using Galtevik.ViewModel;
using Microsoft.Win32;
using Xunit;

namespace Galtevik.Tests
{
    /// <summary>
    /// Settings and scanner calibrations in the registry, which Mono emulates. Each test starts and ends without the
    /// keys it writes.
    /// </summary>
    public class RegistryTests : IDisposable
    {
        const string Root = @"SOFTWARE\Galtevik\Immunoblot";
        const string ConfigKey = Root + @"\Config";
        const string ScannerKey = Root + @"\Scanner\TEST-SCANNER";

        public RegistryTests()
        {
            Dispose();
        }

        public void Dispose()
        {
            foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                hive.DeleteSubKeyTree(ConfigKey, false);
                hive.DeleteSubKeyTree(ScannerKey, false);
                foreach (string name in new[] { Root + @"\Scanner", Root, @"SOFTWARE\Galtevik" })
                {
                    RegistryKey key = hive.OpenSubKey(name);
                    bool empty = key != null && key.SubKeyCount + key.ValueCount == 0;
                    if (key != null) key.Close();
                    if (empty) hive.DeleteSubKey(name, false);
                }
            }
        }

        static void Store(RegistryKey hive_, string key_, string name_, object value_, RegistryValueKind kind_ = RegistryValueKind.String)
        {
            if (value_ == null) return;
            using (RegistryKey key = hive_.CreateSubKey(key_))
                key.SetValue(name_, value_, kind_);
        }

        // Job 16: with nothing stored, each setting has its default.
        [Fact]
        public void SettingsDefaultWhenNothingStored()
        {
            Assert.Equal(@"config\config.xml", Settings.ConfigFile);
            Assert.Equal(@"log\", Settings.GodLogDir);
            Assert.Equal(0.333, Settings.WindowPanelRatio);
            Assert.True(Settings.ShowStripImgInResults);
            Assert.False(Settings.EnableExport);
            Assert.Equal(ProxyType.SystemDefault, Settings.ProxyType);
            Assert.Equal(80, Settings.ProxyPort);
            Assert.Equal(DisplayValueType.Intensity, Settings.DisplayValueType);
            Assert.Equal("en-US", Settings.Language.Name);
            Assert.Null(Settings.PrecalibratedScanner);
        }

        // Job 16: what the settings window stores reads back the same, a double too under a comma-decimal culture;
        // storing no scanner name removes the stored one.
        [Fact]
        public void SettingsReadBackWhatWasStored()
        {
            CultureInfo saved = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("cs-CZ");
            try
            {
                Settings.WindowPanelRatio = 0.25;
                Settings.EnableExport = true;
                Settings.LabId = "Lab\nStreet 1";
                Settings.ProxyType = ProxyType.Manual;
                Settings.ProxyPort = 8080;
                Settings.DisplayValueType = DisplayValueType.PositivityIndex;
                Settings.Language = CultureInfo.GetCultureInfo("cs-CZ");
                Settings.PrecalibratedScanner = "Flatbed";
                Settings.PrecalibratedScanner = null;

                Assert.Equal(0.25, Settings.WindowPanelRatio);
                Assert.True(Settings.EnableExport);
                Assert.Equal("Lab\nStreet 1", Settings.LabId);
                Assert.Equal(ProxyType.Manual, Settings.ProxyType);
                Assert.Equal(8080, Settings.ProxyPort);
                Assert.Equal(DisplayValueType.PositivityIndex, Settings.DisplayValueType);
                Assert.Equal("cs-CZ", Settings.Language.Name);
                Assert.Null(Settings.PrecalibratedScanner);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = saved;
            }
        }

        // Job 10: the CSV menu setting, which shows the CSV export menu item, takes the machine-wide value when there
        // is one, else the user's, else true.
        [Theory]
        [InlineData("False", "True", false)]
        [InlineData(null, "False", false)]
        [InlineData(null, null, true)]
        public void CsvMenuTakesMachineOverUser(string machine_, string user_, bool expected_)
        {
            Store(Registry.LocalMachine, ConfigKey, "ShowExportCSVInMenu", machine_);
            Store(Registry.CurrentUser, ConfigKey, "ShowExportCSVInMenu", user_);
            Assert.Equal(expected_, Settings.ShowExportCSVInMenu);
        }

        // Jobs 4 and 16: a scan takes the scanner's stored calibration, the newer of the machine-wide and the user's,
        // with the extended values of that one only (here the user's alone are extended). Stored here in the form
        // CalibrationParams.SaveToRegistry writes, which needs App and so cannot run here.
        [Theory]
        [InlineData(-1, -1, null)]
        [InlineData(3, -1, 0.1)]
        [InlineData(-1, 3, 0.2)]
        [InlineData(1, 3, 0.1)]
        [InlineData(3, 1, 0.2)]
        public void CalibrationTakesNewerOfMachineAndUser(int machineDaysAgo_, int userDaysAgo_, double? expectedDark_)
        {
            StoreCalibration(Registry.LocalMachine, machineDaysAgo_, "0.1");
            StoreCalibration(Registry.CurrentUser, userDaysAgo_, "0.2");
            CalibrationParams calibration = CalibrationParams.LoadFromRegistry("test-scanner");
            Assert.Equal(expectedDark_, calibration == null ? (double?)null : calibration.Dark);
            Assert.Equal(expectedDark_ == 0.2, calibration != null && calibration.Extended);
        }

        static void StoreCalibration(RegistryKey hive_, int daysAgo_, string dark_)
        {
            if (daysAgo_ < 0) return;
            Store(hive_, ScannerKey, "calibrated", DateTime.Now.AddDays(-daysAgo_).ToBinary(), RegistryValueKind.QWord);
            Store(hive_, ScannerKey, "dark", dark_);
            Store(hive_, ScannerKey, "white", "0.9");
            Store(hive_, ScannerKey, "gamma", "1");
            Store(hive_, ScannerKey, "brightness", "0");
            Store(hive_, ScannerKey, "contrast", "0");
            Store(hive_, ScannerKey, "extended", hive_ == Registry.CurrentUser ? "True" : "False");
            foreach (string name in new[] { "extended_saturation", "extended_contrast", "extended_gamma" })
                Store(hive_, ScannerKey, name, "1");
        }

        // Job 6: before each analysis the oldest log folders go until fewer than MaxNumLogFolders are left, then a new
        // one is made; a relative log folder setting lies under the program's folder.
        [Fact]
        public void AnalysisRotatesLogFolders()
        {
            Settings.GodLogDir = "test-logs";
            string root = LogFolderManager.RootLogFolder;
            Assert.Equal(Path.Combine(Path.GetDirectoryName(typeof(LogFolderManager).Assembly.Location), "test-logs"), root);
            try
            {
                foreach (string name in new[] { "log_1", "other", "log_2", "log_3" })
                {
                    Directory.CreateDirectory(Path.Combine(root, name));
                    Thread.Sleep(50);
                }
                // As MainWindowVM.RunAnalysis does.
                while (LogFolderManager.NumLogFolders >= LogFolderManager.MaxNumLogFolders && LogFolderManager.DeleteOldestLogFolder()) ;
                string folder = LogFolderManager.CreateNewLogFolder();
                Assert.Equal(new[] { "log_2", "log_3", Path.GetFileName(folder), "other" }.OrderBy(n => n, StringComparer.Ordinal),
                             Directory.GetDirectories(root).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
