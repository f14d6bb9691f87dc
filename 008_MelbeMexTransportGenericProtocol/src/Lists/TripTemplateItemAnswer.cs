using System;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.DefectReport;
using MelbeMex.Transport.GenericProtocol.Logistics.IncidentReport;
using MelbeMex.Transport.GenericProtocol.Logistics.TrackableAsset;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	/// <summary>
	/// The driver's answer to one trip template item; which field holds it follows the item type.
	/// Wire form: version, length, template item id, item type, then the questions' answers, the association,
	/// the inspection, the signature (2-byte length) or the incident (0 none / 1 Yes / 2 No, a has-incident flag,
	/// the incident body).
	/// </summary>
	public class TripTemplateItemAnswer : IPacketEncode
	{
		private int _versionNumber = 1;

		public TripTemplateItemAnswer()
		{
			QuestionAnswers = new AnsweredQuestions();
			Signature = new byte[0];
		}

		public TripTemplateItemAnswer(TripTemplateItem item) : this()
		{
			TemplateItemId = item.ItemId;
			ItemType = item.TripTemplateType;
			// The answer gets its own ListId built from the item's id (or from an empty one),
			// rather than sharing it.
			QuestionAnswers.QuestionListId = new ListId(item.ItemListId ?? new ListId());
		}

		public int TemplateItemId { get; set; }
		public TripTemplateTypes ItemType { get; set; }
		public AnsweredQuestions QuestionAnswers { get; set; }
		public Association Association { get; set; }
		public Inspection Inspection { get; set; }
		public byte[] Signature { get; set; }
		public UnitCreatedIncident Incident { get; set; }
		public bool? IncidentYesAnswer { get; set; }

		/// <summary>
		/// Readies the signatures of the answered questions (and of the incident's answers) for sending.
		/// </summary>
		public void EncodeSignatures()
		{
			if (QuestionAnswers != null)
				QuestionAnswers.EncodeSignatures();
			if (Incident != null && Incident.Answers != null)
				Incident.Answers.EncodeSignatures();
		}

		public void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			TemplateItemId = BaseLayer.Read4ByteInteger(data, ref index);
			// The item type is one byte and selects which single body follows; the other fields
			// keep their earlier values.
			ItemType = (TripTemplateTypes)data[index++];
			// A type not listed reads no body; its bytes are skipped by the length check.
			switch (ItemType)
			{
				case TripTemplateTypes.Questions:
					QuestionAnswers = new AnsweredQuestions();
					QuestionAnswers.Decode(data, ref index);
					break;
				case TripTemplateTypes.Association:
					Association = new Association();
					Association.Decode(data, ref index);
					break;
				case TripTemplateTypes.Inspection:
					Inspection = new Inspection();
					Inspection.Decode(data, ref index);
					break;
				case TripTemplateTypes.Signature:
					// The length is a 2-byte count, which bounds how large a signature can be.
					Signature = new byte[BaseLayer.Read2ByteInteger(data, ref index)];
					Array.Copy(data, index, Signature, 0, Signature.Length);
					index += Signature.Length;
					break;
				case TripTemplateTypes.Incident:
					int yes = data[index++];
					// 0 means unanswered (null), 1 means Yes and any other value means No.
					IncidentYesAnswer = yes == 0 ? (bool?)null : yes == 1;
					Incident = null;
					if (BaseLayer.ReadBool(data, ref index))
					{
						Incident = new UnitCreatedIncident();
						Incident.DecodePayload(data, ref index, 2);
					}
					break;
			}
			// Trailing bytes from a longer payload are skipped.
			if (length > index - start)
				index += length - (index - start);
		}

		public void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				BaseLayer.Write4ByteInteger(payload, TemplateItemId);
				payload.WriteByte((byte)ItemType);
				switch (ItemType)
				{
					// Null bodies are sent as empty defaults, so the reader always finds the body
					// its type announces.
					case TripTemplateTypes.Questions:
						(QuestionAnswers ?? new AnsweredQuestions()).Encode(payload);
						break;
					case TripTemplateTypes.Association:
						(Association ?? new Association()).Encode(payload);
						break;
					case TripTemplateTypes.Inspection:
						(Inspection ?? new Inspection()).Encode(payload);
						break;
					case TripTemplateTypes.Signature:
						// A null signature goes out as length zero and comes back as an empty
						// array.
						byte[] signature = Signature ?? new byte[0];
						BaseLayer.Write2ByteInteger(payload, signature.Length);
						payload.Write(signature, 0, signature.Length);
						break;
					case TripTemplateTypes.Incident:
						payload.WriteByte((byte)(IncidentYesAnswer == null ? 0 : IncidentYesAnswer.Value ? 1 : 2));
						// The has-incident flag comes before the body so the reader knows whether
						// to decode one.
						BaseLayer.WriteBool(payload, Incident != null);
						if (Incident != null)
						{
							byte[] incidentPayload = Incident.EncodePayload();
							payload.Write(incidentPayload, 0, incidentPayload.Length);
						}
						break;
				}

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
