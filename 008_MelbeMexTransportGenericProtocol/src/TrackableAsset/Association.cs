using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.TrackableAsset
{
	/// <summary>
	/// The link of an asset to the vehicle. The header data is the asset list id, the asset unique id
	/// and the association type; the full form is version, length, header data, terminal creation id,
	/// slave fleet, slave vehicle, and the dispatch and leg action ids of the job action that made it.
	/// </summary>
	public class Association : IPacketEncode
	{
		private const int _versionNumber = 1;

		public int AssetListId { get; set; }
		public int AssetUniqueId { get; set; }
		public AssociationTypes AssociationType { get; set; }
		public int TerminalCreationId { get; set; }
		public int SlaveFleetId { get; set; }
		public int SlaveVehicleId { get; set; }
		public int DispatchId { get; set; }
		public int LegActionId { get; set; }

		public void DecodeHeaderData(byte[] data, ref int index)
		{
			AssetListId = BaseLayer.Read4ByteInteger(data, ref index);
			AssetUniqueId = BaseLayer.Read4ByteInteger(data, ref index);
			AssociationType = (AssociationTypes)data[index++];
		}

		public void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			DecodeHeaderData(data, ref index);
			TerminalCreationId = BaseLayer.Read4ByteInteger(data, ref index);
			SlaveFleetId = BaseLayer.Read4ByteInteger(data, ref index);
			SlaveVehicleId = BaseLayer.Read4ByteInteger(data, ref index);
			DispatchId = BaseLayer.Read4ByteInteger(data, ref index);
			LegActionId = BaseLayer.Read4ByteInteger(data, ref index);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				BaseLayer.Write4ByteInteger(payload, AssetListId);
				BaseLayer.Write4ByteInteger(payload, AssetUniqueId);
				payload.WriteByte((byte)AssociationType);
				BaseLayer.Write4ByteInteger(payload, TerminalCreationId);
				BaseLayer.Write4ByteInteger(payload, SlaveFleetId);
				BaseLayer.Write4ByteInteger(payload, SlaveVehicleId);
				BaseLayer.Write4ByteInteger(payload, DispatchId);
				BaseLayer.Write4ByteInteger(payload, LegActionId);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
