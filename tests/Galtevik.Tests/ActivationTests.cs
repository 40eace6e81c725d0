using System;
using System.Linq;
using System.Runtime.Serialization;
using Galtevik.Model;
using Galtevik.ViewModel;
using Xunit;

namespace Galtevik.Tests
{
    /// <summary>
    /// Job 17: the activation code checks. No key is made and no valid code is built, so only the refusing paths and
    /// the code format are tested.
    /// </summary>
    public class ActivationTests
    {
        // Activation's constructor reads the computer's fingerprint through WMI, which Mono does not implement, so the
        // object is made without it and given a computer ID of the constructor's form: 20 letters of the code alphabet.
        static Activation Make(string ac_)
        {
            var activation = (Activation)FormatterServices.GetUninitializedObject(typeof(Activation));
            typeof(Activation).GetProperty("ComputerID").SetValue(activation, "UJGSTQEH24T2BUE238EG");
            activation.AC = ac_;
            return activation;
        }

        // The computer ID and the codes are bytes written five bits a letter, the last letter padded with zero bits.
        [Theory]
        [InlineData("d41d8cd98f00b204e9800998ecf8427e", "UJGSTQEH24T2BUE238EGTY44HS")]
        [InlineData("0000000001", "22222223")]
        public void ConvertsBytesToLettersAndBack(string hex_, string letters_)
        {
            byte[] bytes = Enumerable.Range(0, hex_.Length / 2).Select(i => Convert.ToByte(hex_.Substring(2 * i, 2), 16)).ToArray();
            Assert.Equal(letters_, ByteStringConverter.ByteArrayToString(bytes));
            Assert.Equal(bytes, ByteStringConverter.StringToByteArray(letters_.ToLowerInvariant(), true));
        }

        // The alphabet leaves out 0, 1, I and O, and takes lower case.
        [Theory]
        [InlineData("23456789ABCDEFGHJKLMNPQRSTUVWXYZ", true)]
        [InlineData("abcxyz", true)]
        [InlineData("AB0", false)]
        [InlineData(null, false)]
        public void ChecksCodeAlphabet(string code_, bool valid_)
        {
            Assert.Equal(valid_, ByteStringConverter.ValidString(code_));
        }

        // A letter outside the alphabet, or bits left over in a code's last letter, does not decode.
        [Theory]
        [InlineData("ZI", false)]
        [InlineData("ZX", true)]
        public void RefusesUndecodableLetters(string code_, bool checkLastBits_)
        {
            Assert.Throws<InvalidCastException>(() => ByteStringConverter.StringToByteArray(code_, checkLastBits_));
        }

        // Validate refuses an empty code, one with a wrong letter or length, one with bits left over, and a
        // well-formed one that decodes to no activation for this computer.
        [Theory]
        [InlineData(null, true)]
        [InlineData("ABCDE-FGHJK-LMNPQ-RS", false)]
        [InlineData("ABCDEFGHJKLMNPQRSTU", false)]
        [InlineData("ABCDEFGHJKLMNPQRSTUV", false)]
        [InlineData("ABCDEFGHJKLMNPQRSTUJ", false)]
        public void RefusesCode(string ac_, bool notEntered_)
        {
            Activation activation = Make("Z");
            activation.Validate();
            activation.AC = ac_;
            activation.Validate();
            Assert.Equal(notEntered_ ? ActivationState.ACNotEntered : ActivationState.ACNotValid, activation.State);
        }

        // The dialog shows the computer ID and a stored 20-letter code as four fields of five, and OK needs all four
        // full; a stored code of another length leaves the fields empty. Apply waits for an edit.
        [Theory]
        [InlineData("ABCDEFGHJKLMNPQRSTUJ", "ABCDE FGHJK LMNPQ RSTUJ")]
        [InlineData("ABCDEFGHJKLMNPQRSTU", "   ")]
        public void DialogSplitsCodeIntoFields(string ac_, string fields_)
        {
            var dialog = new ActivationVM(Make(ac_));
            Assert.Equal("UJGST QEH24 T2BUE 238EG", string.Join(" ", dialog.ComputerId1, dialog.ComputerId2, dialog.ComputerId3, dialog.ComputerId4));
            Assert.Equal(fields_, string.Join(" ", dialog.AC1, dialog.AC2, dialog.AC3, dialog.AC4));
            Assert.Equal(fields_.Trim().Length > 0, dialog.OkCommand.CanExecute(null));
            Assert.False(dialog.ApplyCommand.CanExecute(null));
        }
    }
}
