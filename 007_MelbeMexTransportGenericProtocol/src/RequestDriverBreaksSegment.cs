/*
 * Carries a request for a driver's breaks, identified by fleet, vehicle and driver IDs. GetBytes
 * writes the three values into Data. Decode and the SegmentLayer constructor read them back in the
 * same order: fleet, vehicle, driver.
 */
using System;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Fatigue
{
	/// <summary>
	/// A Common Segment of type 51. Identifies a request for a driver's breaks.
	/// </summary>
	public class RequestDriverBreaksSegment : SegmentLayer
	{
		#region Members

        private int _fleet;
        private int _vehicle;
		private int _driver;

        #endregion

		#region Properties

		/// <summary>
		/// Gets the fleet the driver/vehicle belongs to.
		/// </summary>
		public int Fleet
		{
			get { return _fleet; }
			set { _fleet = value; }
		}

		/// <summary>
		/// Gets the vehicle the driver is driving.
		/// </summary>
		public int Vehicle
		{
			get { return _vehicle; }
			set { _vehicle = value; }
		}

		/// <summary>
		/// Gets the driver the breaks have been requested.
		/// </summary>
		public int Driver
		{
			get { return _driver;}
			set { _driver = value;}
		}

        #endregion

        public RequestDriverBreaksSegment()
        {
            // New requests are built at version 1, and the payload layout does not change with
            // Version.
            Version = 1;
            Type = (byte) FatigueSegmentTypes.RequestDriverBreaks;
        }

        /// <summary>
        /// Throws if given any segment type other than a breaks request. Otherwise it copies
        /// Version and Data and decodes at once, so the properties are filled when construction
        /// ends.
        /// </summary>
        public RequestDriverBreaksSegment(SegmentLayer segment)
		{
			if (segment.Type != (byte) FatigueSegmentTypes.RequestDriverBreaks)
			{
				throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", FatigueSegmentTypes.RequestDriverBreaks, segment.Type));
			}
			Version = segment.Version;
			Type = (byte) FatigueSegmentTypes.RequestDriverBreaks;
			Data = segment.Data;			
            DecodeData();
		}

        public override byte[] GetBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                Write4ByteInteger(stream, _fleet);
                Write4ByteInteger(stream, _vehicle);
                Write4ByteInteger(stream, _driver);
                // Data is replaced with just these three integers before base.GetBytes runs.
                Data = stream.ToArray();
                stream.Close();

                return base.GetBytes();
            }
        }

        public override int Decode(byte[] payload)
        {
            int length = base.Decode(payload);
            DecodeData();
            return length;
        }

        private void DecodeData()
        {
            // Reading starts at the beginning of Data and stops after three values, so any
            // trailing bytes are ignored.
            int byteIndex = 0;

            _fleet = Read4ByteInteger(Data, ref byteIndex);
            _vehicle = Read4ByteInteger(Data, ref byteIndex);
            _driver = Read4ByteInteger(Data, ref byteIndex);
        }
	}
}
