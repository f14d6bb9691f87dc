/*
 * Carries the SMS state sent to registered clients, which is an unread flag plus a summary string,
 * as a ShellApi segment of type SMSState. Its payload is a bool followed by a string written with
 * a length argument of 18, and encoding and decoding must keep that order. The segment constructor
 * rejects segments of any other type. It then takes over the segment's Version and Data and
 * decodes them straight away.
 */
using System;
using System.IO;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.Mobile.Logistics.Services.ShellApi
{
    public class SMSStatePacket : SegmentLayer
    {
        private string _smsSummary;
        private bool _hasUnread;

        public string SmsSummary
        {
            get { return _smsSummary; }
            set { _smsSummary = value; }
        }

        public bool HasUnread
        {
            get { return _hasUnread; }
            set { _hasUnread = value; }
        }

        public SMSStatePacket()
        {
            Version = 1;
            Type = (int)ShellApiCommandTypes.SMSState;
        }

        public SMSStatePacket(SegmentLayer segment)
        {
            // The Type check happens before anything is copied, so a mismatched segment never
            // yields a half-built packet.
            if (segment.Type != (int)ShellApiCommandTypes.SMSState)
            {
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", ShellApiCommandTypes.SMSState, segment.Type));
            }
            Version = segment.Version;
            Type = (int)ShellApiCommandTypes.SMSState;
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
            // The field order here must match DecodeData: the flag goes first, then the summary.
            WriteBool(strm, _hasUnread);
            WriteString(strm, _smsSummary, 18);

            // The payload is stored in Data before delegating to base.GetBytes for the final byte
            // array.
            Data = strm.ToArray();
            strm.Close();
            return base.GetBytes();
        }

        /// <summary>
        /// Implementors should override this to decode output data from sys
        /// </summary>
        public override int Decode(byte[] payload)
        {
            // The base decode runs first because DecodeData reads the Data it fills in.
            int retValue = base.Decode(payload);
            DecodeData();
            return retValue;
        }

        private void DecodeData()
        {
            // Each Read call advances startIndex by ref, so the summary is read from just past the
            // flag.
            int startIndex = 0;
            _hasUnread = ReadBool(Data, ref startIndex);
            _smsSummary = ReadString(Data, ref startIndex, 18);

        }
    }

}
