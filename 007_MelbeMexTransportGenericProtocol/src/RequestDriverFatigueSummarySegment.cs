using System;
using System.IO;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.GenericProtocol.Fatigue
{
	/// <summary>
	/// Request for a driver's fatigue summary; the payload is three 4-byte integers, fleet then
	/// vehicle then driver, 12 bytes in all.
	/// </summary>
	public class RequestDriverFatigueSummarySegment : SegmentLayer
	{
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
		#endregion

		#region Constructor
		public RequestDriverFatigueSummarySegment():base()
		{
			Version = 1;
            Type = (byte)FatigueSegmentTypes.RequestDriverFatigueSummary;
		}

        /// <summary>
        /// Rebuilds a request from a generic segment already split off a packet; any other type
        /// code throws rather than misreading the payload.
        /// </summary>
        public RequestDriverFatigueSummarySegment(SegmentLayer segment)
		{
            if (segment.Type != (byte)FatigueSegmentTypes.RequestDriverFatigueSummary)
				throw new Exception(String.Format("Can only create a segment of type {0}, not {1}",
                    FatigueSegmentTypes.RequestDriverFatigueSummary, segment.Type));

			Version = segment.Version;
            Type = (byte)FatigueSegmentTypes.RequestDriverFatigueSummary;

			// Data must be assigned before DecodeData, which reads only from Data starting at
			// offset zero.
			Data = segment.Data;
			DecodeData();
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
				// Pack the internal variables back to the data array
                Write4ByteInteger(stream, _fleet);
                // The field order here must match DecodeData exactly, since the payload carries no
                // field tags.
                Write4ByteInteger(stream, _vehicle);
                Write4ByteInteger(stream, _driver);

				// Now call the base class so we have the fully qualified data
				// so we can calculate the checksum
				Data = stream.ToArray();
				stream.Close();

				// Data must be filled before this call because the base class builds the whole
				// segment, checksum included, from Data.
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
			// The base class fills Data from the payload before the fields are parsed from it; the
			// returned count comes from the base decode.
			int index = base.Decode(payload);

			DecodeData();

			return index;
		}
		#endregion

		#region Private methods
		/// <summary>
		/// Decode the internal data array
		/// </summary>
		private void DecodeData()
		{
			// Set up index variable
			int index = 0;

            _fleet = Read4ByteInteger(Data, ref index);
            _vehicle = Read4ByteInteger(Data, ref index);
            _driver = Read4ByteInteger(Data, ref index);


		}
		#endregion

	}
}
