/*
 * Builds a machine identifier by joining WMI property values from the hardware sources switched on
 * by the static flags and hashing that text with MD5. The flags are static and shared by every
 * caller, so they must be set before getId runs. The result is always 16 bytes, so the same flags
 * on the same hardware give the same identifier.
 */
using System;
using System.Text;
using System.Management;

namespace Galtevik.Model
{
    class ComputerFingerprint
    {
        public static bool UseProcessorID
        {
            get;
            set;
        }
        public static bool UseBaseBoardID
        {
            get;
            set;
        } 
        public static bool UseBiosID
        {
            get;
            set;
        }
        public static bool UseWindowsSerialNumber
        {
            get;
            set;
        }

        /// <summary>
        /// Sources are appended in a fixed order: processor, baseboard, BIOS, then Windows; ASCII
        /// encoding turns any non-ASCII character into '?' before hashing.
        /// </summary>
        public static byte[] getId() {
            string res = "";
            
            if (UseProcessorID)
                res += cpuId();
            if (UseBaseBoardID)
                res += baseId();
            if (UseBiosID)
                res += biosId();
            if (UseWindowsSerialNumber)
                res += windowsId();

            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            Byte[] bytes = encoding.GetBytes(res);
            System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            return md5.ComputeHash(bytes);
        }

        private static string cpuId() {
            return RunQuery("Win32_Processor", new string[] { "UniqueId", "ProcessorId" });
        }

        private static string biosId() {
            return RunQuery("Win32_BIOS", new string[] { "Manufacturer", "SMBIOSBIOSVersion", "IdentificationCode", "SerialNumber", "ReleaseDate", "Version", });
        }

        private static string baseId() {
            return RunQuery("Win32_BaseBoard", new string[] { "Model", "Manufacturer", "Name", "SerialNumber" });
        }

        private static string windowsId() {
            return RunQuery("Win32_OperatingSystem", new string[] { "SerialNumber" });
        }

        /// <summary>
        /// For each WMI instance, appends the first listed property that is non-null and converts
        /// to a string, then moves to the next instance. For example, a baseboard with a Model
        /// contributes only that; otherwise it contributes its Manufacturer, and so on down the
        /// list.
        /// </summary>
        private static string RunQuery(string wmiClass, string[] wmiProperty) {
            string s = "";
            ManagementClass mc = new ManagementClass(wmiClass);
            ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc) {
                foreach (string t in wmiProperty) {
                    if (mo[t] != null) {
                        try
                        {
                            s += mo[t].ToString();
                            break;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            return s;
        }
    }
}
