/*
 * Carries a data-usage report: a timestamp, four 32-bit counters and a SIM slot number. ToStream
 * writes them after the base packet fields, and Parse reads them back in the same order, so the
 * two methods must change together.
 */
using System;
using System.IO;
using log4net;


namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol
    {
    public class CE_DATA_USAGE : BaseStructData
        {
        private int _incomingDataUsage;
        private int _outGoingDataUsage;
        private DateTime _date;
        private int _iapExecTimeDelay;
        private int _idleThreadExeCntr;
        private int _simCardSlot;

        public int IncomingDataUsage
            {
            get { return _incomingDataUsage; }
            set { _incomingDataUsage = value; }
            }

        public int OutGoingDataUsage
            {
            get { return _outGoingDataUsage; }
            set { _outGoingDataUsage = value; }
            }

        public int SimCardSlot
            {
            get { return _simCardSlot; }
            set { _simCardSlot = value; }
            }


        public DateTime Date
            {
            get { return _date; }
            set { _date = value; }
            }

        public int IapExecTimeDelay
            {
            get { return _iapExecTimeDelay; }
            set { _iapExecTimeDelay = value; }
            }

        public int IdleThreadExeCntr
            {
            get { return _idleThreadExeCntr; }
            set { _idleThreadExeCntr = value; }
            }

    
        private ILog _log = log4net.LogManager.GetLogger(typeof(CE_DATA_USAGE));

        public CE_DATA_USAGE()
            : base(CEPrivateMessageType.CE_DATA_USAGE)
            {
            }

        public override void ToStream(Stream stream)
            {
            base.ToStream(stream);
            // The year goes out as a one-byte offset from 2000, so 2024 is sent as 24. Only years
            // 2000 to 2255 survive the round trip.
            int year = _date.Year - 2000;
            stream.WriteByte((byte)year);
            stream.WriteByte((byte)_date.Month);
            stream.WriteByte((byte)_date.Day);
            stream.WriteByte((byte)_date.Hour);
            stream.WriteByte((byte)_date.Minute);
            stream.WriteByte((byte)_date.Second);

            // Outgoing is written before incoming, and Parse reads them in this same order. Each
            // counter is four big-endian bytes sent through the checksum-tracking writers.
            WriteBigEndian(stream, _outGoingDataUsage);
            WriteBigEndian(stream, _incomingDataUsage);

            WriteBigEndian(stream, _iapExecTimeDelay);
            WriteBigEndian(stream, _idleThreadExeCntr);

            // Only the low 8 bits of the slot number are sent.
            stream.WriteByte((byte) _simCardSlot);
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
            // Builds a DateTime of unspecified kind. Impossible values such as month 0 make the
            // constructor throw ArgumentOutOfRangeException, with byteIndex already past the six
            // date bytes.
            _date = new DateTime(year, month, day, hour, minutes, seconds);

            ReadBigEndian(data, ref byteIndex, ref _outGoingDataUsage);
            ReadBigEndian(data, ref byteIndex, ref _incomingDataUsage);
            ReadBigEndian(data, ref byteIndex, ref _iapExecTimeDelay);
            ReadBigEndian(data, ref byteIndex, ref _idleThreadExeCntr);
            _simCardSlot = data[byteIndex++];
            }

        public override string ToString()
            {
           // The date is shown as HH:mm:ss dd/MM/yy, and the counters as plain numbers.
           return string.Format("DataUsage in:{0}, out:{1}, date:{2}, IAPExecTimeDelay:{3}, idleThreadExe_Cntr:{4}, simCardSlot:{5}",
                                _incomingDataUsage, _outGoingDataUsage, _date.ToString("HH:mm:ss dd/MM/yy"), _iapExecTimeDelay, _idleThreadExeCntr, _simCardSlot);
            }
        }
    }
