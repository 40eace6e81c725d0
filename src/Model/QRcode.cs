/*
 * Reads a QR code from the top-left 500×700 pixel region of an image with ZXing, splits its
 * fixed-width text into fields and maps them to a blot name. Process first resets every property,
 * decodes the image, then hands the text to ParseCode, which fills BlotType, LISCode, Conjugate,
 * Version, Material and IsQR. Process then checks the conjugate flag and searches the LIS table
 * and the conjugate table for a matching name. Invalid content raises QRCodeException, while an
 * image without a readable code just leaves the properties at their reset values.
 */
using System;
using System.Collections.Generic;
using ZXing;
using System.Windows.Media.Imaging;
using Galtevik.ViewModel;
using System.Windows;
using tl.exported;
using System.Runtime.Serialization;
using Utility;

namespace Galtevik.Model
{
    /// <summary>
    /// Exception for invalid QR content; the protected constructor taking SerializationInfo follows
    /// the usual pattern for [Serializable] exceptions, so instances can be deserialized.
    /// </summary>
    [Serializable]
    class QRCodeException : Exception
    {
        public QRCodeException() { }

        public QRCodeException(string message)
            : base(message) { }

        public QRCodeException(string message, Exception innerException)
            : base(message, innerException) { }

        protected QRCodeException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }

    /*
    Zpracovava QR kod 
    */
    class QRCodeProcessor
    {
        /// <summary>
        /// Fields are packed back to back: type at 0–1, LIS code at 2–7, conjugate flag at 8,
        /// version at 9–10, material at 11–16, which gives TotalLength 17.
        /// </summary>
        static readonly int TypeStart = 0;
        static readonly int TypeLength = 2;
        static readonly int LISStart = TypeStart + TypeLength;
        static readonly int LISLength = 6;
        static readonly int ConjugatesStart = LISStart + LISLength;
        static readonly int ConjugatesLength = 1;
        static readonly int VersionStart = ConjugatesStart + ConjugatesLength;
        static readonly int VersionLength = 2;
        static readonly int MaterialStart = VersionStart + VersionLength;
        static readonly int MaterialLength = 6; // 5 characters + control sum
        static readonly int TotalLength = MaterialStart + MaterialLength;

        public string BlotType { get; set; }
        public string BlotName { get; set; }
        public string LISCode { get; set; }
        public string Conjugate { get; set; }
        public bool UseConjugateControl { get; set; }
        public string Version { get; set; }
        public string Material { get; set; }
        public bool IsQR { get; set; }

        /// <summary>
        /// Zpracovava image, dekoduje QR kod a vytvari mapovani na blot. 
        /// Exception pokud QR kod obsahuje nevalidni data
        /// </summary>
        /// <param name="image"></param>
        public void Process(ImageVM image, LISCodesTable lisTable, Dictionary<string,string> conjugateTable)
        {
            // Clearing first keeps results from an earlier call from surviving a failed or empty
            // read.
            Reset();
            string code = null;

            if (image != null && image.Source != null)
            {
                // Only the fixed rectangle at (0, 0) sized 500×700 is searched; its pixel data,
                // width and height feed the ZXing luminance source.
                image_wrapper src_image = ImageSerializer.convert(
                    new CroppedBitmap(image.Source as BitmapSource, new Int32Rect(0, 0, 500, 700)));

                // HybridBinarizer converts luminance to black and white before QRCodeReader looks
                // for the code.
                ZXing.BinaryBitmap binaryBitmap = new ZXing.BinaryBitmap(new ZXing.Common.HybridBinarizer(
                                                    new ZXing.RGBLuminanceSource(src_image.data,
                                                                                 src_image.width,
                                                                                 src_image.height)));

                ZXing.Result kod = new ZXing.QrCode.QRCodeReader().decode(binaryBitmap);

                if (kod != null)
                {
                    code = kod.Text;
                }
            }

            // Returning here rather than throwing leaves BlotName null and every other property at
            // its reset value.
            if (code == null)
            {
                // file with QR image is valid BMP, but no QR kod can be read
                return;
            }

            // ParseCode may throw QRCodeException, and for a whitespace-only text it leaves
            // Conjugate null, which then fails the check below.
            ParseCode(code);

            // The conjugate character must be exactly "0" or "1"; any other value, including null,
            // is rejected.
            if (Conjugate == "0")
            {
                UseConjugateControl = false;
            }
            else if(Conjugate == "1")
            {
                UseConjugateControl = true;
            }
            else
            {
                throw new QRCodeException();
            }

            // Without a table the method ends with the fields parsed but BlotName still null, and
            // no exception is thrown.
            if (lisTable == null) return; /* prokud neexistuje seznam LIS kodu, neni z ceho mapovat */

            // nalezeni jmena blotu z LIS kodu
            List<string> names = new List<string>();

            // Candidates are entries whose key type (Item1) equals BlotType and whose ProtocolCode
            // equals LISCode, both compared case-insensitively; the key's Item2 is the candidate
            // blot name. Names beginning with "QR-" are kept only when IsQR is true, and all other
            // names only when it is false.
            foreach (var code_ in lisTable.Codes)
            {
                if (code_.Key.Item1.ToUpperInvariant() == BlotType.ToUpperInvariant() &&
                    code_.Value.ProtocolCode.ToUpperInvariant() == LISCode.ToUpperInvariant())
                {
                    string name = code_.Key.Item2;

                    //nalezeni blotu v stringu
                    if (name[0] == 'Q' && name[1] == 'R' && name[2] == '-')
                    {
                        if (IsQR)
                        {
                            names.Add(code_.Key.Item2);
                        }
                    }
                    else
                    {
                        if (!IsQR)
                        {
                            names.Add(code_.Key.Item2);
                        }
                    }
                }
            }

            // Takes the first candidate whose conjugate entry exists under BlotType + name and
            // whose nullness fits the flag. The XOR is true when conjugate control is on and the
            // stored value is non-null, or control is off and the value is null. Example: control
            // on with value "abc" gives true ^ false = true, so that name is chosen.
            foreach (string name in names)
            {
                // I need conjugate which has some texts
                if (conjugateTable.ContainsKey(BlotType + name) && UseConjugateControl ^ (conjugateTable[BlotType + name] == null))
                {
                    BlotName = name;
                    break;
                }
            }

            // verify blot name
            if (BlotName == null)
            {
                // No candidate passed both the LIS and conjugate checks, so the code is treated as
                // invalid.
                throw new QRCodeException();
            }
        }



        private void Reset()
        {
            BlotType = null;
            BlotName = null;
            LISCode = null;
            Conjugate = null;
            Version = null;
            Material = null;
            IsQR = false;
            UseConjugateControl = false;
        }
        /// <summary>
        /// Metoda pro zpracování testovacího kódu
        /// </summary>
        /// <param name="code"></param>
        private void ParseCode(string code)
        {
            // Null or blank text returns with all fields left null.
            if (String.IsNullOrWhiteSpace(code)) return;

            // Text exactly one character short (16) gets a trailing space, so the six-character
            // material field can still be cut out.
            if (TotalLength - code.Length == 1)
            {
                code = code + " ";
            }

            // Any length other than 17 at this point is rejected.
            if (code.Length != TotalLength)
                throw new QRCodeException();

            //first part
            BlotType = code.Substring(TypeStart, TypeLength);
            // The LIS code is trimmed, so padding spaces do not take part in the case-insensitive
            // table comparisons in Process.
            LISCode = code.Substring(LISStart, LISLength).Trim();
            Conjugate = code.Substring(ConjugatesStart, ConjugatesLength);
            //second part
            Version = code.Substring(VersionStart, VersionLength);
            // Version and Material are stored as read and not checked here.
            Material = code.Substring(MaterialStart, MaterialLength);
            //all parts
            if (BlotType[0] == '1')
            {
                if (this.LISCode == "BLANA" ||
                    this.LISCode == "BLBHM")
                {
                    this.IsQR = true;
                }
                else
                {
                    this.IsQR = false;
                }
            }
            else if (BlotType[0] == '2')
            {
                this.IsQR = false;
            }

            // The second type character replaces BlotType with a readable word, and that word is
            // what Process compares with the table keys and uses as the conjugate-table key
            // prefix.
            if (BlotType[1] == '1')
            {
                BlotType = "BLOT";
            }
            else if (BlotType[1] == '2')
            {
                BlotType = "BLOT-LINE";
            }
            else throw new QRCodeException();
        }
    }
}
