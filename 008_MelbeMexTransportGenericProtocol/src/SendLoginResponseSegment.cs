using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics
{
	/// <summary>
	/// The base's answer to a login: the result and, on success, the driver, settings and the versions
	/// the unit should run.
	/// </summary>
	public class SendLoginResponseSegment : SegmentLayer
	{
		public enum ELoginResult
		{
			Success,
			InvalidDriverId,
			InvalidPin,
			PasswordExpired
		}

		/// <summary>
		/// The driver's fatigue state when another system logged him in.
		/// </summary>
		public class ThirdPartyLogin
		{
			public FatigueWorkType FatigueWorkType { get; set; }
			public DateTime LoginTime { get; set; }
		}

		private VersionInfo _firmwareVersion = new VersionInfo(), _shellConfigVersion = new VersionInfo();
		private List<Talon3rdPartyAppVersionInfo> _apps = new List<Talon3rdPartyAppVersionInfo>();

		public SendLoginResponseSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.SendLoginResponse;
		}

		public SendLoginResponseSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.SendLoginResponse)
		{
		}

		public ELoginResult LoginResult { get; set; }
		public int DriverId { get; set; }
		public string DriverName { get; set; }
		public bool AllowFreeDial { get; set; }
		public string WebServiceUrl { get; set; }
		public bool NewPreTripQuestions { get; set; }
		public string LoadType { get; set; }
		public string VehicleDisplayName { get; set; }
		public float FuelBurnRate { get; set; }
		public int DefectTemplateUniqueKey { get; set; }
		public int FuelTypeListId { get; set; }
		public int FuelTypeListUniqueKey { get; set; }
		/// <summary>
		/// These setters turn null into an empty instance, so EncodeFields can call Encode and
		/// Count without null checks.
		/// </summary>
		public VersionInfo FirmwareVersion { get { return _firmwareVersion; } set { _firmwareVersion = value ?? new VersionInfo(); } }
		public VersionInfo ShellConfigVersion { get { return _shellConfigVersion; } set { _shellConfigVersion = value ?? new VersionInfo(); } }
		public List<Talon3rdPartyAppVersionInfo> Talon3rdPartyApps { get { return _apps; } set { _apps = value ?? new List<Talon3rdPartyAppVersionInfo>(); } }
		public ThirdPartyLogin ThirdPartyLoginInfo { get; set; }

		protected override bool EncodeFields(MemoryStream ms)
		{
			// The result goes as one byte, and its values 0–3 follow the declaration order of
			// ELoginResult, so reordering that enum changes the wire values.
			ms.WriteByte((byte)LoginResult);
			Write4ByteInteger(ms, DriverId);
			WriteString(ms, DriverName);
			WriteBool(ms, AllowFreeDial);
			WriteString(ms, WebServiceUrl);
			WriteBool(ms, NewPreTripQuestions);
			WriteString(ms, LoadType);
			WriteString(ms, VehicleDisplayName);
			WriteFloat(ms, FuelBurnRate);
			Write4ByteInteger(ms, DefectTemplateUniqueKey);
			Write4ByteInteger(ms, FuelTypeListId);
			Write4ByteInteger(ms, FuelTypeListUniqueKey);
			FirmwareVersion.Encode(ms);
			ShellConfigVersion.Encode(ms);
			WriteMoreFlag(ms, Talon3rdPartyApps.Count);
			foreach (var app in Talon3rdPartyApps)
				app.Encode(ms);
			// A presence bool goes before the third-party login; when it is false, neither the
			// work type nor the time follows.
			WriteBool(ms, ThirdPartyLoginInfo != null);
			if (ThirdPartyLoginInfo != null)
			{
				ms.WriteByte((byte)ThirdPartyLoginInfo.FatigueWorkType);
				WriteDateTime(ms, ThirdPartyLoginInfo.LoginTime);
			}
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			// Every field follows whatever the result is, so a failed login still carries the
			// driver, settings and version fields with their current values.
			LoginResult = (ELoginResult)d[i++];
			DriverId = Read4ByteInteger(d, ref i);
			DriverName = ReadString(d, ref i);
			AllowFreeDial = ReadBool(d, ref i);
			WebServiceUrl = ReadString(d, ref i);
			NewPreTripQuestions = ReadBool(d, ref i);
			LoadType = ReadString(d, ref i);
			VehicleDisplayName = ReadString(d, ref i);
			FuelBurnRate = ReadFloat(d, ref i);
			DefectTemplateUniqueKey = Read4ByteInteger(d, ref i);
			FuelTypeListId = Read4ByteInteger(d, ref i);
			FuelTypeListUniqueKey = Read4ByteInteger(d, ref i);
			// Decodes into the existing version objects and clears the app list in place instead
			// of replacing them.
			FirmwareVersion.Decode(d, ref i);
			ShellConfigVersion.Decode(d, ref i);
			Talon3rdPartyApps.Clear();
			for (int n = ReadMoreFlag(d, ref i); n > 0; n--)
			{
				var app = new Talon3rdPartyAppVersionInfo();
				app.Decode(d, ref i);
				Talon3rdPartyApps.Add(app);
			}
			// Reset first, so a missing block leaves null rather than a stale value.
			ThirdPartyLoginInfo = null;
			if (ReadBool(d, ref i))
				ThirdPartyLoginInfo = new ThirdPartyLogin { FatigueWorkType = (FatigueWorkType)d[i++], LoginTime = ReadDateTime(d, ref i) };
		}
	}
}
