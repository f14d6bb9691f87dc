using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics
{
	/// <summary>
	/// The unit's asset report: versions of its software parts, the build and storage state.
	/// </summary>
	public class Asset5080Segment : SegmentLayer
	{
		/// <summary>
		/// One slot per version property below; a property's index is its position on the wire, so
		/// reordering or inserting changes the format.
		/// </summary>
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

		/// <summary>
		/// An empty slot is filled on first read, so encoding never meets null; setting a property
		/// to null gets a new empty VersionInfo on the next read.
		/// </summary>
		private VersionInfo VersionAt(int i) { return _versions[i] ?? (_versions[i] = new VersionInfo()); }
		public VersionInfo ApiDll { get { return VersionAt(0); } set { _versions[0] = value; } }
		public VersionInfo CoreDll { get { return VersionAt(1); } set { _versions[1] = value; } }
		public VersionInfo CoreUiDll { get { return VersionAt(2); } set { _versions[2] = value; } }
		public VersionInfo DownloadUpdatesDll { get { return VersionAt(3); } set { _versions[3] = value; } }
		public VersionInfo GuiDll { get { return VersionAt(4); } set { _versions[4] = value; } }
		public VersionInfo IapDll { get { return VersionAt(5); } set { _versions[5] = value; } }
		public VersionInfo JobsDll { get { return VersionAt(6); } set { _versions[6] = value; } }
		public VersionInfo MapData { get { return VersionAt(7); } set { _versions[7] = value; } }
		public VersionInfo MapDll { get { return VersionAt(8); } set { _versions[8] = value; } }
		public VersionInfo MetroviewDll { get { return VersionAt(9); } set { _versions[9] = value; } }
		public VersionInfo PaltfromCeDll { get { return VersionAt(10); } set { _versions[10] = value; } }
		public VersionInfo PhoneDll { get { return VersionAt(11); } set { _versions[11] = value; } }
		public VersionInfo PreTripDll { get { return VersionAt(12); } set { _versions[12] = value; } }
		public VersionInfo ResourcesDll { get { return VersionAt(13); } set { _versions[13] = value; } }
		public VersionInfo RouteDll { get { return VersionAt(14); } set { _versions[14] = value; } }
		public VersionInfo ScreenDll { get { return VersionAt(15); } set { _versions[15] = value; } }
		public VersionInfo ShellExe { get { return VersionAt(16); } set { _versions[16] = value; } }
		public VersionInfo ShellConfig { get { return VersionAt(17); } set { _versions[17] = value; } }
		public VersionInfo SysDll { get { return VersionAt(18); } set { _versions[18] = value; } }
		public VersionInfo WebServiceDll { get { return VersionAt(19); } set { _versions[19] = value; } }
		public VersionInfo WinCEShell { get { return VersionAt(20); } set { _versions[20] = value; } }
		public VersionInfo WindowsOS { get { return VersionAt(21); } set { _versions[21] = value; } }

		protected override bool EncodeFields(MemoryStream ms)
		{
			// One byte only: values outside 0–255 keep just their low 8 bits, e.g. 300 goes out as
			// 44.
			ms.WriteByte((byte)Battery);
			Write4ByteInteger(ms, MccQueue);
			WriteString(ms, CustomerBuild);
			WriteString(ms, MapDataName);
			WriteString(ms, ShellConfigName);
			WriteString(ms, WindowsBuild);
			Write4ByteInteger(ms, StorageCardCapacity);
			Write4ByteInteger(ms, StorageCardFreeSpace);
			// All 22 versions are always written, in index order, after the fixed fields.
			for (int i = 0; i < _versions.Length; i++)
				VersionAt(i).Encode(ms);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			// Read back unsigned, so Battery is always 0–255 after decoding.
			Battery = d[i++];
			MccQueue = Read4ByteInteger(d, ref i);
			CustomerBuild = ReadString(d, ref i);
			MapDataName = ReadString(d, ref i);
			ShellConfigName = ReadString(d, ref i);
			WindowsBuild = ReadString(d, ref i);
			StorageCardCapacity = Read4ByteInteger(d, ref i);
			StorageCardFreeSpace = Read4ByteInteger(d, ref i);
			// Decodes into the existing VersionInfo objects, so instances handed in through the
			// setters are overwritten in place.
			for (int n = 0; n < _versions.Length; n++)
				VersionAt(n).Decode(d, ref i);
		}
	}
}
