using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	/// <summary>
	/// A mass scheme of the MassScheme list: the state and scheme it belongs to, its total limit in kg (negative for none) and the limits of each vehicle section.
	/// Wire form: version, length, ListItem body, state, scheme, total limit, section count, sections.
	/// </summary>
	public class MassSchemeItem : ListItem
	{
		private const int _versionNumber = 1;

		public string State { get; set; }
		public string Scheme { get; set; }
		public int TotalLimit { get; set; }
		public List<MassVehicleSection> VehicleSections { get; set; } = new List<MassVehicleSection>();

		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			State = BaseLayer.ReadString(data, ref index, BaseLayer.MessageForwardStringOptions);
			Scheme = BaseLayer.ReadString(data, ref index, BaseLayer.MessageForwardStringOptions);
			TotalLimit = BaseLayer.Read4ByteInteger(data, ref index);
			VehicleSections = new List<MassVehicleSection>();
			for (int n = BaseLayer.ReadMoreFlag(data, ref index); n > 0; n--)
			{
				MassVehicleSection item = new MassVehicleSection();
				item.Decode(data, ref index);
				VehicleSections.Add(item);
			}
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				base.Encode(payload);
				BaseLayer.WriteString(payload, State, BaseLayer.MessageForwardStringOptions);
				BaseLayer.WriteString(payload, Scheme, BaseLayer.MessageForwardStringOptions);
				BaseLayer.Write4ByteInteger(payload, TotalLimit);
				BaseLayer.WriteMoreFlag(payload, VehicleSections.Count);
				foreach (MassVehicleSection item in VehicleSections)
					item.Encode(payload);
				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
