using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.DefectReport
{
	/// <summary>
	/// Answers to a defect report, sent with the id of the defect they belong to.
	/// </summary>
	public class DefectExtraDataSegment : SegmentLayer
	{
	    public const LogisticsSegmentTypes SegmentType = LogisticsSegmentTypes.DefectsExtraData;

        private int                 _defectId;
	    /// <summary>
	    /// Starts empty, so GetBytes can count the answers even if none were added.
	    /// </summary>
	    private List<DisplayAnswer> _answers = new List<DisplayAnswer>();

	    #region constructors

		/// <summary>
		/// Default constructor
		/// </summary>
		public DefectExtraDataSegment()
		{
			Version = 1;
			Type    = (short) LogisticsSegmentTypes.DefectsExtraData;
		}

        #region docs
		/// <summary>
        /// Used by framework.  Createes a new object from the given segment.  This will decode the incoming data so that
        /// the specific values can be retrieved.
        /// </summary>
        /// <param name="segment">The segment to create the object from</param>
        #endregion
		public DefectExtraDataSegment(SegmentLayer segment) : base(segment)
        {
            if (segment.Type != (short) LogisticsSegmentTypes.DefectsExtraData)
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", LogisticsSegmentTypes.DefectsExtraData, segment.Type));

            Version = segment.Version;
			Type    = (short) LogisticsSegmentTypes.DefectsExtraData;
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


	    #region docs
		/// <summary>
	    /// The list of <see cref="DisplayAnswer" /> objects that are the answers to the error's report.
	    /// </summary>
	    #endregion
		public List<DisplayAnswer> Answers
		{
			get { return _answers;  }
			// A null value is replaced by an empty list, so encoding never sees a null collection.
			set { _answers = value ?? new List<DisplayAnswer>();}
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
                // The answer count is written in the variable-length form, unlike the fixed 4-byte
                // defect id before it.
                WriteMoreFlag(dataStream, _answers.Count);

                foreach (var answer in _answers)
                    answer.Encode(dataStream);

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
		
		/// <summary>
		/// The body is the defect id followed by the answer count and the answers, each of which
		/// decodes itself.
		/// </summary>
		private void DecodeData()
		{
			int index   = 0;
			 
			_defectId   = Read4ByteInteger(Data, ref index);
            int answers = ReadMoreFlag(Data, ref index);
            // A new list replaces the old one, so answers from an earlier decode are dropped.
            _answers    = new List<DisplayAnswer>();

            for( int i = 0; i < answers; i++)
            {
                var answer = new DisplayAnswer();
                answer.Decode(Data, ref index);
                _answers.Add(answer);
            }
		}
#endregion
	}
}
