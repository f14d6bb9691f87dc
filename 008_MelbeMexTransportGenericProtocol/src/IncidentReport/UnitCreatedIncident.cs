using System;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.IncidentReport
{
	/// <summary>
	/// An incident the driver reported on the unit, sent as the body of a UnitCreatedIncidentSegment.
	/// Body: unit created id, template item id, time, description, answers; from version 2 also fleet,
	/// vehicle and asset list item.
	/// </summary>
	public class UnitCreatedIncident
	{
		public int UnitCreatedId { get; set; }
		public int TemplateListItemId { get; set; }
		public DateTime IncidentTime { get; set; }
		public string Description { get; set; }
		public AnsweredQuestions Answers { get; set; } = new AnsweredQuestions();
		public int FleetId { get; set; }
		public int VehicleId { get; set; }
		public int AssetListItemId { get; set; }

		public byte[] EncodePayload()
		{
			using (MemoryStream stream = new MemoryStream())
			{
				BaseLayer.Write4ByteInteger(stream, UnitCreatedId);
				BaseLayer.Write4ByteInteger(stream, TemplateListItemId);
				BaseLayer.WriteDateTime(stream, IncidentTime);
				BaseLayer.WriteString(stream, Description, BaseLayer.MessageForwardStringOptions);
				(Answers ?? new AnsweredQuestions()).Encode(stream);
				// These three are always written, but DecodePayload reads them only when given
				// version 2 or above. A version 1 read stops after the answers.
				BaseLayer.Write4ByteInteger(stream, FleetId);
				BaseLayer.Write4ByteInteger(stream, VehicleId);
				BaseLayer.Write4ByteInteger(stream, AssetListItemId);
				return stream.ToArray();
			}
		}

		public void DecodePayload(byte[] data, ref int index, int version)
		{
			UnitCreatedId = BaseLayer.Read4ByteInteger(data, ref index);
			TemplateListItemId = BaseLayer.Read4ByteInteger(data, ref index);
			IncidentTime = BaseLayer.ReadDateTime(data, ref index);
			Description = BaseLayer.ReadString(data, ref index, BaseLayer.MessageForwardStringOptions);
			// A fresh set on each decode, so answers from an earlier payload are not kept.
			Answers = new AnsweredQuestions();
			Answers.Decode(data, ref index);
			// Below version 2, FleetId, VehicleId and AssetListItemId keep whatever they held
			// before.
			if (version >= 2)
			{
				FleetId = BaseLayer.Read4ByteInteger(data, ref index);
				VehicleId = BaseLayer.Read4ByteInteger(data, ref index);
				AssetListItemId = BaseLayer.Read4ByteInteger(data, ref index);
			}
		}
	}
}
