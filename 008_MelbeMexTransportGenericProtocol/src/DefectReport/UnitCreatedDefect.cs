using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.DefectReport
{
	/// <summary>
	/// A defect the driver reported on the unit, alone (UnitCreatedDefectSegment) or in an inspection item.
	/// Wire form: version, length, unit created id, template item id, type item id, default severity item id
	/// (presence byte, value), comment, answers, asset list item id, fleet, vehicle.
	/// </summary>
	public class UnitCreatedDefect : IPacketEncode
	{
		private const int _versionNumber = 1;

		public int UnitCreatedId { get; set; }
		public int TemplateListItemId { get; set; }
		public int TypeListItemId { get; set; }
		public int? DefaultSeverityListItemId { get; set; }
		public string Comment { get; set; }
		public AnsweredQuestions Answers { get; set; } = new AnsweredQuestions();
		public int AssetListItemId { get; set; }
		public int FleetId { get; set; }
		public int VehicleId { get; set; }

		public void Decode(byte[] data, ref int index)
		{
			// The version number is read and not checked.
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			UnitCreatedId = BaseLayer.Read4ByteInteger(data, ref index);
			TemplateListItemId = BaseLayer.Read4ByteInteger(data, ref index);
			TypeListItemId = BaseLayer.Read4ByteInteger(data, ref index);
			// Presence byte then value; a null reads back as null rather than 0.
			DefaultSeverityListItemId = BaseLayer.Read4ByteNullableInteger(data, ref index);
			Comment = BaseLayer.ReadString(data, ref index, BaseLayer.MessageForwardStringOptions);
			// A fresh object on every decode, so answers from an earlier decode are never mixed
			// in.
			Answers = new AnsweredQuestions();
			Answers.Decode(data, ref index);
			AssetListItemId = BaseLayer.Read4ByteInteger(data, ref index);
			FleetId = BaseLayer.Read4ByteInteger(data, ref index);
			VehicleId = BaseLayer.Read4ByteInteger(data, ref index);
			int parsedLength = index - start;
			// Bytes past the known fields are skipped so the next item starts at the right place.
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				BaseLayer.Write4ByteInteger(payload, UnitCreatedId);
				BaseLayer.Write4ByteInteger(payload, TemplateListItemId);
				BaseLayer.Write4ByteInteger(payload, TypeListItemId);
				BaseLayer.Write4ByteNullableInteger(payload, DefaultSeverityListItemId);
				BaseLayer.WriteString(payload, Comment, BaseLayer.MessageForwardStringOptions);
				(Answers ?? new AnsweredQuestions()).Encode(payload);
				BaseLayer.Write4ByteInteger(payload, AssetListItemId);
				BaseLayer.Write4ByteInteger(payload, FleetId);
				BaseLayer.Write4ByteInteger(payload, VehicleId);

				// The length is known only after the body is built, which is why it is built in a
				// separate stream.
				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
