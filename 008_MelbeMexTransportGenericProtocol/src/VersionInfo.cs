using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics
{
	/// <summary>
	/// A major.minor version, two bytes each on the wire.
	/// </summary>
	public class VersionInfo : IPacketEncode
	{
		public VersionInfo() { }

		public VersionInfo(int major, int minor)
		{
			Major = major;
			Minor = minor;
		}

		public int Major { get; set; }
		public int Minor { get; set; }

		public void Decode(byte[] data, ref int index)
		{
			Major = BaseLayer.Read2ByteInteger(data, ref index);
			Minor = BaseLayer.Read2ByteInteger(data, ref index);
		}

		public void Encode(MemoryStream stream)
		{
			BaseLayer.Write2ByteInteger(stream, Major);
			BaseLayer.Write2ByteInteger(stream, Minor);
		}

		public override string ToString()
		{
			return Major + "." + Minor;
		}
	}
}
