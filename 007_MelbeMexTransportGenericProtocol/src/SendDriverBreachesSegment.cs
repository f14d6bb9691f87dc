using System;
using System.IO;
using System.Collections.Generic;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.GenericProtocol.Fatigue
{
	/// <summary>
	/// Reply listing a driver's rule breaches: driver, count, then per breach a start time, an end
	/// time and an 18-character description.
	/// </summary>
	public class SendDriverBreachesSegment : SegmentLayer
	{
		#region Property
        private int _driver;
		public int Driver
		{
			get { return _driver; }
			set { _driver = value; }
		}

        private List<DriverBreach> _breaches;
        /// <summary>
        /// The breaches
        /// </summary>
        public List<DriverBreach> Breaches
        {
            get { return _breaches; }
            set { _breaches = value; }
        }
		#endregion

		#region Constructor
		public SendDriverBreachesSegment():base()
		{
			Version = 1;
			Type = (byte)FatigueSegmentTypes.SendDriverBreaches;
            // Starts empty so GetBytes can write a count of zero without a null check.
            _breaches = new List<DriverBreach>();
		}

        public SendDriverBreachesSegment(SegmentLayer segment)
		{
            if (segment.Type != (byte)FatigueSegmentTypes.SendDriverBreaches)
                throw new Exception(String.Format("Can only create a segment of type {0}, not {1}",
                    FatigueSegmentTypes.SendDriverBreaches, segment.Type));

			Version = segment.Version;
            Type = (byte)FatigueSegmentTypes.SendDriverBreaches;
            _breaches = new List<DriverBreach>();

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
                // The count precedes the entries so the reader knows how many fixed-layout records
                // follow.
                Write4ByteInteger(stream, _breaches.Count);
                foreach(DriverBreach breach in _breaches)
                {
                    WriteDateTime(stream, breach.StartBreach);
                    WriteDateTime(stream, breach.EndBreach);
                    // Descriptions use a fixed width of 18 so every record has the same size;
                    // DecodeData must read the same width.
                    WriteString(stream, breach.Description, 18);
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

            // Replaced on every decode so breaches from an earlier payload never carry over.
            _breaches = new List<DriverBreach>();

            // Records are read in the order they were written, start and end times before the
            // description.
            for (int i = 0; i < count; i++)
            {
                DateTime startBreach = ReadDateTime(Data, ref index);
                DateTime endBreach = ReadDateTime(Data, ref index);
                string description = ReadString(Data, ref index, 18);

                _breaches.Add(new DriverBreach(startBreach, endBreach, description));
            }
		}
		#endregion

	}
}
