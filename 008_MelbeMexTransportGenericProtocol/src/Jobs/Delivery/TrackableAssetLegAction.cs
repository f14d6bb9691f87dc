using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery
{
	/// <summary>
	/// Add or drop a trackable asset: the asset list and the unique key of the asset, its name, the fleet and vehicle of a
	/// trailer (-1 when none) and whether it must be inspected.
	/// Wire form: version, length, the LegAction body, then list id, unique key, name, slave fleet, slave vehicle, inspection flag.
	/// </summary>
	public class TrackableAssetLegAction : LegAction
	{
		private int _versionNumber = 1;

		public int TrackableAssetListId { get; set; }
		public int TrackableAssetUniqueKey { get; set; }
		public string Name { get; set; } = string.Empty;
		public int SlaveFleetId { get; set; } = -1;
		public int SlaveVehicleId { get; set; } = -1;
		public bool InspectionRequired { get; set; }

		public TrackableAssetLegAction()
		{
			LegActionType = LegActionTypes.AddAsset;
		}

		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			TrackableAssetListId = BaseLayer.Read4ByteInteger(data, ref index);
			TrackableAssetUniqueKey = BaseLayer.Read4ByteInteger(data, ref index);
			Name = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			SlaveFleetId = BaseLayer.Read4ByteInteger(data, ref index);
			SlaveVehicleId = BaseLayer.Read4ByteInteger(data, ref index);
			InspectionRequired = BaseLayer.ReadBool(data, ref index);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				base.Encode(payload);
				BaseLayer.Write4ByteInteger(payload, TrackableAssetListId);
				BaseLayer.Write4ByteInteger(payload, TrackableAssetUniqueKey);
				BaseLayer.WriteString(payload, Name, BaseLayer.NO_MAX_LENGTH);
				BaseLayer.Write4ByteInteger(payload, SlaveFleetId);
				BaseLayer.Write4ByteInteger(payload, SlaveVehicleId);
				BaseLayer.WriteBool(payload, InspectionRequired);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
