/*
 * Holds the position, driver and trip counters of a logistics header segment and converts them to
 * and from the segment's Data bytes. GetBytes writes the fields in a fixed order and then returns
 * the result of the base GetBytes. The copy constructor and Decode both end in DecodeData, which
 * reads that order back from the start of Data. Version decides how much DecodeData reads: how
 * wide the device timer is, and whether the odometer, fuel and manual-odometer fields are present.
 */
using System;
using System.Text;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics
{
    public class LogisticsHeaderSegment : SegmentLayer
    {
        public int Fleet
        {
            get
            {
                return _fleet;
            }
            set
            {
                _fleet = value;
            }
        }
        private int _fleet;
        public int Vehicle
        {
            get
            {
                return _vehicle;
            }
            set
            {
                _vehicle = value;
            }
        }
        private int _vehicle;

        public int DriverId
        {
            get
            {
                return _driverId;
            }
            set
            {
                _driverId = value;
            }
        }
        private int _driverId;

        public double Latitude
        {
            get
            {
                return _latitude;
            }
            set
            {
                _latitude = value;
            }
        }
        private double _latitude;

        public double Longitude
        {
            get
            {
                return _longitude;
            }
            set
            {
                _longitude = value;
            }
        }
        private double _longitude;

        public DateTime GpsTime
        {
            get
            {
                return _gpsTime;
            }
            set
            {
                _gpsTime = value;
            }
        }
        private DateTime _gpsTime;

        /// <summary>
        /// Speed travels as a single byte: GetBytes keeps only its low eight bits, so a decoded
        /// speed is always 0 to 255, and a speed of 300 comes back as 44.
        /// </summary>
        public int Speed
        {
            get
            {
                return _speed;
            }
            set
            {
                _speed = value;
            }
        }
        private int _speed;

        public int Heading
        {
            get
            {
                return _heading;
            }
            set
            {
                _heading = value;
            }
        }
        private int _heading;

        public int DeviceTimer
        {
            get
            {
                return _deviceTimer;
            }
            set
            {
                _deviceTimer = value;
            }
        }
        private int _deviceTimer;

        /// <summary>
        /// DeviceTime is worked out, not stored: it is the GPS fix time plus DeviceTimer seconds,
        /// so GpsTime 10:00:00 with DeviceTimer 90 gives 10:01:30. While GpsTime still holds
        /// DateTime.MinValue, it returns the current UTC time instead, so two reads can differ.
        /// </summary>
        public DateTime DeviceTime
        {
            get
            {
                if (_gpsTime != DateTime.MinValue) return _gpsTime.AddSeconds(_deviceTimer);
                return DateTime.UtcNow;
            }
        }

        public int ECMOdometer
        {
            get
            {
                return _ecmOdometer;
            }
            set
            {
                _ecmOdometer = value;
            }
        }
        private int _ecmOdometer;

        public int GPSOdometer
        {
            get
            {
                return _gpsOdometer;
            }
            set
            {
                _gpsOdometer = value;
            }
        }
        private int _gpsOdometer;

        public int TotalFuel
        {
            get
            {
                return _totalFuel;
            }
            set
            {
                _totalFuel = value;
            }
        }
        private int _totalFuel;

        public bool ManualOdo
        {
            get
            {
                return _manualOdo;
            }
            set
            {
                _manualOdo = value;
            }
        }
        private bool _manualOdo;

        /// <summary>
        /// A new segment starts at version 4, the newest layout DecodeData reads, with Type set to
        /// the header code.
        /// </summary>
        public LogisticsHeaderSegment()
        {
            Version = 4;
            Type = (byte)LogisticsSegmentTypes.LogisticsHeader;
        }

        /// <summary>
        /// Builds a typed header from a generic segment. Any other Type throws. Otherwise the
        /// source's Version and Data are taken over and parsed, so the layout that is read follows
        /// the source's version.
        /// </summary>
        public LogisticsHeaderSegment(SegmentLayer segment)
        {
            if (segment.Type != (byte)LogisticsSegmentTypes.LogisticsHeader)
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", LogisticsSegmentTypes.LogisticsHeader, segment.Type));
            Version = segment.Version;
            Type = (byte)LogisticsSegmentTypes.LogisticsHeader;
            Data = segment.Data;
            DecodeData();
        }

        /// <summary>
        /// The field order and widths here must match DecodeData exactly; changing one side
        /// misreads every field after the change.
        /// </summary>
        public override byte[] GetBytes()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                BaseLayer.Write4ByteInteger(ms, _fleet);
                BaseLayer.Write4ByteInteger(ms, _vehicle);
                BaseLayer.Write4ByteInteger(ms, _driverId);
                BaseLayer.WriteCoordinate(ms, _latitude);
                BaseLayer.WriteCoordinate(ms, _longitude);
                BaseLayer.WriteDateTime(ms, _gpsTime);
                ms.WriteByte((byte)_speed);
                BaseLayer.Write2ByteInteger(ms, _heading);
                // GetBytes always writes the four-byte timer and the version 3 and 4 fields, so it
                // marks the segment version 4 whatever version it was decoded from.
                BaseLayer.Write4ByteInteger(ms, _deviceTimer);
                BaseLayer.Write4ByteInteger(ms, _ecmOdometer);
                BaseLayer.Write4ByteInteger(ms, _gpsOdometer);
                BaseLayer.Write4ByteInteger(ms, _totalFuel);
                BaseLayer.WriteBool(ms, _manualOdo);
                // Data is replaced on every call, so a decoded segment has its stored payload
                // rebuilt from the current field values.
                Data = ms.ToArray();
                Version = 4;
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
            // The returned count comes from the base Decode. DecodeData then parses Data from
            // offset zero, not from that count.
            int payloadOffset = base.Decode(payload);
            DecodeData();

            return payloadOffset;
        }

        private void DecodeData()
        {
            // Each read takes payloadOffset by reference, and the next field starts where the last
            // one ended.
            int payloadOffset = 0;
            _fleet = BaseLayer.Read4ByteInteger(Data, ref payloadOffset);
            _vehicle = BaseLayer.Read4ByteInteger(Data, ref payloadOffset);
            _driverId = BaseLayer.Read4ByteInteger(Data, ref payloadOffset);
            _latitude = BaseLayer.ReadCoordinate(Data, ref payloadOffset);
            _longitude = BaseLayer.ReadCoordinate(Data, ref payloadOffset);
            _gpsTime = BaseLayer.ReadDateTime(Data, ref payloadOffset);
            _speed = Data[payloadOffset++];
            _heading = BaseLayer.Read2ByteInteger(Data, ref payloadOffset);

            // changed from a 2 byte to a 4 byte int - 10-oct-08
            if (Version == 1)
                _deviceTimer = BaseLayer.Read2ByteInteger(Data, ref payloadOffset);
            else
                _deviceTimer = BaseLayer.Read4ByteInteger(Data, ref payloadOffset);
            // A version 1 or 2 payload ends after the timer. The odometer and fuel fields are then
            // not read and keep their earlier values, which are zero on a segment made by the copy
            // constructor.
            if (Version >= 3)
            {
                _ecmOdometer = BaseLayer.Read4ByteInteger(Data, ref payloadOffset);
                _gpsOdometer = BaseLayer.Read4ByteInteger(Data, ref payloadOffset);
                _totalFuel = BaseLayer.Read4ByteInteger(Data, ref payloadOffset);
            }
            // Below version 4, ManualOdo is likewise left unchanged.
            if (Version >= 4)
            {
                _manualOdo = BaseLayer.ReadBool(Data, ref payloadOffset);
            }
        }
    }
}
