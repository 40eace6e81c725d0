/*
 * Converts between bytes and a 32-symbol base-32 text at five bits per symbol, most significant
 * bit first; activation codes and machine identifiers use this form.
 */
using System;
using System.Windows;

namespace Galtevik.Model
{
    class ByteStringConverter
    {
        private static char[] symbols = {
	'2',	'3',	'4',	'5',	'6',	'7',	'8',	'9',	'A',	'B',	'C',	'D',	'E',	'F',	'G',	'H',	'J',	'K',	'L',	'M',	'N',	'P',	'Q',	'R',	'S',	'T',	'U',	'V',	'W',	'X',	'Y',	'Z'
        };

        /// <summary>
        /// Case-insensitive; an empty string returns true, so callers check the length themselves.
        /// </summary>
        public static bool ValidString(string s)
        {
            if (s == null) return false;
            string t = s.ToUpperInvariant();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                int value = System.Array.IndexOf(symbols, c);
                if (value == -1)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Example: {0xFF} gives bits 11111, which is 'Z', then the 3 leftover bits 111 padded with
        /// two zeros to 11100 = 28, which is 'W', so "ZW".
        /// </summary>
        public static string ByteArrayToString(byte[] array)
        {
            string s = "";
            int j = 0;
            for (int i = 0; i < array.Length * 8; i++)
            {
                int bit = (array[i / 8] >> (7 - i % 8)) & 1;
                j <<= 1;
                j |= bit;
                if (i % 5 == 4)
                {
                    s += symbols[j];
                    j = 0;
                }
            }
            if (array.Length > 0 && ((array.Length * 8 - 1) % 5 != 4))
            {
                j <<= (5 - (array.Length * 8) % 5);
                s += symbols[j];
            }
            return s;
        }

        /// <summary>
        /// Output is s.Length*5/8 bytes and the leftover bits are dropped; with checkLastBits they
        /// must be zero, otherwise InvalidCastException is thrown, as for any unknown symbol.
        /// </summary>
        public static byte[] StringToByteArray(string s, bool checkLastBits)
        {
            string t = s.ToUpperInvariant();
            byte[] array = new byte[s.Length * 5 / 8];
            int j = 0, bits = 0, offset = 0;
            foreach (char c in t)
            {
                int value = System.Array.IndexOf(symbols, c);
                if (value == -1)
                    throw new System.InvalidCastException();
                j <<= 5;
                j |= value;
                bits += 5;
                while (bits >= 8)
                {
                    array[offset++] = (byte)((j >> bits - 8) & 0xFF);
                    j &= (1 << (bits - 8)) - 1;
                    bits -= 8;
                }
            }
            if (checkLastBits && bits > 0 && j != 0)
                throw new System.InvalidCastException();
            return array;
        }
    }
}
