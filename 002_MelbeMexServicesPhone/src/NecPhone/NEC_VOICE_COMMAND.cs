/*
 * Voice control packet: after the base header comes one sub-command byte, and only for
 * VoiceSubCommand.DTMF a second byte holding the key. ToStream, Parse and ToString share that
 * condition, so writer and reader agree on the packet length.
 */
using System;
using MelbeMex.Sys.IO.Nec;
using System.IO;

namespace MelbeMex.Services.Phone.NecPhone
{
    public class NEC_VOICE_COMMAND : PrivatePacket
    {

        private VoiceSubCommand _subCommand;
        private byte _dtmfValue;

        public NEC_VOICE_COMMAND()
            : base((byte)NECPhoneMessageType.NEC_VOICE_COMMAND)
        {
        }

        public VoiceSubCommand SubCommand
        {
            get { return _subCommand; }
            set { _subCommand = value; }
        }

        public char DtmfValue
        {
            get { return (char)_dtmfValue; }
            set
            {
                // Accepts only 0-9, * and #; the character is stored as its ASCII byte, so '5'
                // becomes 0x35.
                if (value == '#' || value == '*' || (value >= '0' && value <= '9'))
                    this._dtmfValue = (byte)value;
                else
                    throw new Exception("trying to set dtmf char which is not valid");
            }
        }

        public override void ToStream(Stream stream)
        {
            base.ToStream(stream);

            stream.WriteByte((byte)_subCommand);

            // If DTMF is chosen and DtmfValue was never set, the field's default value 0 is
            // written.
            if (_subCommand == VoiceSubCommand.DTMF)
                stream.WriteByte(_dtmfValue);
        }

        public override void Parse(byte[] data, ref int byteIndex)
        {
            base.Parse(data, ref byteIndex);
            // Any byte is cast to the enum, including values that VoiceSubCommand does not name.
            _subCommand = (VoiceSubCommand)data[byteIndex++];

            if (_subCommand == VoiceSubCommand.DTMF)
                _dtmfValue = data[byteIndex++];
        }

        public override string ToString()
        {
            if (_subCommand == VoiceSubCommand.DTMF)
                return string.Format("GSM voice command {0} dtmf {1} ", _subCommand, DtmfValue);
            else
                return string.Format("GSM voice command {0}", _subCommand);
        }

    }
}
