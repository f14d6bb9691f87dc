using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics
{
	/// <summary>
	/// Driver login: driver id and PIN, unit details, and the ids/versions of the lists the unit holds,
	/// so the base sends only lists that changed.
	/// </summary>
	public class LoginSegment : SegmentLayer
	{
		/// <summary>
		/// There is one slot for each list property below, and the slot index is the position on
		/// the wire.
		/// </summary>
		private readonly ListId[] _lists = new ListId[23];
		/// <summary>
		/// The setters replace null with an empty VersionInfo, so Encode never meets a null.
		/// </summary>
		private VersionInfo _winCEShell = new VersionInfo(), _hardwareVersion = new VersionInfo(), _shellConfigVersion = new VersionInfo();

		public LoginSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.Login;
		}

		public LoginSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.Login)
		{
		}

		public int DriverId { get; set; }
		public int Pin { get; set; }
		public string Serial { get; set; }
		public int Odometer { get; set; }
		public int TotalFuel { get; set; }
		public int PalletsCount { get; set; }
		public int HardwareType { get; set; }
		public bool TerminalLogin { get; set; }
		public int LastAssociationId { get; set; }
		public bool UseTripTemplate { get; set; }
		public VersionInfo WinCEShell { get { return _winCEShell; } set { _winCEShell = value ?? new VersionInfo(); } }
		public VersionInfo HardwareVersion { get { return _hardwareVersion; } set { _hardwareVersion = value ?? new VersionInfo(); } }
		public VersionInfo ShellConfigVersion { get { return _shellConfigVersion; } set { _shellConfigVersion = value ?? new VersionInfo(); } }

		/// <summary>
		/// An empty slot gets an empty ListId on first use, so the list getters never return null.
		/// </summary>
		private ListId ListAt(int i) { return _lists[i] ?? (_lists[i] = new ListId()); }
		/// <summary>
		/// The setters store null as given; ListAt replaces it with an empty ListId the next time
		/// the slot is read or encoded.
		/// </summary>
		public ListId FleetPhoneBook { get { return ListAt(0); } set { _lists[0] = value; } }
		public ListId DriverPhoneBook { get { return ListAt(1); } set { _lists[1] = value; } }
		public ListId DelayReasons { get { return ListAt(2); } set { _lists[2] = value; } }
		public ListId DeliveryQuestions { get { return ListAt(3); } set { _lists[3] = value; } }
		public ListId DivisionsList { get { return ListAt(4); } set { _lists[4] = value; } }
		public ListId FuelStations { get { return ListAt(5); } set { _lists[5] = value; } }
		public ListId Pallets { get { return ListAt(6); } set { _lists[6] = value; } }
		public ListId PickupQuestions { get { return ListAt(7); } set { _lists[7] = value; } }
		public ListId PredefinedMessages { get { return ListAt(8); } set { _lists[8] = value; } }
		public ListId RejectReasons { get { return ListAt(9); } set { _lists[9] = value; } }
		public ListId Trailers { get { return ListAt(10); } set { _lists[10] = value; } }
		public ListId VehicleUsages { get { return ListAt(11); } set { _lists[11] = value; } }
		public ListId FleetEmailAddressBook { get { return ListAt(12); } set { _lists[12] = value; } }
		public ListId DriverEmailAddressBook { get { return ListAt(13); } set { _lists[13] = value; } }
		public ListId JobTemplates { get { return ListAt(14); } set { _lists[14] = value; } }
		public ListId PreTripTemplate { get { return ListAt(15); } set { _lists[15] = value; } }
		public ListId PreTripQuestions { get { return ListAt(16); } set { _lists[16] = value; } }
		public ListId PostTripTemplate { get { return ListAt(17); } set { _lists[17] = value; } }
		public ListId PostTripQuestions { get { return ListAt(18); } set { _lists[18] = value; } }
		public ListId DefectTemplate { get { return ListAt(19); } set { _lists[19] = value; } }
		public ListId FleetAddressBook { get { return ListAt(20); } set { _lists[20] = value; } }
		public ListId DriverAddressBook { get { return ListAt(21); } set { _lists[21] = value; } }
		public ListId FuelTypes { get { return ListAt(22); } set { _lists[22] = value; } }

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, DriverId);
			Write4ByteInteger(ms, Pin);
			WriteString(ms, Serial);
			Write4ByteInteger(ms, Odometer);
			Write4ByteInteger(ms, TotalFuel);
			// PalletsCount goes out as 2 bytes.
			Write2ByteInteger(ms, PalletsCount);
			// Only the low 8 bits are sent, so 300 arrives as 44.
			ms.WriteByte((byte)HardwareType);
			WinCEShell.Encode(ms);
			HardwareVersion.Encode(ms);
			ShellConfigVersion.Encode(ms);
			WriteBool(ms, TerminalLogin);
			Write4ByteInteger(ms, LastAssociationId);
			WriteBool(ms, UseTripTemplate);
			// All 23 ids are always sent in slot order, and the reader loops over the same count.
			// Both sides must agree on the slot count and order.
			for (int i = 0; i < _lists.Length; i++)
				ListAt(i).Encode(ms);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			DriverId = Read4ByteInteger(d, ref i);
			Pin = Read4ByteInteger(d, ref i);
			Serial = ReadString(d, ref i);
			Odometer = Read4ByteInteger(d, ref i);
			TotalFuel = Read4ByteInteger(d, ref i);
			PalletsCount = Read2ByteInteger(d, ref i);
			// This is read as one unsigned byte, so the value is 0 to 255.
			HardwareType = d[i++];
			// The version infos and list ids decode into the existing objects.
			WinCEShell.Decode(d, ref i);
			HardwareVersion.Decode(d, ref i);
			ShellConfigVersion.Decode(d, ref i);
			TerminalLogin = ReadBool(d, ref i);
			LastAssociationId = Read4ByteInteger(d, ref i);
			UseTripTemplate = ReadBool(d, ref i);
			for (int n = 0; n < _lists.Length; n++)
				ListAt(n).Decode(d, ref i);
		}
	}
}
