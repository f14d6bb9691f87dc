using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics
{
	/// <summary>
	/// The app, config and third-party app versions the unit should run.
	/// </summary>
	public class SendVersioNumbersSegment : SegmentLayer
	{
		public SendVersioNumbersSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.SendVersioNumbers;
		}

		public SendVersioNumbersSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.SendVersioNumbers)
		{
		}

		public int WinCeMajor { get; set; }
		public int WinCeMinor { get; set; }
		public int ShellConfigMajor { get; set; }
		public int ShellConfigMinor { get; set; }
		private List<Talon3rdPartyAppVersionInfo> _talon3rdPartyApps = new List<Talon3rdPartyAppVersionInfo>();
		public List<Talon3rdPartyAppVersionInfo> Talon3rdPartyApps { get { return _talon3rdPartyApps; } set { _talon3rdPartyApps = value ?? new List<Talon3rdPartyAppVersionInfo>(); } }

		protected override bool EncodeFields(MemoryStream ms)
		{
			// Each version part goes as 2 bytes, so values outside the 2-byte range will not come
			// back unchanged.
			Write2ByteInteger(ms, WinCeMajor);
			Write2ByteInteger(ms, WinCeMinor);
			Write2ByteInteger(ms, ShellConfigMajor);
			Write2ByteInteger(ms, ShellConfigMinor);
			WriteMoreFlag(ms, Talon3rdPartyApps.Count); foreach (var item in Talon3rdPartyApps) item.Encode(ms);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			WinCeMajor = Read2ByteInteger(d, ref i);
			WinCeMinor = Read2ByteInteger(d, ref i);
			ShellConfigMajor = Read2ByteInteger(d, ref i);
			ShellConfigMinor = Read2ByteInteger(d, ref i);
			// Clears the existing list and refills it; the count read first sets how many items
			// follow.
			Talon3rdPartyApps.Clear(); for (int c = ReadMoreFlag(d, ref i); c > 0; c--) { var item = new Talon3rdPartyAppVersionInfo(); item.Decode(d, ref i); Talon3rdPartyApps.Add(item); }
		}
	}
}
