/*
 * Carries a request for one driver's breaches in a fleet over the time range from StartTime to
 * EndTime. GetBytes writes fleet, driver, start and end into Data before the base class produces
 * the output. Decode and the SegmentLayer constructor read the four values back in that same
 * order.
 */
using System;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Fatigue
{
	/// <summary>
	/// A Common Segment of type 53. Identifies a request for a driver's breaches.
	/// </summary>
	public class RequestDriverBreachesSegment : SegmentLayer
	{
	    private int _driver;
        private int _fleet;
		private DateTime _startTime;
		private DateTime _endTime;
        
        public int Fleet
        {
            get { return _fleet; }
            set { _fleet = value; }
        }

		public int Driver
		{
			get { return _driver;}
			set { _driver = value;}
		}    

		public DateTime StartTime
		{
			get { return _startTime;}
			set { _startTime = value;}
		}

		public DateTime EndTime
		{
			get { return _endTime;}
			set { _endTime = value;}
		}

        public RequestDriverBreachesSegment()
        {
            // Version 1 is the only layout here; unlike the break segments, no field depends on
            // Version.
            Version = 1;
            Type = (byte) FatigueSegmentTypes.RequestDriverBreaches;
        }

        /// <summary>
        /// Rejects any segment whose Type is not a breach request, then decodes its Data at once so
        /// the properties are ready.
        /// </summary>
        public RequestDriverBreachesSegment(SegmentLayer segment)
		{
			if (segment.Type != (byte) FatigueSegmentTypes.RequestDriverBreaches)
			{
				throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", FatigueSegmentTypes.RequestDriverBreaches, segment.Type));
			}
			Version = segment.Version;
			Type = (byte) FatigueSegmentTypes.RequestDriverBreaches;
			Data = segment.Data;			
            DecodeData();
		}


        public override byte[] GetBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // Fleet is written before driver, although the fields are declared the other way
                // round; DecodeData must keep this order.
                Write4ByteInteger(stream, _fleet);
                Write4ByteInteger(stream, _driver);
                WriteDateTime(stream, _startTime);
                WriteDateTime(stream, _endTime);


                Data = stream.ToArray();
                stream.Close();

                return base.GetBytes();
            }
        }

        public override int Decode(byte[] payload)
        {
            // DecodeData relies on the Data that the base decode sets, so this order of calls is
            // required.
            int length = base.Decode(payload);
            DecodeData();
            return length;
        }

        private void DecodeData()
        {
            int byteIndex = 0;

            _fleet = Read4ByteInteger(Data, ref byteIndex);
            _driver = Read4ByteInteger(Data, ref byteIndex);
            _startTime = ReadDateTime(Data, ref byteIndex);
            _endTime = ReadDateTime(Data, ref byteIndex);
        }
	}
}
