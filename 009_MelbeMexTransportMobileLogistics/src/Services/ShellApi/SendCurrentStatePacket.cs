/*
 * Carries a RequestedState and a string value as a ShellApi segment of type SendState. Clients use
 * it to push a state such as an MDT job state into the service. The payload is the state written
 * with WriteMoreFlag followed by the value string written with a length argument of 18. DecodeData
 * reads the two back in the same order. Both constructors start Value as empty rather than null.
 */
using System;
using System.IO;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.Mobile.Logistics.Services.ShellApi
{
    public class SendCurrentStatePacket : SegmentLayer
    {
        private RequestedState _state;
        private string _value;

        /// <summary>
        /// Request state
        /// </summary>
        public RequestedState State
        {
            get { return _state; }
            set { _state = value; }
        }

        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public SendCurrentStatePacket()
        {
            Version = 1;
            Type = (int)ShellApiCommandTypes.SendState;
            // Value starts empty rather than null until a caller sets it.
            _value = string.Empty;
        }

        public SendCurrentStatePacket(SegmentLayer segment)
        {
            if (segment.Type != (int)ShellApiCommandTypes.SendState)
            {
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", ShellApiCommandTypes.SendState, segment.Type));
            }
            Version = segment.Version;
            Type = (int)ShellApiCommandTypes.SendState;
            // The empty default is replaced by DecodeData on the next lines whenever the payload
            // holds a string.
            _value = string.Empty;
            Data = segment.Data;
            DecodeData();

        }

        /// <summary>
        /// Implementors should override this method to write their input data into
        /// byte array prior to sending. The result will be placed in the Data/Payload
        /// </summary>
        public override byte[] GetBytes()
        {
            // The using block disposes the stream only after base.GetBytes has returned the framed
            // packet.
            using (var strm = new MemoryStream())
            {
                WriteMoreFlag(strm, (int)_state);
                WriteString(strm, _value, 18);

                Data = strm.ToArray();
                return base.GetBytes();
            }
        }

        /// <summary>
        /// Implementors should override this to decode output data from sys
        /// </summary>
        public override int Decode(byte[] payload)
        {
            int retValue = base.Decode(payload);
            DecodeData();
            return retValue;
        }

        private void DecodeData()
        {
            int startIndex = 0;
            _state = (RequestedState)ReadMoreFlag(Data, ref startIndex);
            _value = ReadString(Data, ref startIndex, 18);
        }
    }
}
