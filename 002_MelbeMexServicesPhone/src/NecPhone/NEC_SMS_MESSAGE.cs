/*
 * SMS packet: after the base header, ToStream writes the id, the phone number ended by the
 * DELIMITER byte, and then the message text. Parse reads the same fields in the same order, with
 * the number capped at 20 characters and the text at 160. Writer and reader share DELIMITER, so
 * both split the number at the same byte.
 */
using System;
using System.IO;
using MelbeMex.Sys.IO.Nec;

namespace MelbeMex.Services.Phone.NecPhone
{
    public class NEC_SMS_MESSAGE : PrivatePacket
    {
        static readonly int MAX_PHONE_NUMBER_CHARS = 20;
        public static readonly int SMS_MAX_LENGTH = 160;

		/// <summary>
		/// A phone number containing '\n' would make Parse end the number at that character.
		/// </summary>
		static byte DELIMITER = (byte)'\n';
        private int _id;
        private string _phoneNumber;
        private string _message;

        public NEC_SMS_MESSAGE()
            : base((byte)NECPhoneMessageType.NEC_SMS_MESSAGE)
        { }

        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }
        public string PhoneNumber
        {
            get { return _phoneNumber; }
            // The same 20-character limit is passed to Parse's reader, so a number accepted here
            // also fits when read back.
            set { if (value.Length <= MAX_PHONE_NUMBER_CHARS) _phoneNumber = value; else throw new Exception("trying to set phone number which is too long"); }
        }
        public string Message
        {
            get { return _message; }
            set
            {
                // At most 160 characters, matching the maximum
                // Parse accepts.
                if (value.Length <= SMS_MAX_LENGTH)
                    _message = value;
                else
                    throw new Exception("trying to set SMS message which is too long");
            }
        }

        public override void ToStream(Stream stream)
        {
            base.ToStream(stream);

            // The id comes first; this order must match Parse, or every later field is read from
            // the wrong offset.
            WriteBigEndian(stream, _id);
			WriteBigEndianString(stream, _phoneNumber, DELIMITER);
			WriteBigEndianString(stream, _message);
        }

        public override void Parse(byte[] data, ref int byteIndex)
        {
            base.Parse(data, ref byteIndex);
            // The id is filled through ref, and byteIndex moves past it before the number is read.
            ReadBigEndian(data, ref byteIndex, ref _id);
			ReadBigEndianMaxLengthString(data, ref byteIndex, ref _phoneNumber, MAX_PHONE_NUMBER_CHARS, DELIMITER);
			ReadBigEndianNullMaxLengthString(data, ref byteIndex, ref _message, SMS_MAX_LENGTH);
        }

        public override string ToString()
        {
            return string.Format("SMS {0} message {1}, sent to {2}", _id, _message, _phoneNumber);
        }
    }
}
