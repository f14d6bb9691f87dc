/*
 * Defines packet type 0x30, a voice-call status packet. After the base header it holds a
 * sub-command byte, four flag bytes, a signal strength byte, a volume byte, two 0x0a-terminated
 * strings and a SIM slot byte. ToStream and Parse walk these fields in that order. The property
 * setters check ranges and lengths, but Parse copies raw bytes straight into the fields without
 * those checks. The flags are stored as raw bytes, so whatever byte Parse reads is written back
 * unchanged by ToStream.
 */
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO.Nec;
using System.IO;
using System;

namespace MelbeMex.Services.Phone.NecPhone
{
    public class CE_VOICE_COMMAND : PrivatePacket
    {
        /// <summary>
        /// Signal strength runs from 0 to 5, with 0x63 accepted as the extra "unknown" value.
        /// </summary>
        public static readonly int MIN_SIGNAL_STRENGTH = 0x00;
        public static readonly int MAX_SIGNAL_STRENGTH = 0x05;
        public static readonly int SIGNAL_STRENGTH_UNKNOWN = 0x63;
        public static readonly int MIN_VOLUME = 0x00;
        /// <summary>
        /// 0x29 is 41, which is the top of the Volume range.
        /// </summary>
        public static readonly int MAX_VOLUME = 0x29;
        /// <summary>
        /// Applied inclusively by the PhoneNumber setter only. Parse does not cap the phone number.
        /// </summary>
        private static readonly int MAX_PHONE_NUMBER_CHARS = 20;
        private static readonly byte DELIMITER = 0x0A;

        public CE_VOICE_COMMAND()
            : base(0x30)
        {
            // Starting as an empty string means ToStream has a non-null phone number even if none
            // is set. _simCardNumber gets no such default.
            _phoneNumber = string.Empty;
        }
        private VoiceSubCommand _subCommand;
        public VoiceSubCommand SubCommand
        {
            get
            {
                return _subCommand;
            }
            set
            {
                _subCommand = value;
            }
        }

        /// <summary>
        /// Kept as a byte so the exact wire value is preserved. The getter reports true only for
        /// 0x01.
        /// </summary>
        private byte _gprsActive;
        public bool GprsActive
        {
            get
            {
                // Any other byte, such as a parsed 0x02, reads as false here while still being
                // written back as 0x02.
                if (_gprsActive == 0x01)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            set
            {
                if (value)
                {
                    _gprsActive = 0x01;
                }
                else
                {
                    _gprsActive = 0x00;
                }
            }
        }

        private byte _voiceCallActive;
        public bool VoiceCallActive
        {
            get
            {
                if (_voiceCallActive == 0x01)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            set
            {
                if (value)
                {
                    _voiceCallActive = 0x01;
                }
                else
                {
                    _voiceCallActive = 0x00;
                }
            }
        }

        private byte _incoming;
        public bool Incoming
        {
            get
            {
                if (_incoming == 0x01)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            set
            {
                if (value)
                {
                    _incoming = 0x01;
                }
                else
                {
                    _incoming = 0x00;
                }
            }
        }

        private byte _outgoing;
        public bool Outgoing
        {
            get
            {
                if (_outgoing == 0x01)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            set
            {
                if (value)
                {
                    _outgoing = 0x01;
                }
                else
                {
                    _outgoing = 0x00;
                }
            }
        }

        /// <summary>
        /// Stored as one byte. The setter range of 0 to 5 plus 99 fits within it.
        /// </summary>
        private byte _signalStrength;
        public int SignalStrength
        {
            get
            {
                return _signalStrength;
            }
            set
            {
                // As an example, 3 and 99 are accepted, while 6 or -1 throw.
                if ((value >= MIN_SIGNAL_STRENGTH && value <= MAX_SIGNAL_STRENGTH) || (value == SIGNAL_STRENGTH_UNKNOWN))
                {
                    _signalStrength = (byte)value;
                }
                else
                {
                    throw new Exception("trying to set signal strength which is outside strength level");
                }
            }
        }

        private byte _volume;
        /// <summary>
        /// Volume must be from 0 to 41: Vol 0 -> 41
        /// </summary>
        public int Volume
        {
            get
            {
                return _volume;
            }
            set
            {
                // The range is checked before the cast to byte, so 41 is stored and 42 throws.
                if (value >= MIN_VOLUME && value <= MAX_VOLUME)
                {
                    _volume = (byte)value;
                }
                else
                {
                    throw new Exception("trying to set volume level which is outside Volume level");
                }
            }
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
                // NullReferenceException from Length.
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

        private string _simCardNumber;
        public string SimCardNumber
        {
            get
            {
                return _simCardNumber;
            }
            set
            {
                _simCardNumber = value;
            }
        }

        private byte _simCardSlot;
        public int SimCardSlot
        {
            get
            {
                return _simCardSlot;
            }
            set
            {
                // There is no range check here. The value is cast straight to one byte.
                _simCardSlot = (byte)value;
            }
        }

        public override void ToStream(Stream stream)
        {
            base.ToStream(stream);
            // The sub-command enum is written as a single byte, so its value must fit in a byte to
            // round-trip.
            stream.WriteByte((byte)_subCommand);
            stream.WriteByte(_gprsActive);
            stream.WriteByte(_voiceCallActive);
            stream.WriteByte(_incoming);
            stream.WriteByte(_outgoing);
            stream.WriteByte(_signalStrength);
            stream.WriteByte(_volume);
            // Both strings end with 0x0a, which lets Parse find the start of the next field.
            WriteBigEndianString(stream, _phoneNumber, DELIMITER);
            WriteBigEndianString(stream, _simCardNumber, DELIMITER);
            // The slot is always written last. Parse still accepts packets that end before it.
            stream.WriteByte(_simCardSlot);
        }

        public override void Parse(byte[] data, ref int byteIndex)
        {
            base.Parse(data, ref byteIndex);
            // The field order here must match ToStream exactly, because every later field depends
            // on byteIndex advancing by one per byte.
            _subCommand = (VoiceSubCommand)data[byteIndex++];
            _gprsActive = data[byteIndex++];
            _voiceCallActive = data[byteIndex++];
            _incoming = data[byteIndex++];
            _outgoing = data[byteIndex++];
            _signalStrength = data[byteIndex++];
            _volume = data[byteIndex++];
            // The number is read up to the delimiter. MAX_PHONE_NUMBER_CHARS is not applied on
            // this path.
            ReadBigEndianString(data, ref byteIndex, ref _phoneNumber, DELIMITER);
            ReadBigEndianString(data, ref byteIndex, ref _simCardNumber, DELIMITER);
            // A packet that ends right after the SIM card number has no slot byte, and in that
            // case slot 1 is assumed.
            if (data.Length > byteIndex)
            {
                _simCardSlot = (byte)data[byteIndex++];
            }
            else
            {
                _simCardSlot =(byte) 1;
            }
        }

        public override string ToString()
        {
            // The flags, strength and volume are printed as raw byte numbers (for example 1 or 0)
            // rather than as the bool and int property values.
            return string.Format("GSM voice command {0} gprs:{1} voiceCallActive:{2} incoming:{3} outgoing:{4} strength:{5} volume:{6} number:{7} simcard:{8} simCardSlot:{9}",
                _subCommand,
                _gprsActive,
                _voiceCallActive,
                _incoming,
                _outgoing,
                _signalStrength,
                _volume,
                _phoneNumber,
                _simCardNumber,
                _simCardSlot);
        }

    }
}
