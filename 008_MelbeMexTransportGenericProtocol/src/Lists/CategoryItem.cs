using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	/// <summary>
	/// A category of points of interest: its kind and what the unit does near one (alert with text to speech, for how long, auto dismiss; mass declaration, fuel station, phone call).
	/// Wire form: version, length, ListItem body, category type (4 bytes), alert, alert text, alert duration, auto dismiss, mass declaration, fuel station, phone call.
	/// </summary>
	public class CategoryItem : ListItem
	{
		private const int _versionNumber = 1;

		public CategoryTypes CategoryType { get; set; }
		public bool Alert { get; set; }
		public string AlertTextToSpeech { get; set; }
		public int AlertDuration { get; set; }
		public bool AlertAutoDismiss { get; set; }
		public bool MassDeclaration { get; set; }
		public bool FuelStation { get; set; }
		public bool PhoneCall { get; set; }

		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			CategoryType = (CategoryTypes)BaseLayer.Read4ByteInteger(data, ref index);
			Alert = BaseLayer.ReadBool(data, ref index);
			AlertTextToSpeech = BaseLayer.ReadString(data, ref index, BaseLayer.MessageForwardStringOptions);
			AlertDuration = BaseLayer.Read4ByteInteger(data, ref index);
			AlertAutoDismiss = BaseLayer.ReadBool(data, ref index);
			MassDeclaration = BaseLayer.ReadBool(data, ref index);
			FuelStation = BaseLayer.ReadBool(data, ref index);
			PhoneCall = BaseLayer.ReadBool(data, ref index);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				base.Encode(payload);
				BaseLayer.Write4ByteInteger(payload, (int)CategoryType);
				BaseLayer.WriteBool(payload, Alert);
				BaseLayer.WriteString(payload, AlertTextToSpeech, BaseLayer.MessageForwardStringOptions);
				BaseLayer.Write4ByteInteger(payload, AlertDuration);
				BaseLayer.WriteBool(payload, AlertAutoDismiss);
				BaseLayer.WriteBool(payload, MassDeclaration);
				BaseLayer.WriteBool(payload, FuelStation);
				BaseLayer.WriteBool(payload, PhoneCall);
				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
