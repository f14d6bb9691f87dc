using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.DefectReport
{
	/// <summary>
	/// The result for one defect type of an inspection; a failed item names an existing defect or carries a new one.
	/// Wire form: version, length, defect type item id, result, existing defect id, new-defect flag, new defect.
	/// </summary>
	public class InspectionItem : IPacketEncode
	{
		private const int _versionNumber = 1;

		public int DefectTypeItemId { get; set; }
		public InspectionResults InspectionResults { get; set; }
		public int ExistingDefectId { get; set; }
		public UnitCreatedDefect NewDefect { get; set; }

		public void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			DefectTypeItemId = BaseLayer.Read4ByteInteger(data, ref index);
			InspectionResults = (InspectionResults)data[index++];
			ExistingDefectId = BaseLayer.Read4ByteInteger(data, ref index);
			NewDefect = null;
			if (BaseLayer.ReadBool(data, ref index))
			{
				NewDefect = new UnitCreatedDefect();
				NewDefect.Decode(data, ref index);
			}
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				BaseLayer.Write4ByteInteger(payload, DefectTypeItemId);
				payload.WriteByte((byte)InspectionResults);
				BaseLayer.Write4ByteInteger(payload, ExistingDefectId);
				BaseLayer.WriteBool(payload, NewDefect != null);
				if (NewDefect != null)
					NewDefect.Encode(payload);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
