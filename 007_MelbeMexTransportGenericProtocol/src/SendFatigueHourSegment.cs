using System;
using System.IO;
using System.Collections.Generic;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.GenericProtocol.Fatigue
{
	/// <summary>
	/// Reply carrying classified work hours: driver, count, then per entry a start time, a one-byte
	/// work type and an 18-character location.
	/// </summary>
	public class SendFatigueHourSegment : SegmentLayer
	{

		#region Constructor
        public SendFatigueHourSegment()
            : base()
        {
            Version = 1;
            Type = (byte)FatigueSegmentTypes.SendFatigueHour;
            // Starts empty so a segment with no hours encodes a count of zero.
            _fatigueHours = new List<FatigueHour>();
        }

        public SendFatigueHourSegment(SegmentLayer segment)
        {
            if (segment.Type != (byte)FatigueSegmentTypes.SendFatigueHour)
                throw new Exception(String.Format("Can only create a segment of type {0}, not {1}",
                    FatigueSegmentTypes.SendFatigueHour, segment.Type));

            Version = segment.Version;
            Type = (byte)FatigueSegmentTypes.SendFatigueHour;
            _fatigueHours = new List<FatigueHour>();

            Data = segment.Data;
			DecodeData();
		}
		#endregion

        #region Property
        private int _driver;
        public int Driver
        {
            get { return _driver; }
            set { _driver = value; }
        }

        private List<FatigueHour> _fatigueHours;
        public List<FatigueHour> FatigueHours
        {
            get { return _fatigueHours; }
            set { _fatigueHours = value; }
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
                Write4ByteInteger(stream, _driver);
                Write4ByteInteger(stream, _fatigueHours.Count);
                foreach (FatigueHour hour in _fatigueHours)
                {
                    WriteDateTime(stream, hour.StartTime);
                    // The work type goes on the wire as one byte, matching the byte-based WorkType
                    // enum.
                    stream.WriteByte((byte)hour.Type);
                    // Locations use a fixed width of 18, which must match the width in DecodeData.
                    WriteString(stream,hour.Location, 18);
                }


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
		/// Decode the internal data array
		/// </summary>
		private void DecodeData()
		{
			// Set up index variable
			int index = 0;

            _driver = Read4ByteInteger(Data, ref index);
            int count = Read4ByteInteger(Data, ref index);
            _fatigueHours = new List<FatigueHour>();
            for (int i = 0; i < count; i++)
            {
                 DateTime time = ReadDateTime(Data, ref index);
                 // The byte is cast to WorkType without a range check, so values outside the
                 // defined members are kept as they are.
                 byte type = Data[index++];
                 string location = ReadString(Data, ref index, 18);

                _fatigueHours.Add(new FatigueHour(time, (WorkType)type, location));
            }

       }
		#endregion	
	}
}
