using System;
using System.IO;
using System.Collections.Generic;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.GenericProtocol.Fatigue
{
	/// <summary>
	/// Reply listing a driver's breaks; the layout grows with the version, each addition appended
	/// after the older fields.
	/// </summary>
	public class SendDriverBreaksSegment : SegmentLayer
	{
		#region Property
        private int _driver;
		public int Driver
		{
			get { return _driver; }
			set { _driver = value; }
		}

        private List<DriverBreak> _breaks;
        /// <summary>
        /// The breaks
        /// </summary>
        public List<DriverBreak> Breaks
        {
            get { return _breaks; }
            set { _breaks = value; }
        }

        private int _minLength;
        /// <summary>
        /// Identifies a break as an actual break, which is determined by
        /// the min length of a break allowed. Break only occurs if the
        /// driver has been off for more than this amount
        /// </summary>
        public int MinLength
        {
            get { return _minLength; }
            set { _minLength = value; }
        }
		#endregion

		#region Constructor
		public SendDriverBreaksSegment():base()
		{
			// New segments are built as version 3, so GetBytes writes the minimum length and the
			// per-break flags.
			Version = 3;
			Type = (byte)FatigueSegmentTypes.SendDriverBreaks;
            _breaks = new List<DriverBreak>();
		}

        public SendDriverBreaksSegment(SegmentLayer segment)
		{
            if (segment.Type != (byte)FatigueSegmentTypes.SendDriverBreaks)
                throw new Exception(String.Format("Can only create a segment of type {0}, not {1}",
                    FatigueSegmentTypes.SendDriverBreaks, segment.Type));

			Version = segment.Version;
            Type = (byte)FatigueSegmentTypes.SendDriverBreaks;
            _breaks = new List<DriverBreak>();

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
                Write4ByteInteger(stream, _driver);
                Write4ByteInteger(stream, _breaks.Count);
                foreach (DriverBreak dBreak in _breaks)
                {
                    WriteDateTime(stream, dBreak.StartBreak);
                    Write4ByteInteger(stream, dBreak.BreakLength);
                }

                // Version 2 appends the minimum break length after the whole break list, not
                // inside each record.
                if (Version >= 2)
                    Write4ByteInteger(stream, _minLength);
                // Version 3 adds a second pass over the breaks after the minimum length, one bool
                // and one 2-byte type per break, in list order. Keeping this tail lets older
                // readers stop after the earlier fields.
                if (Version >= 3)
                {
                    foreach (DriverBreak dBreak in _breaks)
                    {
                        WriteBool(stream, dBreak.IsContinuousBreak);
                        Write2ByteInteger(stream, dBreak.BreakType);
                    }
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
		/// Decode the internal data array according to the segment version
		/// </summary>
		private void DecodeData()
		{
			// Set up index variable
			int index = 0;

            _driver = Read4ByteInteger(Data, ref index);
            int count = Read4ByteInteger(Data, ref index);

            // Rebuilt on each decode, so earlier contents are discarded.
            _breaks = new List<DriverBreak>();

            for (int i = 0; i < count; i++)
            {
                DateTime startBreak = ReadDateTime(Data, ref index);
                int breakLength = Read4ByteInteger(Data, ref index);

                _breaks.Add(new DriverBreak(startBreak, breakLength));
            }

            if (Version >= 2)
                _minLength = Read4ByteInteger(Data, ref index);

            if (Version >= 3)
            {
                // The second pass matches entries by position, so it relies on the list holding
                // exactly count entries from the first loop.
                for (int i = 0; i < count; i++)
                {
                    bool isContinuousBreak = ReadBool(Data, ref index);
                    int breakType = Read2ByteInteger(Data, ref index);

                    // Each entry is replaced, not changed in place, combining the first-pass time
                    // and length with the version 3 flags.
                    _breaks[i] = new DriverBreak(_breaks[i].StartBreak, _breaks[i].BreakLength, 
                        isContinuousBreak, breakType);
                }
            }
        }
		#endregion
	}
}
