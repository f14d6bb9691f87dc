using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.SafeJourney
{
	/// <summary>
	/// A trailer or asset that travels on a safe journey plan.
	/// Wire form: version, length, type, fleet, vehicle, asset list id, list item id, name, vehicle type description,
	/// then defect template unique key and list id (each a presence byte and the value).
	/// </summary>
	public class SafeJourneyTrailerAssets : IPacketEncode
	{
		public enum TrailerType : byte
		{
			FleetTrailer = 0,
			VehicleAsset = 1,
		}

		private const int _versionNumber = 1;

		public TrailerType Type { get; set; }
		public int FleetID { get; set; }
		public int VehicleID { get; set; }
		/// <summary>
		/// Starts non-null so a fresh instance can be encoded; Decode always replaces it.
		/// </summary>
		public ListId ListId { get; set; } = new ListId();
		public int TrackableAssetListItemID { get; set; }
		public string Name { get; set; }
		public string VehicleTypeDescription { get; set; }
		public int? DefectTemplateUniqueKey { get; set; }
		public int? DefectTemplateListId { get; set; }

		public void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			Type = (TrailerType)data[index++];
			FleetID = BaseLayer.Read4ByteInteger(data, ref index);
			VehicleID = BaseLayer.Read4ByteInteger(data, ref index);
			ListId = new ListId();
			ListId.Decode(data, ref index);
			TrackableAssetListItemID = BaseLayer.Read4ByteInteger(data, ref index);
			Name = BaseLayer.ReadString(data, ref index, BaseLayer.MessageForwardStringOptions);
			// The tail fields are reset first, so a payload that ends after Name leaves them null.
			VehicleTypeDescription = null; DefectTemplateUniqueKey = null; DefectTemplateListId = null;
			// The tail is read only when the length shows bytes left after Name, so shorter
			// payloads without these fields still decode.
			if (index - start < length)
			{
				VehicleTypeDescription = BaseLayer.ReadString(data, ref index, BaseLayer.MessageForwardStringOptions);
				DefectTemplateUniqueKey = BaseLayer.Read4ByteNullableInteger(data, ref index);
				DefectTemplateListId = BaseLayer.Read4ByteNullableInteger(data, ref index);
			}
			// Skips any bytes after the fields read here, so the next item starts where the length
			// says. A smaller length does not rewind the index.
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				payload.WriteByte((byte)Type);
				BaseLayer.Write4ByteInteger(payload, FleetID);
				BaseLayer.Write4ByteInteger(payload, VehicleID);
				(ListId ?? new ListId()).Encode(payload);
				BaseLayer.Write4ByteInteger(payload, TrackableAssetListItemID);
				BaseLayer.WriteString(payload, Name, BaseLayer.MessageForwardStringOptions);
				// Encode always writes the tail, so every payload sent from here includes these
				// three fields.
				BaseLayer.WriteString(payload, VehicleTypeDescription, BaseLayer.MessageForwardStringOptions);
				BaseLayer.Write4ByteNullableInteger(payload, DefectTemplateUniqueKey);
				BaseLayer.Write4ByteNullableInteger(payload, DefectTemplateListId);

				// Version and length go before the payload so that a reader can skip bytes it does
				// not parse.
				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
