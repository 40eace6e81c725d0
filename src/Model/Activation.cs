/*
 * Decides whether the program is licensed on this machine from an activation code kept in the
 * registry. The constructor builds a 20-symbol machine identifier from a hardware hash, reads the
 * current code and calls Validate. Validate checks the code's alphabet and length, recovers a
 * short text message from it by a public-key decryption masked with the identifier, and for
 * limited codes looks up a stored expiry date. EnterNewAC stores a code and records its date under
 * the code's MD5. The date is AES-encrypted with a key taken from the identifier, so it only reads
 * back on the machine that wrote it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using System.IO;
using System.Management;

namespace Galtevik.Model
{ 
    /// <summary>
    /// Holds the machine identifier, the current activation code and the state derived from them;
    /// the constructor fills in all three before any other member is used.
    /// </summary>
    class Activation
    {
        /// <summary>
        /// Hex strings for the public key used by ActivationMessage; the local StringToByteArray
        /// turns each pair of hex digits into one byte.
        /// </summary>
        private static string modulusStr = "9c3f47091a20273f52f86665";
        private static string exponentStr = "010001";

        /// <summary>
        /// A fingerprint is 16 MD5 bytes, which ByteArrayToString turns into 26 base-32 symbols;
        /// only the first 20 are kept, and those decode back to 12 bytes for the AES key and IV.
        /// </summary>
        private static readonly int computerIdLength = 20;
        /// <summary>
        /// An accepted code has exactly 20 symbols, which StringToByteArray decodes to 12 bytes
        /// with 4 spare bits that must be zero.
        /// </summary>
        private static readonly int ACLength = 20;

        /// <summary>
        /// Its bytes both mask the decrypted message and key the stored expiry dates, so changing
        /// its length or alphabet makes dates already stored on this machine unreadable.
        /// </summary>
        public string ComputerID { get; private set; }

        private string _AC;

        /// <summary>
        /// Setting AC does not re-run Validate; callers must call Validate to bring State up to
        /// date.
        /// </summary>
        public string AC
        {
            get
            {
                return _AC;
            }
            set
            {
                _AC = value;
            }
        }

        public ActivationState State { get; private set; }

        /// <summary>
        /// Set only when a limited code has a stored date; otherwise it keeps its earlier value or
        /// DateTime's default.
        /// </summary>
        public DateTime ValidUntil { get; private set; }

        /// <summary>
        /// Order matters: ComputerID must be set before Validate, because ActivationMessage and the
        /// date decryption both read it.
        /// </summary>
        public Activation()
        {
            ComputerID = GetComputerId();
            if (ComputerID.Length > computerIdLength)
                ComputerID = ComputerID.Substring(0, computerIdLength);

            AC = GetRegistryCurrentAC();

            Validate();
        }

        /// <summary>
        /// Recomputes State from AC. Empty or whitespace gives ACNotEntered, and a foreign symbol
        /// or a length other than 20 gives ACNotValid. Otherwise the decrypted message decides:
        /// "Perpetual" needs no date, "Limited" needs a stored date compared with the local clock,
        /// and any other message, including null, leaves ACNotValid.
        /// </summary>
        public void Validate()
        {
            // Default for every path that sets no other state below, including an exception thrown
            // during decryption or lookup.
            State = ActivationState.ACNotValid;
            if (string.IsNullOrWhiteSpace(AC))
            {
                State = ActivationState.ACNotEntered;
                return;
            }
            // ValidString upper-cases first, so lowercase codes pass here as well.
            if (!ByteStringConverter.ValidString(AC) || AC.Length != ACLength)
            {
                State = ActivationState.ACNotValid;
                return;
            }

            string activationMessage = null;
            try
            {
                activationMessage = ActivationMessage();
                if (activationMessage == "Perpetual")
                    State = ActivationState.Perpetual;
                else if (activationMessage == "Limited")
                {
                    // A limited code with no stored date stays ACNotValid, because only EnterNewAC
                    // writes that date.
                    DateTime? validUntil = RegistryGetACValidDate(AC);
                    if (validUntil.HasValue)
                    {
                        ValidUntil = validUntil.Value;
                        // A date equal to or later than now still counts as valid: a date one day
                        // after now gives TimeLimited, one day before gives Expired.
                        if (validUntil >= DateTime.Now)
                            State = ActivationState.TimeLimited;
                        else
                            State = ActivationState.Expired;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stores newAC as the current code, then records an expiry date for it unless one already
        /// exists, so entering the same code again never moves its date. "Perpetual" stores now,
        /// "Limited" stores now plus 30 days, and an 8-character message is read as a date.
        /// Validate is not called here, so State changes only when the caller validates.
        /// </summary>
        public void EnterNewAC(string newAC)
        {
            // Only null is ignored; an empty string is still written as the current code.
            if (newAC == null)
                return;
            SetRegistryCurrentAC(newAC);

            // A date already stored under either hive ends the method here, which keeps the
            // original 30-day window of a limited code.
            if (RegistryGetACValidDate(newAC).HasValue)
                return;

            string activationMessage = null;
            // An unknown or unparseable message falls through with DateTime's default value, which
            // is still written below.
            DateTime validUntil = new DateTime();
            try
            {
                activationMessage = ActivationMessage();
                if (activationMessage != null)
                {
                    if (activationMessage == "Perpetual")
                    {
                        validUntil = DateTime.Now;
                    }
                    else if (activationMessage == "Limited")
                    {
                        validUntil = DateTime.Now + new TimeSpan(30, 0, 0, 0);
                    }
                    else
                    {
                        // The first two digits are the day, the next two the month and the last
                        // four the year; bad digits or an impossible date throw, are swallowed,
                        // and leave the default date.
                        if (activationMessage.Length == 8)
                        {
                            Int32 day = Convert.ToInt32(activationMessage.Substring(0, 2));
                            Int32 month = Convert.ToInt32(activationMessage.Substring(2, 2));
                            Int32 year = Convert.ToInt32(activationMessage.Substring(4, 4));

                            validUntil = new DateTime(year, month, day);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Runs even when decoding failed, so the code is then stored with the default date.
            RegistryAddAC(newAC, validUntil);
        }

        /// <summary>
        /// Returns the text carried by AC, or null on any failure. The code's 12 bytes are
        /// decrypted with the public key, the first 9 bytes of the result are XORed with the bytes
        /// of the first 15 identifier symbols, and the bytes are read as ASCII up to the first NUL.
        /// A code therefore only yields readable text on the machine whose identifier it matches.
        /// </summary>
        private string ActivationMessage()
        {
            if (string.IsNullOrWhiteSpace(ComputerID) || string.IsNullOrWhiteSpace(AC))
            {
                return null;
            }
            try
            {
                // 15 symbols are 75 bits, giving 9 bytes; the 3 spare bits are ignored because
                // checkLastBits is false.
                byte[] hwid = ByteStringConverter.StringToByteArray(ComputerID.Substring(0, 15), false);

                // checkLastBits is true, so a 20-symbol code whose last 4 bits are not zero throws
                // here and the method returns null.
                byte[] v = ByteStringConverter.StringToByteArray(AC, true);
                // A last byte above 127 has its top bit set; appending a zero byte keeps the value
                // positive when the array is read as a little-endian two's-complement number.
                if (v[v.Length - 1] > 127)
                {
                    byte[] t = new byte[v.Length + 1];
                    Array.Copy(v, t, v.Length);
                    v = t;
                }
                byte[] u = Encryption.DecryptPublic(StringToByteArray(modulusStr), StringToByteArray(exponentStr), v);

                // Keeps the XOR loop below from indexing past a decrypted block shorter than 9
                // bytes.
                if (hwid.Length > u.Length)
                    throw new InvalidOperationException();

                for (int i = 0; i < hwid.Length; i++)
                {
                    u[i] ^= hwid[i];
                }
                string activationMessage = new string(new System.Text.ASCIIEncoding().GetChars(u));
                // Trailing zero bytes of the block become NUL characters; only the text before the
                // first one is the message.
                string[] activationMessageParts = activationMessage.Split('\0');
                activationMessage = activationMessageParts[0];

                return activationMessage;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The fingerprint flags are static and shared, so they are set right before getId; with
        /// these settings the identifier covers the baseboard and the Windows serial number only.
        /// </summary>
        private static string GetComputerId()
        {
            ComputerFingerprint.UseBaseBoardID = true;
            ComputerFingerprint.UseBiosID = false;
            ComputerFingerprint.UseProcessorID = false;
            ComputerFingerprint.UseWindowsSerialNumber = true;

            return ByteStringConverter.ByteArrayToString(ComputerFingerprint.getId());
        }


        /// <summary>
        /// Reads one appSettings entry from the executable's configuration file; returns null when
        /// the key is absent or reading fails.
        /// </summary>
        private static string LoadAppSetting(string settingKey)
        {
            AppSettingsSection settings =
                   (AppSettingsSection)ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).
                   GetSection("appSettings");

            try
            {
                foreach (string key in settings.Settings.AllKeys)
                {
                    if (key == settingKey)
                        return settings.Settings[key].Value;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Removes the key from appSettings and saves the file; failures are swallowed.
        /// </summary>
        private static void RemoveAppSetting(string settingKey)
        {
            System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            AppSettingsSection settings =
                   (AppSettingsSection)config.GetSection("appSettings");
            try
            {
                settings.Settings.Remove(settingKey);
                config.Save();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Removing first means the value is added to a section that no longer holds the key.
        /// </summary>
        private static void SaveAppSetting(string settingKey, string settingValue)
        {
            RemoveAppSetting(settingKey);

            System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            AppSettingsSection settings =
                   (AppSettingsSection)config.GetSection("appSettings");
            try
            {
                settings.Settings.Add(settingKey, settingValue);
            }
            catch (Exception)
            {
            }
            config.Save();
        }

        /// <summary>
        /// Writes the code as the key's unnamed default value, in the machine hive for
        /// administrators and in the user hive otherwise.
        /// </summary>
        private void SetRegistryCurrentAC(string AC_)
        {
            Utility.ModifyRegistry.ModifyRegistry settings = new Utility.ModifyRegistry.ModifyRegistry();

            settings.SubKey = "SOFTWARE\\Galtevik\\Immunoblot\\AC";
            settings.BaseRegistryKey = App.IsUserAdministrator() ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;
            settings.Write("", AC_);
        }

        /// <summary>
        /// Machine hive first, then user hive, so a code stored by an administrator takes
        /// precedence over one stored by the user.
        /// </summary>
        private String GetRegistryCurrentAC() {
            Utility.ModifyRegistry.ModifyRegistry settings = new Utility.ModifyRegistry.ModifyRegistry();

            settings.SubKey = "SOFTWARE\\Galtevik\\Immunoblot\\AC";
            settings.BaseRegistryKey = Microsoft.Win32.Registry.LocalMachine;
            string result = settings.Read("") as string;
            if (result != null)
                return result;
            settings.BaseRegistryKey = Microsoft.Win32.Registry.CurrentUser;
            return settings.Read("") as string;
        }

        /// <summary>
        /// Stores the encrypted date as a binary value named by the lowercase hex MD5 of the code's
        /// decoded bytes. Any failure, such as a code that does not decode, is swallowed and
        /// nothing is written.
        /// </summary>
        private void RegistryAddAC(String AC_, DateTime validUntil)
        {
            try
            {
                System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                // checkLastBits is true here as in ActivationMessage, so a code that passes
                // Validate hashes identically here and in RegistryGetACValidDate.
                byte[] b = ByteStringConverter.StringToByteArray(AC_, true);
                string acMD5 = ByteArrayToString(md5.ComputeHash(b));
                byte[] validCoded = EncryptDateTime(validUntil);

                Utility.ModifyRegistry.ModifyRegistry settings = new Utility.ModifyRegistry.ModifyRegistry();

                settings.SubKey = "SOFTWARE\\Galtevik\\Immunoblot\\AC";
                settings.BaseRegistryKey = App.IsUserAdministrator() ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;
                settings.Write(acMD5, validCoded, Microsoft.Win32.RegistryValueKind.Binary);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Looks in both hives for a value whose name matches the code's MD5 hex, ignoring case,
        /// and decrypts each one found. When both exist the later date wins; null means none was
        /// found or hashing failed.
        /// </summary>
        private DateTime? RegistryGetACValidDate(String ac_) {
            Utility.ModifyRegistry.ModifyRegistry settings = new Utility.ModifyRegistry.ModifyRegistry();

            settings.SubKey = "SOFTWARE\\Galtevik\\Immunoblot\\AC";

            try {
                System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                byte[] b = ByteStringConverter.StringToByteArray(ac_, true);
                string acMD5 = ByteArrayToString(md5.ComputeHash(b));

                DateTime? resultLocalMachine = null;
                DateTime? resultCurrentUser = null;
                
                settings.BaseRegistryKey = Microsoft.Win32.Registry.LocalMachine;
                string[] keys = settings.ValueNames();
                if (keys != null && keys.Length > 0) {
                    foreach (string acMD5key in keys)
                    {
                        if (acMD5key.ToUpperInvariant() == acMD5.ToUpperInvariant())
                        {
                            // A value written under another identifier decrypts with a different
                            // key; if that throws, DecryptDateTime returns null and this hive
                            // counts as not found.
                            resultLocalMachine = DecryptDateTime(settings.Read(acMD5key) as byte[]);
                            break;
                        }
                    }
                }

                settings.BaseRegistryKey = Microsoft.Win32.Registry.CurrentUser;
                keys = settings.ValueNames();
                if (keys != null && keys.Length > 0)
                {
                    foreach (string acMD5key in keys)
                    {
                        if (acMD5key.ToUpperInvariant() == acMD5.ToUpperInvariant())
                        {
                            resultCurrentUser = DecryptDateTime(settings.Read(acMD5key) as byte[]);
                            break;
                        }
                    }
                }

                if (resultLocalMachine == null && resultCurrentUser == null)
                    return null;
                if (resultLocalMachine == null)
                    return resultCurrentUser;
                if (resultCurrentUser == null)
                    return resultLocalMachine;
                // For example, a machine-hive date one week after the user-hive date returns the
                // machine-hive date.
                return resultCurrentUser.Value > resultLocalMachine.Value ? resultCurrentUser : resultLocalMachine;
            }
            catch (Exception) {}
            return null;
        }

        /// <summary>
        /// Encrypts the 8 bytes of dt.Ticks with AES; the default PKCS7 padding makes the output
        /// one 16-byte block. The key is the 12 identifier bytes followed by 20 zeros, and the IV
        /// is identifier bytes 1 to 11 followed by 5 zeros. DecryptDateTime must derive both the
        /// same way.
        /// </summary>
        private byte[] EncryptDateTime(DateTime dt) {
            using (System.Security.Cryptography.AesManaged aes = new System.Security.Cryptography.AesManaged())
            {
                byte[] b = ByteStringConverter.StringToByteArray(ComputerID, false);
                byte[] key = new byte[32];
                byte[] IV = new byte[16];
                Array.Copy(b, key, b.Length);
                Array.Copy(b, 1, IV, 0, b.Length - 1);
                aes.Key = key;
                aes.IV = IV;

                System.Security.Cryptography.ICryptoTransform encryptor = aes.CreateEncryptor();

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (System.Security.Cryptography.CryptoStream csEncrypt =
                        new System.Security.Cryptography.CryptoStream(msEncrypt, encryptor, System.Security.Cryptography.CryptoStreamMode.Write))
                    {
                        byte[] timeBytes = BitConverter.GetBytes(dt.Ticks);
                        csEncrypt.Write(timeBytes, 0, timeBytes.Length);
                        // FlushFinalBlock writes the padded final block before the buffer is read;
                        // without it the stream would still hold no output.
                        csEncrypt.FlushFinalBlock();
                        return msEncrypt.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors EncryptDateTime with the same key and IV, then reads the first 8 decrypted bytes
        /// back as ticks. Any failure, including null input from a missing or non-binary registry
        /// value, returns null.
        /// </summary>
        private DateTime? DecryptDateTime(byte[] coded) {
            try
            {
                using (System.Security.Cryptography.AesManaged aes = new System.Security.Cryptography.AesManaged())
                {
                    byte[] b = ByteStringConverter.StringToByteArray(ComputerID, false);
                    byte[] key = new byte[32];
                    byte[] IV = new byte[16];
                    Array.Copy(b, key, b.Length);
                    Array.Copy(b, 1, IV, 0, b.Length - 1);
                    aes.Key = key;
                    aes.IV = IV;

                    System.Security.Cryptography.ICryptoTransform decryptor = aes.CreateDecryptor();

                    using (MemoryStream msDecrypt = new MemoryStream(coded))
                    {
                        using (System.Security.Cryptography.CryptoStream csDecrypt =
                            new System.Security.Cryptography.CryptoStream(msDecrypt, decryptor, System.Security.Cryptography.CryptoStreamMode.Read))
                        {
                            byte[] timeBytes = new byte[8];
                            csDecrypt.Read(timeBytes, 0, 8);
                            DateTime dt = new DateTime(BitConverter.ToInt64(timeBytes, 0));
                            return dt;
                        }
                    }
                }
            }
            catch (Exception) {}
            return null;
        }

        /// <summary>
        /// Lowercase hex, two characters per byte; the 16 MD5 bytes become a 32-character value
        /// name.
        /// </summary>
        private static string ByteArrayToString(byte[] ba) {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        /// <summary>
        /// Reads two hex digits per byte, so an odd-length string throws when it reaches its last
        /// digit.
        /// </summary>
        private static byte[] StringToByteArray(string hex) {
            int NumberChars = hex.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }
    }
}
