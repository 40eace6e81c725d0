using System;
using System.Linq;
using System.Text;
using System.Numerics;
using System.Security.Cryptography;

namespace Galtevik.Model
{
    /// <summary>
    /// Modular exponentiation over byte arrays that are read as unsigned big-endian numbers; the
    /// modulus and exponents must use that byte order.
    /// </summary>
    class Encryption
    {
        /// <summary>
        /// Zašifruje blok dat privátním klíčem složeným z modulu a exponentu D.
        /// Před šifrováním se přidá jeden náhodný bajt výplně.
        /// </summary>
        /// <param name="Modulus">modul klíče</param>
        /// <param name="D">privátní exponent</param>
        /// <param name="Message">šifrovaný datový blok</param>
        /// <returns>zašifrovaný blok dat</returns>
        public static byte[] EncryptPrivate(byte[] Modulus, byte[] D, byte[] Message)
        {
            BigInteger biModulus = ToBigInt(Modulus);
            BigInteger biD = ToBigInt(D);
            // The length check runs on the padded value, so the data must be at least one byte
            // shorter than the modulus.
            BigInteger biMessage = ToBigInt(AddPadding(Message));
            if (biMessage >= biModulus)
            {
                throw new System.ArgumentOutOfRangeException("Message", "message too long for given key");
            }
            // The result is little-endian, as ToByteArray returns it, and DecryptPublic reads it
            // back in that order.
            return BigInteger.ModPow(biMessage, biD, biModulus).ToByteArray();
        }

        /// <summary>
        /// Dešifruje blok dat veřejným klíčem složeným z modulu a exponentu E
        /// a odstraní bajt výplně.
        /// </summary>
        /// <param name="Modulus">modul klíče</param>
        /// <param name="E">veřejný exponent</param>
        /// <param name="Message">zašifrovaná zpráva</param>
        /// <returns>původní nešifrovaný blok</returns>
        public static byte[] DecryptPublic(byte[] Modulus, byte[] E, byte[] Message)
        {
            BigInteger biModulus = ToBigInt(Modulus);
            BigInteger biE = ToBigInt(E);
            return RemovePadding(FromBigInt(BigInteger.ModPow(new BigInteger(Message), biE, biModulus)));
        }

        /// <summary>
        /// Reverses into little-endian and appends a zero byte so a set top bit is not read as a
        /// sign, e.g. {0x80} gives 128, not -128.
        /// </summary>
        private static BigInteger ToBigInt(byte[] data)
        {
            byte[] temp = (byte[])data.Clone();
            Array.Reverse(temp);
            byte[] newData = new byte[temp.Length + 1];
            Array.Copy(temp, newData, temp.Length);
            return new BigInteger(newData);
        }

        /// <summary>
        /// Drops the final byte as the zero sign byte. This holds only because AddPadding sets the
        /// top bit of the leading byte.
        /// </summary>
        private static byte[] FromBigInt(BigInteger bi)
        {
            byte[] bytes = bi.ToByteArray();
            byte[] tmpData = new byte[bytes.Length - 1];
            Array.Copy(bytes, tmpData, tmpData.Length);
            Array.Reverse(tmpData);
            return tmpData;
        }

        private static byte[] AddPadding(byte[] data)
        {
            byte[] padded = new byte[data.Length + 1];
            byte[] rnd = new byte[1];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(rnd);
            }
            // The 0x80 keeps the leading byte nonzero, so leading zero bytes of the data survive
            // the round trip. The random low seven bits vary the output for the same data.
            padded[0] = (byte)((rnd[0] & 0xff) | 0x80);
            Array.Copy(data, 0, padded, 1, data.Length);
            return padded;
        }

        /// <summary>
        /// Input must hold at least the padding byte; an empty array makes the allocation throw.
        /// </summary>
        private static byte[] RemovePadding(byte[] data)
        {
            //remove padding
            byte[] tmpData = new byte[data.Length - 1];
            Array.Copy(data, 1, tmpData, 0, tmpData.Length);
            return tmpData;
        }
    }
}
