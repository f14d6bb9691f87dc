/*
 * Defines packet type 0x4f, an SMS carrying a timestamp, a combined-message flag, a phone number
 * and the message text. ToStream and Parse handle the fields in the same order after the base
 * header: six single date bytes, the flag byte, the 0x0a-terminated number, then the message as
 * the final field. The setters limit the number and text lengths, but Parse assigns the fields
 * directly, so it relies on its own read limits instead.
 */
using System;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO.Nec;
using System.IO;

namespace MelbeMex.Services.Phone.NecPhone
{
    public class CE_SMS_MESSAGE : PrivatePacket
    {
        /// <summary>
        /// Upper bound for the phone number, enforced inclusively by the PhoneNumber setter and
        /// used as the read cap in Parse.
        /// </summary>
        static readonly int MAX_PHONE_NUMBER_CHARS = 20;
        /// <summary>
        /// Shared by the Message setter and by Parse as the text limit.
        /// </summary>
        static readonly int SMS_MAX_LENGTH = 160;
        static readonly byte DELIMITER = 0x0a;

    	public CE_SMS_MESSAGE()
            : base(0x4f)
    	{
    	}

        private string _phoneNumber;

        public string PhoneNumber
        {
            get
            {
                return _phoneNumber;
            }
            set
            {
                // Twenty characters is accepted and twenty-one throws. A null value throws
                // NullReferenceException from Length before the check runs.
                if (value.Length <= MAX_PHONE_NUMBER_CHARS)
                {
                    _phoneNumber = value;
                }
                else
                {
                    throw new Exception("trying to set phone number which is too long");
                }
            }
        }

        private string _message;
        public string Message
        {
            get
            {
                return _message;
            }
            set
            {
                // The comparison is strict, so 159 characters is accepted and 160 throws.
                if (value.Length < SMS_MAX_LENGTH)
                {
                    _message = value;
                }
                else
                {
                    throw new Exception("trying to set SMS message which is too long");
                }
            }
        }

        private DateTime _messageDateTime;
        public DateTime MessageDateTime
        {
            get
            {
                return _messageDateTime;
            }
            set
            {
                _messageDateTime = value;
            }
        }

        private bool _combinedMessage;
        public bool IsCombinedMessage
        {
            get
            {
                return _combinedMessage;
            }
            set
            {
                _combinedMessage = value;
            }
        }

    	public override void ToStream( Stream stream )
    	{
    			
    		base.ToStream (stream);

            // The year goes out as an offset from 2000 in one byte, so 2024 is written as 24.
            // Years outside 2000 to 2255 do not fit the byte.
            int year = _messageDateTime.Year - 2000;

            stream.WriteByte((byte)year);
            stream.WriteByte((byte)_messageDateTime.Month);
            stream.WriteByte((byte)_messageDateTime.Day);
            stream.WriteByte((byte)_messageDateTime.Hour);
            stream.WriteByte((byte)_messageDateTime.Minute);
            stream.WriteByte((byte)_messageDateTime.Second);
                      
            // The flag byte is 1 for a combined message and 0 otherwise. Parse treats only an
            // exact 1 as true.
            if (_combinedMessage)
            {
                stream.WriteByte(0x01);
            }
            else
            {
                stream.WriteByte(0x00);
            }

    		WriteBigEndianString( stream, _phoneNumber, DELIMITER);
            // The message is the last field and is written without a terminator argument.
            WriteBigEndianString(stream, _message);		
    	}

    	public override void Parse( byte[] data, ref int byteIndex )
    	{
    		base.Parse( data, ref byteIndex );

            // Parse reverses the date encoding by adding 2000 back, so a stored 24 becomes 2024.
            int year = 2000 + data[byteIndex++];
            int month = data[byteIndex++];
            int day = data[byteIndex++];
            int hour = data[byteIndex++];
            int minute = data[byteIndex++];
            int second = data[byteIndex++];

            // Invalid byte values, such as month 0 or day 32, make the DateTime constructor throw
            // ArgumentOutOfRangeException.
            _messageDateTime = new DateTime(year, month, day, hour, minute, second);

            if (data[byteIndex++] == 1)
            {
                _combinedMessage = true;
            }
            else
            {
                _combinedMessage = false;
            }

            // Reading stops at 0x0a or after twenty characters, which leaves byteIndex at the
            // start of the message.
            ReadBigEndianMaxLengthString(data, ref byteIndex, ref _phoneNumber, MAX_PHONE_NUMBER_CHARS, DELIMITER);
            ReadBigEndianNullMaxLengthString(data, ref byteIndex, ref _message, SMS_MAX_LENGTH);
    	}

        public override string ToString()
        {
            return string.Format("SMS message {0}, received from {1}, at {2}, combined = {3}", _message, _phoneNumber, _messageDateTime.ToString(), _combinedMessage);
        }
    }

}
