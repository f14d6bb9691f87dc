using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.DefectReport
{
	/// <summary>
	/// The inspection of the vehicle or of one asset against a defect list, item by item.
	/// Wire form: version, length, fleet, vehicle, asset unique key, asset name, defect list id and version,
	/// complete flag, item count, items.
	/// </summary>
	public class Inspection : IPacketEncode
	{
		private const int _versionNumber = 1;

		public int InspectedFleetId { get; set; }
		public int InspectedVehicleId { get; set; }
		public int InspectedAssetUniqueKey { get; set; }
		public string InspectedAssetName { get; set; }
		public int DefectListId { get; set; }
		public int DefectListVersion { get; set; }
		public bool InspectionComplete { get; set; }

		private List<InspectionItem> _inspectedItems = new List<InspectionItem>();
		/// <summary>
		/// A null list is stored as an empty one, so Encode can always write its count.
		/// </summary>
		public List<InspectionItem> InspectedItems { get { return _inspectedItems; } set { _inspectedItems = value ?? new List<InspectionItem>(); } }

		public void Decode(byte[] data, ref int index)
		{
			// The version number is read and not checked.
			BaseLayer.ReadMoreFlag(data, ref index);
			// Byte count of the body that follows, used to step over trailing bytes this reader
			// does not parse.
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			InspectedFleetId = BaseLayer.Read4ByteInteger(data, ref index);
			InspectedVehicleId = BaseLayer.Read4ByteInteger(data, ref index);
			InspectedAssetUniqueKey = BaseLayer.Read4ByteInteger(data, ref index);
			InspectedAssetName = BaseLayer.ReadString(data, ref index, BaseLayer.MessageForwardStringOptions);
			DefectListId = BaseLayer.Read4ByteInteger(data, ref index);
			DefectListVersion = BaseLayer.Read4ByteInteger(data, ref index);
			InspectionComplete = BaseLayer.ReadBool(data, ref index);
			// Each item carries its own version and length, so it advances the index itself.
			int count = BaseLayer.ReadMoreFlag(data, ref index);
			_inspectedItems = new List<InspectionItem>();
			for (int i = 0; i < count; i++)
			{
				InspectionItem item = new InspectionItem();
				item.Decode(data, ref index);
				_inspectedItems.Add(item);
			}
			int parsedLength = index - start;
			// Only a longer declared length moves the index; a shorter one leaves it where parsing
			// stopped.
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				BaseLayer.Write4ByteInteger(payload, InspectedFleetId);
				BaseLayer.Write4ByteInteger(payload, InspectedVehicleId);
				BaseLayer.Write4ByteInteger(payload, InspectedAssetUniqueKey);
				BaseLayer.WriteString(payload, InspectedAssetName, BaseLayer.MessageForwardStringOptions);
				BaseLayer.Write4ByteInteger(payload, DefectListId);
				BaseLayer.Write4ByteInteger(payload, DefectListVersion);
				BaseLayer.WriteBool(payload, InspectionComplete);
				BaseLayer.WriteMoreFlag(payload, _inspectedItems.Count);
				// Items are written into the body, so their bytes count toward the length written
				// below.
				foreach (InspectionItem item in _inspectedItems)
					item.Encode(payload);

				// Version and length go before the body, matching the two MoreFlag reads at the
				// start of Decode.
				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
