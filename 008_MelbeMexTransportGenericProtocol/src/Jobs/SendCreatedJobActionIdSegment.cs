using System;
using System.Text;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// Defines a segment that contains the id assigned to a created job action.
	/// </summary>
	public class SendCreatedJobActionIdSegment : SegmentLayer
	{
		#region Properties
		int _jobDispatchId;

		/// <summary>
		/// The Id of the job dispatch created.
		/// </summary>
		public int JobDispatchId
		{
			get { return _jobDispatchId; }
			set { _jobDispatchId = value; }
		}

		int _originalJobActionId;

		/// <summary>
		/// The Id of the Job Action for which the id needs to be updated
		/// </summary>
		public int OriginalJobActionId
		{
			get { return _originalJobActionId; }
			set { _originalJobActionId = value; }
		}

		int _jobActionId;

		/// <summary>
		/// The Id of the job action created.
		/// </summary>
		public int JobActionId
		{
			get { return _jobActionId; }
			set { _jobActionId = value; }
		}
		#endregion

		#region Constructor/Destructor
		/// <summary>
		/// Initializes a new instance of the class.
		/// </summary>
		public SendCreatedJobActionIdSegment()
		{
			// Type selects this class when a generic segment is rebuilt through the constructor
			// that takes a SegmentLayer.
			Version = 1;
			Type = (byte)LogisticsSegmentTypes.SendCreatedJobActionId;
		}

		/// <summary>
		/// Initializes a new instance of the class using the base segment passed in.
		/// </summary>
		public SendCreatedJobActionIdSegment(SegmentLayer segment)
		{
			// Rejects a segment of any other type, so its data is never read with this field
			// layout.
			if (segment.Type != (byte)LogisticsSegmentTypes.SendCreatedJobActionId)
				throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", LogisticsSegmentTypes.SendCreatedJobActionId, segment.Type));

			Version = segment.Version;
			Type = (byte)LogisticsSegmentTypes.SendCreatedJobActionId;
			Data = segment.Data;

			DecodeData();
		}
		#endregion

		#region Methods
		/// <summary>
		/// Gets the body of the segment.
		/// </summary>
		/// <returns></returns>
		public override byte[] GetBytes()
		{
			using (MemoryStream target = new MemoryStream())
			{
                // The body is three 4-byte integers in fixed order, 12 bytes in all; DecodeData
                // reads them back in the same order.
                BaseLayer.Write4ByteInteger(target, _jobDispatchId);
                BaseLayer.Write4ByteInteger(target, _originalJobActionId);
                BaseLayer.Write4ByteInteger(target, _jobActionId);
				// Data is set before base.GetBytes is called so the base layer wraps this body.
				Data = target.ToArray();
				target.Close();

				return base.GetBytes();
			}
		}

		/// <summary>
		/// Decodes a segment.
		/// </summary>
		/// <param name="payload"></param>
		/// <returns></returns>
		public override int Decode(byte[] payload)
		{
			int iRetVal = base.Decode(payload);
			DecodeData();
			return iRetVal;
		}

		/// <summary>
		/// Decodes the items in a byte array and assigns them to the fields
		/// </summary>
		private void DecodeData()
		{
			// Offsets here are relative to the start of Data, after the base layer has removed its
			// own header.
			int index = 0;
            _jobDispatchId = Read4ByteInteger(Data, ref index);
            _originalJobActionId = Read4ByteInteger(Data, ref index);
            _jobActionId = Read4ByteInteger(Data, ref index);
		}

		#endregion
	}
}
