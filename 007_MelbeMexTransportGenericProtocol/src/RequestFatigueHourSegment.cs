using System;
using System.IO;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.GenericProtocol.Fatigue
{
	/// <summary>
	/// Request for classified work hours; version 2 adds a one-byte day count after the fleet,
	/// vehicle and driver integers.
	/// </summary>
	public class RequestFatigueHourSegment : SegmentLayer
	{
		#region Constructor
        public RequestFatigueHourSegment()
            : base()
        {
            // New requests are always built as version 2, so GetBytes always writes the day count.
            Version = 2;
            Type = (byte)FatigueSegmentTypes.RequestFatigueHour;
        }

        /// <summary>
        /// The version is taken from the incoming segment so that DecodeData reads the layout the
        /// sender used.
        /// </summary>
        public RequestFatigueHourSegment(SegmentLayer segment)
        {
            if (segment.Type != (byte)FatigueSegmentTypes.RequestFatigueHour)
                throw new Exception(String.Format("Can only create a segment of type {0}, not {1}",
                    FatigueSegmentTypes.RequestFatigueHour, segment.Type));

            Version = segment.Version;
            Type = (byte)FatigueSegmentTypes.RequestFatigueHour;

            Data = segment.Data;
			DecodeData();
		}
		#endregion

        #region Property
        private int _fleet;
        /// <summary>
        /// Fleet
        /// </summary>
        public int Fleet
        {
            get { return _fleet; }
            set
            {
                _fleet = value;
            }
        }

        private int _vehicle;
        /// <summary>
        /// Vehicle
        /// </summary>
        public int Vehicle
        {
            get { return _vehicle; }
            set
            {
                _vehicle = value;
            }
        }

        private int _driver;
        /// <summary>
        /// Driver
        /// </summary>
        public int Driver
        {
            get { return _driver; }
            set
            {
                _driver = value;
            }
        }

        private byte _numOfDays;
        /// <summary>
        /// A single byte on the wire, so the range is 0 to 255.
        /// </summary>
        public byte NumOfDays
        {
            get { return _numOfDays; }
            set { _numOfDays = value; }
        }
        #endregion

        #region Public methods
        /// <summary>
		/// Returns the entire application layer as a byte array. This sets the data property of
		/// this class prior to calling the base GetBytes method
		/// </summary>
		public override byte[] GetBytes()
		{
			using (MemoryStream stream = new MemoryStream())
			{
                Write4ByteInteger(stream, _fleet);
                Write4ByteInteger(stream, _vehicle);
                Write4ByteInteger(stream, _driver);
                // The day count is written whatever Version holds; a version 1 reader stops after
                // the driver and ignores this byte.
                stream.WriteByte(_numOfDays);

				// Now call the base class so we have the fully qualified data
				// so we can calculate the checksum
				Data = stream.ToArray();
				stream.Close();

				return base.GetBytes();
			}
		}


		/// <summary>
		/// Decodes the payload with the base class and then decodes the internal data array.
		/// </summary>
		/// <param name="payload">The payload</param>
		/// <returns>The number of bytes that have been decoded</returns>
		public override int Decode(byte[] payload)
		{
			int index = base.Decode(payload);

			DecodeData();

			return index;
		}
		#endregion

		#region Private methods
		/// <summary>
		/// Decode the internal data array according to the segment version
		/// </summary>
		private void DecodeData()
		{
			// Set up index variable
			int index = 0;

            _fleet = Read4ByteInteger(Data, ref index);
            _vehicle = Read4ByteInteger(Data, ref index);
            _driver = Read4ByteInteger(Data, ref index);
            // Version 1 payloads end after 12 bytes, so the day count is read only from version 2
            // on and is otherwise reset to zero.
            if (Version >= 2)
                _numOfDays = Data[index++];
            else
                _numOfDays = 0;
       }
		#endregion
	}
}
