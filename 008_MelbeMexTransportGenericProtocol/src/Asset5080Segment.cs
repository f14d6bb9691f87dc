using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics
{
	/// <summary>
	/// The unit's asset report: versions of its software parts, the build and storage state.
	/// </summary>
	public class Asset5080Segment : SegmentLayer
	{
		private readonly VersionInfo[] _versions = new VersionInfo[22];

		public Asset5080Segment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.Asset5080;
		}

		public Asset5080Segment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.Asset5080)
		{
		}

		public int Battery { get; set; }
		public int MccQueue { get; set; }
		public string CustomerBuild { get; set; }
		public string MapDataName { get; set; }
		public string ShellConfigName { get; set; }
		public string WindowsBuild { get; set; }
		public int StorageCardCapacity { get; set; }
		public int StorageCardFreeSpace { get; set; }

		private VersionInfo V(int i) { return _versions[i] ?? (_versions[i] = new VersionInfo()); }
		public VersionInfo ApiDll { get { return V(0); } set { _versions[0] = value; } }
		public VersionInfo CoreDll { get { return V(1); } set { _versions[1] = value; } }
		public VersionInfo CoreUiDll { get { return V(2); } set { _versions[2] = value; } }
		public VersionInfo DownloadUpdatesDll { get { return V(3); } set { _versions[3] = value; } }
		public VersionInfo GuiDll { get { return V(4); } set { _versions[4] = value; } }
		public VersionInfo IapDll { get { return V(5); } set { _versions[5] = value; } }
		public VersionInfo JobsDll { get { return V(6); } set { _versions[6] = value; } }
		public VersionInfo MapData { get { return V(7); } set { _versions[7] = value; } }
		public VersionInfo MapDll { get { return V(8); } set { _versions[8] = value; } }
		public VersionInfo MetroviewDll { get { return V(9); } set { _versions[9] = value; } }
		public VersionInfo PaltfromCeDll { get { return V(10); } set { _versions[10] = value; } }
		public VersionInfo PhoneDll { get { return V(11); } set { _versions[11] = value; } }
		public VersionInfo PreTripDll { get { return V(12); } set { _versions[12] = value; } }
		public VersionInfo ResourcesDll { get { return V(13); } set { _versions[13] = value; } }
		public VersionInfo RouteDll { get { return V(14); } set { _versions[14] = value; } }
		public VersionInfo ScreenDll { get { return V(15); } set { _versions[15] = value; } }
		public VersionInfo ShellExe { get { return V(16); } set { _versions[16] = value; } }
		public VersionInfo ShellConfig { get { return V(17); } set { _versions[17] = value; } }
		public VersionInfo SysDll { get { return V(18); } set { _versions[18] = value; } }
		public VersionInfo WebServiceDll { get { return V(19); } set { _versions[19] = value; } }
		public VersionInfo WinCEShell { get { return V(20); } set { _versions[20] = value; } }
		public VersionInfo WindowsOS { get { return V(21); } set { _versions[21] = value; } }

		protected override bool EncodeFields(MemoryStream ms)
		{
			ms.WriteByte((byte)Battery);
			Write4ByteInteger(ms, MccQueue);
			WriteString(ms, CustomerBuild);
			WriteString(ms, MapDataName);
			WriteString(ms, ShellConfigName);
			WriteString(ms, WindowsBuild);
			Write4ByteInteger(ms, StorageCardCapacity);
			Write4ByteInteger(ms, StorageCardFreeSpace);
			for (int i = 0; i < 22; i++)
				V(i).Encode(ms);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			Battery = d[i++];
			MccQueue = Read4ByteInteger(d, ref i);
			CustomerBuild = ReadString(d, ref i);
			MapDataName = ReadString(d, ref i);
			ShellConfigName = ReadString(d, ref i);
			WindowsBuild = ReadString(d, ref i);
			StorageCardCapacity = Read4ByteInteger(d, ref i);
			StorageCardFreeSpace = Read4ByteInteger(d, ref i);
			for (int n = 0; n < 22; n++)
				V(n).Decode(d, ref i);
		}
	}
}
