using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	/// <summary>
	/// A vehicle usage reason and the fatigue work type that choosing it records.
	/// Wire form: version, length, ListItem body, fatigue work type (4 bytes).
	/// </summary>
	public class VehicleUsageItem : ListItem
	{
		private const int _versionNumber = 1;

		public FatigueWorkType FatigueWorkType { get; set; }

		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			FatigueWorkType = (FatigueWorkType)BaseLayer.Read4ByteInteger(data, ref index);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				base.Encode(payload);
				BaseLayer.Write4ByteInteger(payload, (int)FatigueWorkType);
				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
