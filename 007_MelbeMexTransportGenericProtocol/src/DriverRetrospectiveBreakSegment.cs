/*
 * Carries a retrospective break for one driver: the break's start and end times plus odometer,
 * fuel, GPS and device times, position, speed and heading. Fields are set through properties on a
 * new version-2 instance. GetBytes serialises them into Data in a fixed order before the base
 * class produces the output. Decode and the SegmentLayer constructor read Data back in the same
 * order. Writer and reader must keep that order identical, because each read only moves byteIndex
 * past the previous field.
 */
using System;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Fatigue
{
	/// <summary>
	/// A Common Segment of type 65. Identifies a Retrospective Break. 
	/// </summary>
	public class DriverRetrospectiveBreakSegment : SegmentLayer
	{
        private int _fleet;
        private int _vehicle;
		private int _driver;
		private DateTime _startBreak;
		private DateTime _endBreak;
		private int _odometer;
		private int _totalFuel;
		private DateTime _gpsTime;
		private DateTime _deviceTime;
		private double _latitude;
		private double _longitude;
		private int _speed;
		private int _heading;
        /// <summary>
        /// Stored as one byte to match its single-byte form in the payload; the BreakType property
        /// casts it to and from the enum.
        /// </summary>
        private byte _breakType;	

        public int Fleet
        {
            get { return _fleet; }
            set { _fleet = value; }
        }

        public int Vehicle
        {
            get { return _vehicle; }
            set { _vehicle = value; }
        }
        
        /// <summary>
		/// The id of the driver.
		/// </summary>
		public int Driver
		{
			get { return _driver; }
			set { _driver = value; }
		}

		/// <summary>
		/// Time when the retrospective break started.
		/// </summary>
		public DateTime StartBreak
		{
            get { return _startBreak; }
            set { _startBreak = value; }
		}

		/// <summary>
		/// Time when the retrospective break ended.
		/// </summary>
		public DateTime EndBreak
		{
            get { return _endBreak; }
            set { _endBreak = value; }
		}

		/// <summary>
		/// Odometer in metres
		/// </summary>
		public int Odometer
		{
            get { return _odometer; }
            set { _odometer = value; }
		}


		/// <summary>
		/// Total fuel in ml
		/// </summary>
		public int TotalFuel
		{
            get { return _totalFuel; }
            set { _totalFuel = value; }
		}

		/// <summary>
		/// The gps time
		/// </summary>
		public DateTime GpsTime
		{
            get { return _gpsTime; }
            set { _gpsTime = value; }
		}

		/// <summary>
		/// Time according to the device
		/// </summary>
		public DateTime DeviceTime
		{
            get { return _deviceTime; }
            set { _deviceTime = value; }
		}

		/// <summary>
		/// The latitude of the device
		/// </summary>
		public double Latitude
		{
            get { return _latitude; }
            set { _latitude = value; }
		}

		/// <summary>
		/// The longitude of the device
		/// </summary>
		public double Longitude
		{
            get { return _longitude; }
            set { _longitude = value; }
		}

		/// <summary>
		/// Speed of device in m/h
		/// </summary>
		public int Speed
		{
            get { return _speed; }
            set { _speed = value; }
		}

		/// <summary>
		/// Heading of device in 1/10 degrees
		/// </summary>
		public int Heading
		{
            // Stored and sent as a whole number of tenths, so a heading of 270.5 degrees is set as
            // 2705.
            get { return _heading; }
            set { _heading = value; }
		}

        public BreakType BreakType
        {
            get { return (BreakType) _breakType; }
            set { _breakType = (byte) value; }
        }

        public DriverRetrospectiveBreakSegment()
        {
            this.Version = 2;
            this.Type = (byte)FatigueSegmentTypes.DriverRetrospectiveBreak;
        }

        /// <summary>
        /// Turns a generic segment into this type and throws if its Type differs. Version is copied
        /// before DecodeData runs, so the break-type byte is read only when the source version
        /// includes it.
        /// </summary>
        public DriverRetrospectiveBreakSegment(SegmentLayer segment)
        {
            if (segment.Type != (byte)FatigueSegmentTypes.DriverRetrospectiveBreak)
            {
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", FatigueSegmentTypes.DriverRetrospectiveBreak, segment.Type));
            }
            this.Version = segment.Version;
            this.Type = (byte)FatigueSegmentTypes.DriverRetrospectiveBreak;
            this.Data = segment.Data;
            DecodeData();
        }

        public override byte[] GetBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                Write4ByteInteger(stream, _fleet);
                Write4ByteInteger(stream, _vehicle);
                Write4ByteInteger(stream, _driver);
                WriteDateTime(stream, _startBreak);
                WriteDateTime(stream, _endBreak);
                Write4ByteInteger(stream, _odometer);
                Write4ByteInteger(stream, _totalFuel);
                WriteDateTime(stream, _gpsTime);
                WriteDateTime(stream, _deviceTime);
                // Latitude and longitude use the coordinate helpers rather than the integer ones.
                // They must be read back with ReadCoordinate in the same order: latitude first,
                // then longitude.
                WriteCoordinate(stream, _latitude);
                WriteCoordinate(stream, _longitude);
                Write4ByteInteger(stream, _speed);
                Write4ByteInteger(stream, _heading);
                // Only payloads of version 2 or later carry the trailing break-type byte; a
                // version-1 payload stops after the heading.
                if (Version >= 2)
                {
                    stream.WriteByte(_breakType);                    
                }

                // Data is replaced with the freshly written fields before the base call, so the
                // base class works from the current values.
                this.Data = stream.ToArray();
                stream.Close();

                return base.GetBytes();
            }
        }

        public override int Decode(byte[] payload)
        {
            // The base decode runs first because DecodeData depends on the Data and Version it
            // fills; the base length is returned as is.
            int length = base.Decode(payload);
            DecodeData();
            return length;
        }

        private void DecodeData()
        {
            // Reading starts at offset 0 of Data, and each helper moves byteIndex past what it
            // consumed, so the reads must follow the write order exactly.
            int byteIndex = 0;

            _fleet = Read4ByteInteger(Data, ref byteIndex);
            _vehicle = Read4ByteInteger(Data, ref byteIndex);
            _driver = Read4ByteInteger(Data, ref byteIndex);
            _startBreak = ReadDateTime(Data, ref byteIndex);
            _endBreak = ReadDateTime(Data, ref byteIndex);
            _odometer = Read4ByteInteger(Data, ref byteIndex);
            _totalFuel = Read4ByteInteger(Data, ref byteIndex);
            _gpsTime = ReadDateTime(Data, ref byteIndex);
            _deviceTime = ReadDateTime(Data, ref byteIndex);
            _latitude = ReadCoordinate(Data, ref byteIndex);
            _longitude = ReadCoordinate(Data, ref byteIndex);
            _speed = Read4ByteInteger(Data, ref byteIndex);
            _heading = Read4ByteInteger(Data, ref byteIndex);
            if (Version >= 2)
            {
                // This read is skipped for version 1, which leaves _breakType at its current value
                // (0 on a new instance).
                _breakType = Data[byteIndex++];                
            }
        }
	}
}
