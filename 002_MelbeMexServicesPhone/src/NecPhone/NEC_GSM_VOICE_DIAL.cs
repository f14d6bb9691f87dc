/*
 * Builds and reads a dial packet made of the PrivatePacket header followed by the phone number.
 * The number goes through the base NullMaxLength string helpers with a 20-character limit.
 * ToStream and Parse both call the base first, so the number always comes after the header.
 */
using System;
using System.IO;
using MelbeMex.Sys.IO.Nec;

namespace MelbeMex.Services.Phone.NecPhone
{
    public class NEC_GSM_VOICE_DIAL : PrivatePacket
    {
        private string _phoneNumber;
        private static readonly int MAX_PHONE_NUMBER_CHARS = 20;

        public NEC_GSM_VOICE_DIAL()
            : base((byte)NECPhoneMessageType.NEC_GSM_VOICE_DIAL)
        {
        }

        public string PhoneNumber
        {
            get { return _phoneNumber; }
            // A longer number throws and the previous value is kept; a null value also throws,
            // because Length is read on it.
            set { if (value.Length <= MAX_PHONE_NUMBER_CHARS) _phoneNumber = value; else throw new Exception("trying to set phone number which is too long"); }
        }

        public override void ToStream(Stream stream)
        {
            base.ToStream(stream);
            WriteBigEndianNullMaxLengthString(stream, _phoneNumber, MAX_PHONE_NUMBER_CHARS);
        }

        public override void Parse(byte[] data, ref int byteIndex)
        {
            base.Parse(data, ref byteIndex);
            ReadBigEndianNullMaxLengthString(data, ref byteIndex, ref _phoneNumber, MAX_PHONE_NUMBER_CHARS);
        }



        public override string ToString()
        {
            return string.Format("GSM phone number {0}", _phoneNumber);
        }
    }
}
