/*
 * Carries an event for a driver going on or coming off a break, as a segment payload. A new
 * instance starts at version 2, and its fields are filled through setters. GetBytes writes the
 * fields into Data in a fixed order and then returns the base class result. Decode and the
 * SegmentLayer constructor read Data back in that same order. The version decides whether the
 * trailing break-type byte is present, so writer and reader must agree on it.
 */
using System;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Fatigue
{
	/// <summary>
	/// A Common Segment of type 52. Signals the start or end of a break.
	/// </summary>
	public class DriverOnBreakSegment : SegmentLayer
	{
        private int _fleet;
        private int _vehicle;
		private int _driver;
		private bool _onBreak;
		private DateTime _breakTime;
        /// <summary>
        /// Kept as a raw byte because it is written and read as a single byte; the BreakType
        /// property casts it to and from the enum.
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
		/// True if a driver has gone on a break, false if a driver has come off a break.
		/// </summary>
		public bool OnBreak
		{
			get { return _onBreak; }
			set { _onBreak = value; }
		}

		/// <summary>
		/// Time of the break event.
		/// </summary>
		public DateTime BreakTime
		{
            get { return _breakTime; }
            set { _breakTime = value; }
		}

        public BreakType BreakType
        {
            get { return (BreakType) _breakType; }
            set { _breakType = (byte) value; }
        }

		/// <summary>
		/// Initializes a new instance of the <see cref="DriverOnBreakSegment"/> class.
		/// </summary>
        public DriverOnBreakSegment()
        {
            this.Version = 2;
            this.Type = (byte)FatigueSegmentTypes.DriverOnBreak;
        }

        /// <summary>
        /// Rebuilds a typed segment from a generic one and throws for any other segment type. The
        /// version is copied from the source, so DecodeData knows whether the break-type byte is
        /// present.
        /// </summary>
        public DriverOnBreakSegment(SegmentLayer segment)
        {
            if (segment.Type != (byte)FatigueSegmentTypes.DriverOnBreak)
            {
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", FatigueSegmentTypes.DriverOnBreak, segment.Type));
            }
            this.Version = segment.Version;
            this.Type = (byte)FatigueSegmentTypes.DriverOnBreak;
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
                WriteBool(stream, _onBreak);
                WriteDateTime(stream, _breakTime);
                // Version 1 payloads end after the break time, so the break-type byte is added
                // only from version 2 on.
                if (Version >= 2)
                {
                    stream.WriteByte(_breakType);
                }
                this.Data = stream.ToArray();
                stream.Close();

                return base.GetBytes();
            }
        }

        public override int Decode(byte[] payload)
        {
            // DecodeData reads Data and Version, so it has to run after the base decode; the
            // length from the base is returned unchanged.
            int length = base.Decode(payload);
            DecodeData();
            return length;
        }

        private void DecodeData()
        {
            int byteIndex = 0;

            _fleet = Read4ByteInteger(Data, ref byteIndex);
            _vehicle = Read4ByteInteger(Data, ref byteIndex);
            _driver = Read4ByteInteger(Data, ref byteIndex);
            _onBreak = ReadBool(Data, ref byteIndex);
            _breakTime = ReadDateTime(Data, ref byteIndex);
            if (Version >= 2)
            {
                // For a version-1 segment this read is skipped, and _breakType keeps its current
                // value, which is 0 on a fresh instance.
                _breakType = Data[byteIndex++]; 
            }
        }
	}
}
