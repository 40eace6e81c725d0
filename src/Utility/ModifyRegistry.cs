/*
 * Wraps one registry key, SubKey under BaseRegistryKey, for typed reads and writes. Each call
 * opens the key afresh and disposes of it, so nothing stays open between calls. Writes create the
 * key when it is absent. Reads, name listing and value deletion give null or do nothing when the
 * key is missing.
 */
using System.Globalization;
using Microsoft.Win32;

namespace Utility.ModifyRegistry
{
    /// <summary>
    /// Reads and writes the values of one key, SubKey under BaseRegistryKey. A missing key or value
    /// reads as null. Values that are not strings or ints are stored as invariant strings, so they
    /// read back the same under any culture.
    /// </summary>
    public class ModifyRegistry
    {
        public string SubKey { get; set; }

        public RegistryKey BaseRegistryKey { get; set; }

        public object Read(string name)
        {
            using (RegistryKey key = BaseRegistryKey.OpenSubKey(SubKey))
            {
                return key == null ? null : key.GetValue(name);
            }
        }

        public void Write(string name, object value)
        {
            // An int is stored as a DWORD so that ReadInt can unbox it. A double uses the
            // round-trip "R" format, so ReadDouble gets 0.1 back exactly. Anything else becomes an
            // invariant string; for example, true becomes "True", which bool.TryParse reads back.
            if (value is int)
                Write(name, value, RegistryValueKind.DWord);
            else if (value is double)
                Write(name, ((double)value).ToString("R", CultureInfo.InvariantCulture), RegistryValueKind.String);
            else
                Write(name, System.Convert.ToString(value, CultureInfo.InvariantCulture), RegistryValueKind.String);
        }

        public void Write(string name, object value, RegistryValueKind kind)
        {
            using (RegistryKey key = BaseRegistryKey.CreateSubKey(SubKey))
            {
                key.SetValue(name, value, kind);
            }
        }

        public string ReadString(string name)
        {
            return Read(name) as string;
        }

        public bool? ReadBool(string name)
        {
            bool value;
            return bool.TryParse(ReadString(name), out value) ? value : (bool?)null;
        }

        public double? ReadDouble(string name)
        {
            double value;
            return double.TryParse(ReadString(name), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : (double?)null;
        }

        public int? ReadInt(string name)
        {
            // The as-cast yields null when the stored kind differs, for example an int written as
            // a string.
            return Read(name) as int?;
        }

        public CultureInfo ReadCultureInfo(string name)
        {
            string value = ReadString(name);
            // GetCultureInfo throws for an unknown name instead of returning null.
            return value == null ? null : CultureInfo.GetCultureInfo(value);
        }

        public string[] ValueNames()
        {
            using (RegistryKey key = BaseRegistryKey.OpenSubKey(SubKey))
            {
                return key == null ? null : key.GetValueNames();
            }
        }

        /// <summary>Deletes the value name under SubKey, not a key.</summary>
        public void DeleteKey(string name)
        {
            // The key is opened writable, and false makes a missing value no error.
            using (RegistryKey key = BaseRegistryKey.OpenSubKey(SubKey, true))
            {
                if (key != null)
                    key.DeleteValue(name, false);
            }
        }

        public void DeleteSubKeyTree()
        {
            // Removes the key and everything below it; false makes a missing SubKey no error.
            BaseRegistryKey.DeleteSubKeyTree(SubKey, false);
        }
    }
}
