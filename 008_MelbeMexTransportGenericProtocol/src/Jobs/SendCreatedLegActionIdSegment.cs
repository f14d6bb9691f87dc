using System;
using System.Text;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// Defines a segment that contains the id assigned to a created leg action.
	/// </summary>
	public class SendCreatedLegActionIdSegment : SegmentLayer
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

		int _legId;

		/// <summary>
		/// The Id of the job leg created.
		/// </summary>
		public int LegId
		{
			get { return _legId; }
			set { _legId = value; }
		}
		
		int _originalLegActionId;

		/// <summary>
		/// The Id of the Leg Action for which the id needs to be updated
		/// </summary>
		public int OriginalLegActionId
		{
			get { return _originalLegActionId; }
			set { _originalLegActionId = value; }
		}

		int _legActionId;

		/// <summary>
		/// The Id of the Leg Action created.
		/// </summary>
		public int LegActionId
		{
			get { return _legActionId; }
			set { _legActionId = value; }
		}
		#endregion

		#region Constructor/Destructor
		/// <summary>
		/// Initializes a new instance of the class.
		/// </summary>
		public SendCreatedLegActionIdSegment()
		{
			Version = 1;
			Type = (byte)LogisticsSegmentTypes.SendCreatedLegActionId;
		}

		/// <summary>
		/// Initializes a new instance of the class using the base segment passed in.
		/// </summary>
		public SendCreatedLegActionIdSegment(SegmentLayer segment)
		{
			// Only a segment of this type may be rebuilt here; any other type throws.
			if (segment.Type != (byte)LogisticsSegmentTypes.SendCreatedLegActionId)
				throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", LogisticsSegmentTypes.SendCreatedLegActionId, segment.Type));

			Version = segment.Version;
			Type = (byte)LogisticsSegmentTypes.SendCreatedLegActionId;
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
                // The body is four 4-byte integers in fixed order, 16 bytes in all. DecodeData
                // must read them in the same order.
                BaseLayer.Write4ByteInteger(target, _jobDispatchId);
                BaseLayer.Write4ByteInteger(target, _legId);
                BaseLayer.Write4ByteInteger(target, _originalLegActionId);
                BaseLayer.Write4ByteInteger(target, _legActionId);
				// Data must hold the body before base.GetBytes runs, since the base layer frames
				// Data.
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
			// Reading starts at 0 in Data because the base layer has already removed the segment
			// header.
			int index = 0;
            _jobDispatchId = Read4ByteInteger(Data, ref index);
            _legId = Read4ByteInteger(Data, ref index);
            _originalLegActionId = Read4ByteInteger(Data, ref index);
            _legActionId = Read4ByteInteger(Data, ref index);
		}

		#endregion
	}
}
