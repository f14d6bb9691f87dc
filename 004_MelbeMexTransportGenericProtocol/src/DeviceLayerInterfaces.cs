namespace MelbeMex.Transport.GenericProtocol
{
	using System;
	using System.IO;

	// DeviceFlags are used to indicate a data packet has a hash prefex	
	public enum DeviceFlags
	{
		/// <summary>
		/// The values are distinct bits, so they can be combined with OR. For example, 0x01 | 0x02
		/// = 0x03.
		/// </summary>
		Standard = 0x01,

		Md5Hash = 0x02, 
		
		EncryptedDataWithImeiKey = 0x04
	};

	/// <summary>
	/// IMccPacket is the common interface to all Packets flowing through the system.
	/// </summary>
	public interface IMccPacket
	{
		/// <summary>
		/// Gets the type of the packet.
		/// </summary>
		/// <value>
		/// The type of the packet.
		/// </value>
		MccPacketType PacketType { get; }

		/// <summary>
		/// Gets or sets the unit id.
		/// </summary>
		/// <value>
		/// The unit id.
		/// </value>
		int UnitId { get; set; }

		/// <summary>
		/// Gets or sets the serial number.
		/// </summary>
		/// <value>
		/// The serial number.
		/// </value>
		long SerialNumber { get; set; }

		/// <summary>
		/// Gets or sets the hardware.
		/// </summary>
		/// <value>
		/// The hardware.
		/// </value>
		HardwareType Hardware { get; set; }

		/// <summary>
		/// Creates the unit key.
		/// </summary>
		/// <returns>a new unit key</returns>
		UnitKey CreateUnitKey();

		/// <summary>
		/// Gets the packet number.
		/// </summary>
		/// <value>
		/// The packet number.
		/// </value>
		int PacketNumber { get; }

		/// <summary>
		/// Gets the packet total.
		/// </summary>
		/// <value>
		/// The packet total.
		/// </value>
		int PacketTotal { get; }

		/// <summary>
		/// Gets or sets the sequence number.
		/// </summary>
		/// <value>
		/// The sequence number.
		/// </value>
		int SequenceNumber { get; set; }

		/// <summary>
		/// Gets the channel.
		/// </summary>
		/// <value>
		/// The channel.
		/// </value>
		int Channel { get; }

		/// <summary>
		/// Gets the payload.
		/// </summary>
		/// <value>
		/// The payload.
		/// </value>
		byte[] Payload { get; }
		/// <summary>
		/// Gets to byte array.
		/// </summary>
		/// <value>
		/// To byte array.
		/// </value>
		byte[] ToByteArray { get; }
	}

	/// <summary>
	/// Used to differentiate between different protocol packets
	/// </summary>
	public enum MccPacketType
	{
		Ack = 0,	

		Nack = 1,	

		SignOff = 2,	

		KeepAlive = 3,	

		Data = 4,	

		/// <summary>
		/// Declared without a value, so this is 5.
		/// </summary>
		Unknown,			
		MCC_INTERNODE_ACK = Ack,
		MCC_INTERNODE_DATA = Data,
	};					

	public enum HardwareType : int
	{
		Unknown = 0,

		ECMInterface1035 = 1,

		TrackingUnit3020 = 2,

		TrackingUnit3021 = 3,

		TrackingUnit3022 = 4,

		TrackingUnit3023 = 5,

		TrackingUnit3024 = 6,

		TrackingUnit3025 = 7,

		TrackingUnit3026 = 8,

		TrackingUnit3027 = 9,

		PersonalTrackerUnit3028 = 10,

		TrackingUnit3029 = 11,

		TrackingUnit4000 = 12,

		TrackingUnit5070 = 13,

		TrackingUnit5080 = 14,

		TrackingUnit5081 = 15,
		Terminal5010 = 16,
		Terminal5040 = 17,
		Terminal5050 = 18,
		Terminal5060 = 19,
		Terminal5070 = 20,
		Terminal5080 = 21,
		Terminal6041 = 22,
		Swift = 23,
		ShellAPI = 24,
		PC = 25,
		Talon = 26,
		Generic = 27,
		SmartManagerData = 28,
		SwiftPal = 29,
		Android = 30,
		XAmarinAndroid = 31,
		XamarinDevice = 32,
		AndroidE70 = 33,
		DriverMate = 34,
		NautizCs4 = 35,
		FMS3G = 36,
		Flailer2 = 37,
		GT55 = 38,
		Kenwood_Hand_Held = 39,
		NextGen = 40,
		T3C1207C50 = 41,
		ThreeSixT = 42,
		UIC = 43,
		Xelio_2 = 44,
		ZebraTC70 = 45,
		ZebraTC70Mass = 46,
	};

	public enum SegmentTypes : int
	{
		/// <summary>
		/// The ranges are spaced 50 (0x32) apart, and each area's own codes are offsets within its
		/// block.
		/// </summary>
		DriverPointsSegments = 0x00000000,

		FatigueSegments = 0x00000032,

		DownloadsSegments = 0x00000064,

		LogisticsSegments = 0x00000096,

		LogisticsLiveUpdateSegments = 0x0000012C,

		ReleaseManagerSegments = 0x00000190,

		ReleaseManagerLiveUpdatesSegments = 0x000001C2,
		/// <summary>
		/// API Segments
		/// </summary>
		APISegmentTypes = 0x000001F4,
		/// <summary>
		/// Ping Segments
		/// </summary>
		PingSegments = 0x00000226,
		/// <summary>
		/// Listener Segments
		/// </summary>
		ListenerSegments = 0x00000258,
		DashboardSegments = 0x0000028a,
		/// <summary>
		/// 0x2BC is 700, which is the last block of 50.
		/// </summary>
		ManagementCentralSegments = 0x000002bc
	};

	[Flags]
	[CLSCompliant(false)]
	public enum BreakType : byte
	{
		/// <summary>
		/// As a zero-valued flag, this member is what an empty combination reads as. Testing for it
		/// with HasFlag is always true.
		/// </summary>
		OrdinaryBreak = 0x00,  // set when driver requests an ordinary driver break, 
		NonDrivingWork = 0x01,  // special change to the 6 and quarter hour rule
		Driving = 0x02,  // special change to the 6 and quarter hour rule
		BreakOrLocalWork = 0x04,
		CurrentClockAdjustmentNonDriving = 0x08,
		Lunch = 0x10,
		Work = 0x20,
		Break = OrdinaryBreak,
		Drive = Driving,
	};

	[Flags]
	[CLSCompliant(false)]
	public enum FatigueWorkType : byte
	{
		/// <summary>
		/// These values are sequential rather than single bits, so combining them with OR overlaps.
		/// For example, Driving | TwoUp equals ShortRest.
		/// </summary>
		Driving = 0x01,
		TwoUp = 0x02,
		ShortRest = 0x03,
		Rest = 0x04,
		NonDrivingWork = 0x05,
		WorkFatigueWorkType = 0x06,
		RestBreakPndFatigueWorkType = 0x07,
		OtherWorkInProgress = 0x08,
		WaitingWorkAfterLoading = 0x09,
		WaitingWorkBeforeLoading = 0x0A,
		DrivingFatigueWorkType = Driving,
	};

	[Flags]
	[CLSCompliant(false)]
	public enum BreakEventType : byte
	{
		/// <summary>
		/// This is zero, so it is also the default value of an unset field of this type.
		/// </summary>
		MissedStartBreak = 0x0,
		BreakFinishedEarly = 0x01,
		Missed = MissedStartBreak,
		BreakEnd = BreakFinishedEarly,
	};

	/// <summary>
	/// Sent to indicate that a device is asking that a packet be
	/// encrypted/unencrypted
	/// </summary>
	public interface IDeviceLayerEncrypter
	{
		/// <summary>
		/// Encrypts the data.
		/// </summary>
		/// <param name="unitId">The unit id.</param>
		/// <param name="data">The data.</param>
		/// <returns>encrypted data</returns>
		[Obsolete("Not used, do not use.", false)]
		byte[] EncryptData(int unitId, byte[] data);

		/// <summary>
		/// Unencrypts the data.
		/// </summary>
		/// <param name="unitId">The unit id.</param>
		/// <param name="encrytedData">The encryted data.</param>
		/// <returns>uncrypted data</returns>
		byte[] UnencryptData(int unitId, byte[] encrytedData);
	};

	/// <summary>
	/// This interface is used to decode and encode flattened binary data which is transmitted/received by the
	/// tracking unit
	/// </summary>
	public interface IPacketEncode
	{
		/// <summary>
		/// Decodes the specified data.
		/// </summary>
		/// <param name="data">The data.</param>
		/// <param name="index">The index.</param>
		void Decode(byte[] data, ref int index);	// Support Big and Little Endian

		/// <summary>
		/// Encodes the specified stream.
		/// </summary>
		/// <param name="stream">The stream.</param>
		void Encode(MemoryStream stream);
	};
}
