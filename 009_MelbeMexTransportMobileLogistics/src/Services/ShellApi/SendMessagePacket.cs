using System;
using System.IO;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.Mobile.Logistics.Services.ShellApi
{
    /// <summary>
    /// Carries one text message, written and read with the same 18 argument.
    /// </summary>
    public class SendMessagePacket : SegmentLayer
    {
        private string _message;

        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        /// <summary>
        /// The message starts empty, so GetBytes has a string to write even if Message is never
        /// set.
        /// </summary>
        public SendMessagePacket()
        {
            Version = 1;
            Type = (int)ShellApiCommandTypes.SendMessage;
            _message = string.Empty;
        }

        /// <summary>
        /// Rebuilds the packet from a parsed segment. It throws if the segment is of another type.
        /// The Version is kept from the segment.
        /// </summary>
        public SendMessagePacket(SegmentLayer segment)
        {
            if (segment.Type != (int)ShellApiCommandTypes.SendMessage)
            {
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", ShellApiCommandTypes.SendMessage, segment.Type));
            }
            Version = segment.Version;
            Type = (int)ShellApiCommandTypes.SendMessage;
            _message = string.Empty;
            Data = segment.Data;
            DecodeData();
        }

        /// <summary>
        /// Implementors should override this method to write their input data into
        /// byte array prior to sending. The result will be placed in the Data/Payload
        /// </summary>
        public override byte[] GetBytes()
        {
            var strm = new MemoryStream();
            WriteString(strm, _message, 18);

            Data = strm.ToArray();
            strm.Close();
            return base.GetBytes();
        }

        /// <summary>
        /// Implementors should override this to decode output data from sys
        /// </summary>
        public override int Decode(byte[] payload)
        {
            // The base class fills Data first. DecodeData reads only from Data.
            int retValue = base.Decode(payload);
            DecodeData();
            return retValue;
        }

        private void DecodeData()
        {
            int startIndex = 0;
            _message = ReadString(Data, ref startIndex, 18);
        }
    }
}
