using System;
using System.Text;
using System.IO;
using System.Collections.Generic;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// Defines a segment that contains the id assigned to a created leg and its leg actions.
	/// </summary>
	public class SendCreatedLegIdSegment : SegmentLayer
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

		int _originalLegId;

		/// <summary>
		/// The Id of the Leg for which the id needs to be updated
		/// </summary>
		public int OriginalLegId
		{
			get { return _originalLegId; }
			set { _originalLegId = value; }
		}
		int _legId;

		/// <summary>
		/// The Id of the Leg created.
		/// </summary>
		public int LegId
		{
			get { return _legId; }
			set { _legId = value; }
		}

		/// <summary>
		/// Maps each original leg action id to its new id; keys are unique, so an id can be
		/// remapped only once.
		/// </summary>
		Dictionary<int, int> _legActionIds;

		/// <summary>
		/// Collection of leg action ids
		/// </summary>
		/// <remarks>The id of the original leg action is the key and the new leg action id is the value.</remarks>
		public Dictionary<int, int> LegActionIds
		{
			get { return _legActionIds; }
			set { _legActionIds = value; }
		}

		#endregion

		#region Constructor/Destructor
		/// <summary>
		/// Initializes a new instance of the class.
		/// </summary>
		public SendCreatedLegIdSegment()
		{
			Version = 1;
			Type = (byte)LogisticsSegmentTypes.SendCreatedLegId;
			_legActionIds = new Dictionary<int, int>();
		}

		/// <summary>
		/// Initializes a new instance of the class using the base segment passed in.
		/// </summary>
		public SendCreatedLegIdSegment(SegmentLayer segment)
		{
			// Only a segment of this type may be rebuilt here; any other type throws.
			if (segment.Type != (byte)LogisticsSegmentTypes.SendCreatedLegId)
				throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", LogisticsSegmentTypes.SendCreatedLegId, segment.Type));

			Version = segment.Version;
			Type = (byte)LogisticsSegmentTypes.SendCreatedLegId;
			// The dictionary is created before DecodeData, which clears it and then fills it.
			_legActionIds = new Dictionary<int, int>();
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
                BaseLayer.Write4ByteInteger(target, _jobDispatchId);
                BaseLayer.Write4ByteInteger(target, _originalLegId);
                BaseLayer.Write4ByteInteger(target, _legId);
                // The count is written as a 2-byte value, so more than what two bytes can hold
                // cannot be encoded as written.
                BaseLayer.Write2ByteInteger(target, _legActionIds.Count);
				// Each pair takes 8 bytes after a 14-byte header. For example, 3 pairs give 14 +
				// 24 = 38 bytes.
				foreach (int originalLegActionId in _legActionIds.Keys)
				{
                    BaseLayer.Write4ByteInteger(target, originalLegActionId);
                    BaseLayer.Write4ByteInteger(target, _legActionIds[originalLegActionId]);
				}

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
		/// Decodes the items in a byte array and assigns the items to the dictionary
		/// </summary>
		private void DecodeData()
		{
			int index = 0;
            _jobDispatchId = Read4ByteInteger(Data, ref index);
            _originalLegId = Read4ByteInteger(Data, ref index);
            _legId = Read4ByteInteger(Data, ref index);
            int count = Read2ByteInteger(Data, ref index);
			// Clearing first stops a second decode from leaving stale pairs behind. A duplicate
			// original id in the data makes Add throw.
			_legActionIds.Clear();
			for (int i = 0; i < count; i++)
			{
                int originalLegActionId = Read4ByteInteger(Data, ref index);
                int newLegActionId = Read4ByteInteger(Data, ref index);
				_legActionIds.Add(originalLegActionId, newLegActionId);
			}
		}

		#endregion
	}
}
