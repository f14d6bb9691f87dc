/*
 * Carries a six-byte date and time after the base packet fields, with the year sent as an offset
 * from 2000. It derives from PrivatePacket directly, so none of the checksum-tracking writers
 * apply.
 */
using System;
using System.IO;
using MelbeMex.Sys.IO.Nec;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol
    {
    public class CE_GET_LOCAL_TIME : PrivatePacket
        {
        private DateTime _dateTime;
        private ILog _log = log4net.LogManager.GetLogger(typeof(CE_GET_LOCAL_TIME));

        public CE_GET_LOCAL_TIME()
            : base((byte)NECPrivateMessageType.NEC_GET_LOCAL_TIME)
            {
            }

        public DateTime UtcDateTime
            {
            get { return _dateTime; }
            set { _dateTime = value; }
            }

        public override void ToStream(Stream stream)
            {
            base.ToStream(stream);
            // Fields are written as stored in UtcDateTime, with no conversion to UTC first.
            int year = _dateTime.Year - 2000;
            stream.WriteByte((byte)year);
            stream.WriteByte((byte)_dateTime.Month);
            stream.WriteByte((byte)_dateTime.Day);
            stream.WriteByte((byte)_dateTime.Hour);
            stream.WriteByte((byte)_dateTime.Minute);
            stream.WriteByte((byte)_dateTime.Second);
            }

        public override void Parse(byte[] data, ref int byteIndex)
            {
            base.Parse(data, ref byteIndex);
            int year = 2000 + data[byteIndex++];
            int month = data[byteIndex++];
            int day = data[byteIndex++];
            int hour = data[byteIndex++];
            int minutes = data[byteIndex++];
            int seconds = data[byteIndex++];
            try
                {
                // Parsed values are marked as UTC. An out-of-range field throws, which is logged
                // and then passed on to the caller.
                _dateTime = new DateTime(year, month, day, hour, minutes, seconds, DateTimeKind.Utc);
                }
            catch(Exception ex)
                {
                _log.ErrorFormat("can't parse NEC DateTime. {0}",ex.Message);
                throw ex;
                }
            }

        public override string ToString()
            {
            // Shows the time converted to the machine's local zone, so the logged text can differ
            // from the bytes on the wire.
            return String.Format("GetLocalTime {0}", _dateTime.ToLocalTime().ToString());
            }
        }
    }
