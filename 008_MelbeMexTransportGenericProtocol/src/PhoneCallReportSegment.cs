/*
 * Holds a phone call report (call type, CallTime value, phone number, SIM card number and, from
 * version 2, an SMS message) and converts it to and from the segment's Data bytes. GetBytes writes
 * the fields in a fixed order that DecodeData reads back from the start of Data; both leave out
 * the message at version 1. New segments use version 2, while the copy constructor and Decode take
 * the version from the incoming data.
 */
using System;
using System.Text;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics
{
    public class PhoneCallReportSegment : SegmentLayer
    {
        /// <summary>
        /// The call type is stored as one byte, so only enum values from 0 to 255 survive a round
        /// trip. Decoding casts any byte to the enum, even one that names no defined member.
        /// </summary>
        public PhoneCallTypes PhoneCallType
        {
            get
            {
                return _phoneCallType;
            }
            set
            {
                _phoneCallType = value;
            }
        }
        private PhoneCallTypes _phoneCallType;

        public int CallTime
        {
            get
            {
                return _callTime;
            }
            set
            {
                _callTime = value;
            }
        }
        private int _callTime;

        public string PhoneNumber
        {
            get
            {
                return _phoneNumber;
            }
            set
            {
                _phoneNumber = value;
            }
        }
        private string _phoneNumber;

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
        private string _simCardNumber;

        public string SmsMessage
        {
            get
            {
                return _smsMessage;
            }
            set
            {
                _smsMessage = value;
            }
        }
        private string _smsMessage;

        public PhoneCallReportSegment()
        {
            Version = 2;
            Type = (byte)LogisticsSegmentTypes.PhoneCallReport;
        }

        /// <summary>
        /// Throws unless the source segment is a phone call report. The source's Version then
        /// decides whether DecodeData reads an SMS message.
        /// </summary>
        public PhoneCallReportSegment(SegmentLayer segment)
        {
            if (segment.Type != (byte)LogisticsSegmentTypes.PhoneCallReport)
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", LogisticsSegmentTypes.PhoneCallReport, segment.Type));

            Version = segment.Version;
            Type = (byte)LogisticsSegmentTypes.PhoneCallReport;
            Data = segment.Data;
            DecodeData();
        }

        public override byte[] GetBytes()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                ms.WriteByte((byte)_phoneCallType);
                BaseLayer.Write2ByteInteger(ms, _callTime);
                BaseLayer.WriteString(ms, _phoneNumber, (byte)18);
                BaseLayer.WriteString(ms, _simCardNumber, (byte)18);
                // A version 1 segment leaves out the SMS text, so a SmsMessage set on such a
                // segment is not sent.
                if (Version >= 2)
                {
                    BaseLayer.WriteString(ms, _smsMessage, (byte)18);
                }
                Data = ms.ToArray();
                ms.Close();

                return base.GetBytes();
            }
        }

        /// <summary>
        /// Decodes the payload into the Data property
        /// </summary>
        /// <param name="payload">written by GetBytes</param>
        /// <returns>Number of bytes consumed</returns>
        public override int Decode(byte[] payload)
        {
            // The returned count comes from the base Decode, while DecodeData parses Data from its
            // own start.
            int payloadOffset = base.Decode(payload);
            DecodeData();

            return payloadOffset;
        }

        private void DecodeData()
        {
            int payloadOffset = 0;
            _phoneCallType = (PhoneCallTypes)Data[payloadOffset++];
            _callTime = BaseLayer.Read2ByteInteger(Data, ref payloadOffset);
            _phoneNumber = BaseLayer.ReadString(Data, ref payloadOffset, (byte)18);
            _simCardNumber = BaseLayer.ReadString(Data, ref payloadOffset, (byte)18);
            // At version 1, SmsMessage is not read and keeps its earlier value, which is null on a
            // segment made by the copy constructor.
            if (Version >= 2)
            {
                _smsMessage = BaseLayer.ReadString(Data, ref payloadOffset, (byte)18);
            }
        }
    }
}
