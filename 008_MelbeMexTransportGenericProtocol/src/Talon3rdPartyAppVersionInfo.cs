using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics
{
	/// <summary>
	/// The version of a third-party app that the base wants on the unit.
	/// </summary>
	public class Talon3rdPartyAppVersionInfo : IPacketEncode
	{
		public string DisplayName { get; set; }
		public string PackageName { get; set; }
		public int VersionCode { get; set; }
		public string VersionName { get; set; }

		/// <summary>
		/// There is no version or length prefix, so adding a field here changes the layout of every
		/// segment that embeds these items.
		/// </summary>
		public void Decode(byte[] data, ref int index)
		{
			DisplayName = BaseLayer.ReadString(data, ref index);
			PackageName = BaseLayer.ReadString(data, ref index);
			VersionCode = BaseLayer.Read4ByteInteger(data, ref index);
			VersionName = BaseLayer.ReadString(data, ref index);
		}

		public void Encode(MemoryStream stream)
		{
			BaseLayer.WriteString(stream, DisplayName);
			BaseLayer.WriteString(stream, PackageName);
			BaseLayer.Write4ByteInteger(stream, VersionCode);
			BaseLayer.WriteString(stream, VersionName);
		}
	}
}
