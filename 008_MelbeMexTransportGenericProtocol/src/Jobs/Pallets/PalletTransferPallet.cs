using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets
{
	public class PalletTransferPallet : IPacketEncode
	{
		public void Encode(MemoryStream stream) { }
		public void Decode(byte[] data, ref int index) { }
	}
}
