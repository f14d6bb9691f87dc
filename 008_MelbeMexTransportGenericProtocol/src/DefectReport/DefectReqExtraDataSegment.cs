using System;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.DefectReport
{
	/// <summary>
	/// A request for a defect's extra data; its whole body is the 4-byte defect id.
	/// </summary>
	public class DefectReqExtraDataSegment : SegmentLayer
	{
	    public const LogisticsSegmentTypes SegmentType = LogisticsSegmentTypes.DefectsReqExtraData;

        private int _defectId;
	    #region constructors

		/// <summary>
		/// Default constructor
		/// </summary>
		public DefectReqExtraDataSegment()
		{
			Version = 1;
			Type    = (short) LogisticsSegmentTypes.DefectsReqExtraData;
		}

        #region docs
		/// <summary>
        /// Used by framework.  Createes a new object from the given segment.  This will decode the incoming data so that
        /// the specific values can be retrieved.
        /// </summary>
        /// <param name="segment">The segment to create the object from</param>
        #endregion
		public DefectReqExtraDataSegment(SegmentLayer segment) : base(segment)
        {
            // Rejects segments of any other type, whose body would otherwise be read as a defect
            // id.
            if (segment.Type != (short) LogisticsSegmentTypes.DefectsReqExtraData)
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", LogisticsSegmentTypes.DefectsReqExtraData, segment.Type));

            // The incoming version is kept in place of the default of 1.
            Version = segment.Version;
			Type    = (short) LogisticsSegmentTypes.DefectsReqExtraData;
            Data    = segment.Data;
            DecodeData();
        }
	    #endregion

#region properties

	    #region docs
		/// <summary>
	    /// The id of the defect to get the report for.
	    /// </summary>
	    #endregion
		public int DefectId
		{
			get { return _defectId;  }
			set { _defectId = value; }
		}
#endregion

#region methods

        #region docs
		/// <summary>
		/// Gets the bytes fro the segment, including the header.
		/// </summary>
		/// <returns>The encoded bytes for the segment</returns>
		#endregion
		public override byte[] GetBytes()
		{
		    using (var dataStream = new MemoryStream())
		    {
		        Write4ByteInteger(dataStream, _defectId);

		        // Data must be set before the base builds the header and copies the body.
		        Data = dataStream.ToArray();
		        return base.GetBytes();
		    }
		}

        #region docs
		/// <summary>
		/// Decodes to bytes into actual instances of segments
		/// </summary>
		/// <param name="payload">The encoded message</param>
		/// <returns>The length consumed by this segment</returns>
		#endregion
		public override int Decode(byte[] payload)
		{
			int returnValue = base.Decode(payload);
		    DecodeData();
			
			return returnValue;
		}
		
		private void DecodeData()
		{
			// The body holds only the id, so a single read starting at zero covers all of it.
			int index   = 0;
			 
			_defectId   = Read4ByteInteger(Data, ref index);
		}
#endregion
	}
}
