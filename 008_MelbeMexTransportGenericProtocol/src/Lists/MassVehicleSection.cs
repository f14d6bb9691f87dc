using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	/// <summary>
	/// One section of a mass scheme combination and the limits of its front and rear axle groups in kg (negative for none).
	/// Wire form: version, length, section type, front limit, rear limit.
	/// </summary>
	public class MassVehicleSection : IPacketEncode
	{
		private const int _versionNumber = 1;

		public MassVehicleSectionTypes SectionType { get; set; }
		public int FrontAxleWeightLimit { get; set; }
		public int RearAxleWeightLimit { get; set; }

		public void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			SectionType = (MassVehicleSectionTypes)BaseLayer.ReadMoreFlag(data, ref index);
			FrontAxleWeightLimit = BaseLayer.Read4ByteInteger(data, ref index);
			RearAxleWeightLimit = BaseLayer.Read4ByteInteger(data, ref index);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				BaseLayer.WriteMoreFlag(payload, (int)SectionType);
				BaseLayer.Write4ByteInteger(payload, FrontAxleWeightLimit);
				BaseLayer.Write4ByteInteger(payload, RearAxleWeightLimit);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
