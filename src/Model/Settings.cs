using Utility;
using Galtevik.View;
using Galtevik;
using TaskDialogInterop;
using Galtevik.ViewModel;
using System.Globalization;
using Utility.ModifyRegistry;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ZXing;


namespace Galtevik.Model
{
    /// <summary>
    /// Static facade over values under the per-user key BaseRegKey. Every getter reads the registry
    /// on each access and nothing is cached, so a value written elsewhere is seen at the next read.
    /// </summary>
    public static class Settings
    {
        /*************************  Implementation detail *********************/
        private static string BaseRegKey = @"SOFTWARE\Galtevik\Immunoblot\Config\";
        /// <summary>
        /// Shared accessor bound to CurrentUser. ShowExportCSVInMenu builds its own instance so
        /// that switching to LocalMachine never changes the base key of this one.
        /// </summary>
        private static ModifyRegistry _mr;

        // volaná statickým konstruktorem
        static Settings()
        {
            // Static field initializers run before this body, so BaseRegKey is already set when it
            // is copied into SubKey. The constructor runs before the first use of any member, so
            // _mr is never null in the getters.
            _mr = new ModifyRegistry();
            _mr.SubKey = BaseRegKey;
            _mr.BaseRegistryKey = Microsoft.Win32.Registry.CurrentUser;
        }

        /*************************  Defaults *********************/
        private static string DefaultGodLogDir = @"log\";
        private static string DefaultGodLogPrefix = "";
        private static string DefaultGodLogLevel = "debug";
        private static string DefaultConfigFile = @"config\config.xml";
        private const bool DefaultShowStripImgInResults = true;
        private const double DefaultWindowPanelRatio = 0.333;
        private const bool DefaultEnableResize = true;
        private const string DefaultLabId = "";
        private const string DefaultImageFileDialogPath = "";
        private const string DefaultDescriptionsFileDialogPath = "";
        private const string DefaultReportFileDialogPath = "";
        private const string DefaultExportCSVFileDialogPath = "";
        private const string DefaultConfigFileDialogPath = "";
        private const string DefaultBatchImportDialogPath = "";
        private const string DefaultDownloadURL = "http://www.blot-updates.example/data/immunoblot/";
        private const ProxyType DefaultProxyType = ProxyType.SystemDefault;
        private const DisplayValueType DefaultDisplayValueType = DisplayValueType.Intensity;
        private const string DefaultProxyAddress = "";
        private const ushort DefaultProxyPort = 80;
        private const string DefaultBlotUpdateDialogPath = "";
        private const bool DefaultOpenPdf = false;
        private const bool DefaultEnableExport = false;
        private const bool DefaultLisExportPositiveBorderlineOnly = false;
        private const string DefaultExportDir = "";
        /// <summary>
        /// GetCultureInfo returns a cached, read-only instance, so all callers share this default
        /// object.
        /// </summary>
        private static CultureInfo DefaultLanguage = CultureInfo.GetCultureInfo("en-US");
        private const bool DefaultShowExportCSVInMenu = true;

        // vraci string : pokud neni ulozen v registry, vraci se default
        public static string GodLogDir
        {
            get
            {
                // The default applies only when the value is absent. A stored empty string is
                // returned as it is.
                return _mr.ReadString("GodLogDir") ?? DefaultGodLogDir;
            }
            set
            {
                // Only this setter has a side effect beyond the registry. The new folder is handed
                // to LogFolderManager at once, while the other setters only persist.
                _mr.Write("GodLogDir", value);
                LogFolderManager.RootLogFolder = value;
            }
        }

        // vraci string : pokud neni ulozen v registry, vraci se default
        public static string GodLogPrefix
        {
            get
            {
                return _mr.ReadString("GodLogPrefix") ?? DefaultGodLogPrefix;
            }
            set
            {
                _mr.Write("GodLogPrefix", value);
            }
        }

        // vraci string : pokud neni ulozen v registry, vraci se default
        public static string GodLogLevel
        {
            get
            {
                return _mr.ReadString("GodLogLevel") ?? DefaultGodLogLevel;
            }
            set
            {
                _mr.Write("GodLogLevel", value);
            }
        }

        // vraci string : pokud neni ulozen v registry, vraci se default
        public static string ConfigFile
        {
            get
            {
                return _mr.ReadString("ConfigFile") ?? DefaultConfigFile;
            }
            set
            {
                _mr.Write("ConfigFile", value);
            }
        }

        // vraci bool : pokud neni ulozen v registry, vraci se default
        public static bool ShowStripImgInResults
        {
            get
            {
                return _mr.ReadBool("ShowStripImgInResults") ?? DefaultShowStripImgInResults;
            }
            set
            {
                _mr.Write("ShowStripImgInResults", value);
            }
        }

        // vraci double : pokud neni ulozen v registry, vraci se default
        public static double WindowPanelRatio
        {
            get
            {
                // The registry name is "LeftPanelRatio", not the property name. Renaming either
                // one loses values that users have already saved.
                return _mr.ReadDouble("LeftPanelRatio") ?? DefaultWindowPanelRatio;
            }
            set
            {
                _mr.Write("LeftPanelRatio", value);
            }
        }

        // vraci bool : pokud neni ulozen v registry, vraci se default
        public static bool EnableResize
        {
            get
            {
                return _mr.ReadBool("EnableResize") ?? DefaultEnableResize;
            }
            set
            {
                _mr.Write("EnableResize", value);
            }
        }

        // vraci string : pokud neni ulozen v registry, vraci se default
        public static string LabId
        {
            get
            {
                return _mr.ReadString("LabId") ?? DefaultLabId;
            }
            set
            {
                _mr.Write("LabId", value);
            }
        }

        // vraci string : pokud neni ulozen v registry, vraci se default
        public static string ImageFileDialogPath
        {
            get
            {
                return _mr.ReadString("ImageFileDialogPath") ?? DefaultImageFileDialogPath;
            }
            set
            {
                _mr.Write("ImageFileDialogPath", value);
            }
        }

        // vraci string : pokud neni ulozen v registry, vraci se default
        public static string DescriptionsFileDialogPath
        {
            get
            {
                return _mr.ReadString("DescriptionsFileDialogPath") ?? DefaultDescriptionsFileDialogPath;
            }
            set
            {
                _mr.Write("DescriptionsFileDialogPath", value);
            }
        }

        // vraci string : pokud neni ulozen v registry, vraci se default
        public static string ReportFileDialogPath
        {
            get
            {
                return _mr.ReadString("ReportFileDialogPath") ?? DefaultReportFileDialogPath;
            }
            set
            {
                _mr.Write("ReportFileDialogPath", value);
            }
        }

        // string : pokud neni ulozen v registry, vraci se default
        public static string ExportCSVFileDialogPath
        {
            get
            {
                return _mr.ReadString("ExportCSVFileDialogPath") ?? DefaultExportCSVFileDialogPath;
            }
            set
            {
                _mr.Write("ExportCSVFileDialogPath", value);
            }
        }

        // string : pokud neni ulozen v registry, vraci se default
        public static string ConfigFileDialogPath
        {
            get
            {
                return _mr.ReadString("ConfigFileDialogPath") ?? DefaultConfigFileDialogPath;
            }
            set
            {
                _mr.Write("ConfigFileDialogPath", value);
            }
        }

        // string : pokud neni ulozen v registry, vraci se default
        public static string BatchImportDialogPath
        {
            get
            {
                return _mr.ReadString("BatchImportDialogPath") ?? DefaultBatchImportDialogPath;
            }
            set
            {
                _mr.Write("BatchImportDialogPath", value);
            }
        }

        // vraci string : pokud neni ulozen v registry, vraci se default
        public static string DownloadURL
        {
            get
            {
                return _mr.ReadString("DownloadURL") ?? DefaultDownloadURL;
            }
            set
            {
                _mr.Write("DownloadURL", value);
            }
        }

        // vraci ProxyType : pokud neni ulozen v registry, vraci se default
        public static ProxyType ProxyType
        {
            get
            {
                // The stored int is cast back without a range check. Renumbering or reordering
                // ProxyType members changes the meaning of values already saved.
                return (ProxyType)(_mr.ReadInt("ProxyType") ?? (int)DefaultProxyType);
            }
            set
            {
                _mr.Write("ProxyType", (int)value);
            }
        }

        // vraci DispalyValueType : pokud neni ulozen v registry, vraci se default
        public static DisplayValueType DisplayValueType
        {
            get
            {
                // Same rule as ProxyType: the stored int maps to whatever DisplayValueType member
                // now has that number.
                return (DisplayValueType)(_mr.ReadInt("DisplayValueType") ?? (int)DefaultDisplayValueType);
            }
            set
            {
                _mr.Write("DisplayValueType", (int)value);
            }
        }

        // vraci string : pokud neni ulozen v registry, vraci se default
        public static string ProxyAddress
        {
            get
            {
                return _mr.ReadString("ProxyAddress") ?? DefaultProxyAddress;
            }
            set
            {
                _mr.Write("ProxyAddress", value);
            }
        }

        // vraci ushort : pokud neni ulozen v registry, vraci se default
        public static ushort ProxyPort
        {
            get
            {
                // The cast is unchecked, so a stored int outside 0..65535 wraps. For example,
                // 70000 reads back as 4464.
                return (ushort)(_mr.ReadInt("ProxyPort") ?? (int)DefaultProxyPort);
            }
            set
            {
                // Written as int so that the getter's ReadInt can read it back.
                _mr.Write("ProxyPort", (int)value);
            }
        }

        // string : pokud neni ulozen v registry, vraci se default
        public static string BlotUpdateDialogPath
        {
            get
            {
                return _mr.ReadString("BlotUpdateDialogPath") ?? DefaultBlotUpdateDialogPath;
            }
            set
            {
                _mr.Write("BlotUpdateDialogPath", value);
            }
        }

        // bool : pokud neni ulozen v registry, vraci se default
        public static bool OpenPdf
        {
            get
            {
                return _mr.ReadBool("OpenPdf") ?? DefaultOpenPdf;
            }
            set
            {
                _mr.Write("OpenPdf", value);
            }
        }

        // bool : pokud neni ulozen v registry, vraci se default
        public static bool EnableExport
        {
            get
            {
                return _mr.ReadBool("EnableExport") ?? DefaultEnableExport;
            }
            set
            {
                _mr.Write("EnableExport", value);
            }
        }

        // bool : pokud neni ulozen v registry, vraci se default
        public static bool LisExportPositiveBorderlineOnly
        {
            get
            {
                return _mr.ReadBool("LisExportPositiveBorderlineOnly") ?? DefaultLisExportPositiveBorderlineOnly;
            }
            set
            {
                _mr.Write("LisExportPositiveBorderlineOnly", value);
            }
        }

        // string : pokud neni ulozen v registry, vraci se default
        public static string ExportDir
        {
            get
            {
                return _mr.ReadString("ExportDir") ?? DefaultExportDir;
            }
            set
            {
                _mr.Write("ExportDir", value);
            }
        }

        // vraci CultureInfo : pokud neni cultura ulozena v registry, vraci se vychozi
        public static CultureInfo Language
        {
            get
            {
                return _mr.ReadCultureInfo("Language") ?? DefaultLanguage;
            }
            set
            {
                _mr.Write("Language", value);
            }
        }

        // string : pokud neni ulozen v registry, vraci se null
        public static string VersionTag
        {
            get
            {
                // No default. Null means the value was never stored, and callers must handle it.
                return _mr.ReadString("VersionTag");
            }
            set
            {
                _mr.Write("VersionTag", value);
            }
        }

        // string : pokud neni ulozen v registry, vraci se null
        public static string PrecalibratedScanner
        {
            get
            {
                return _mr.ReadString("PrecalibratedScanner");
            }
            set
            {
                // Null removes the stored entry instead of writing it, which returns the getter to
                // its null "not set" state.
                if (value != null)
                {
                    _mr.Write("PrecalibratedScanner", value);
                }
                else
                {
                    _mr.DeleteKey("PrecalibratedScanner");
                }
            }
        }

        // bool : pokud neni ulozen v registry, vraci se default
        public static bool ShowExportCSVInMenu
        {
            // There is no setter. The value can only be changed in the registry itself.
            get
            {
                // A fresh accessor, because this lookup also reads LocalMachine and must not
                // retarget the shared _mr.
                var mr = new ModifyRegistry();
                mr.SubKey = BaseRegKey;
                mr.BaseRegistryKey = Registry.LocalMachine;

                var val = mr.ReadBool("ShowExportCSVInMenu");

                // A machine-wide value wins over the per-user one.
                if (val.HasValue) return val.Value;

                // The per-user value is consulted only when LocalMachine has none. With neither
                // present, the default applies.
                mr.BaseRegistryKey = Registry.CurrentUser;
                val = mr.ReadBool("ShowExportCSVInMenu");

                if (val.HasValue) return val.Value;

                return DefaultShowExportCSVInMenu;      
            }
        }

    }
}
