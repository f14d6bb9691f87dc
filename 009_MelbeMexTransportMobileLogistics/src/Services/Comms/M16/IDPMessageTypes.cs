using System;
namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16
{
	/// <summary>
	/// Packet types exchanged with the M16 unit, named by direction (CmdM16: from or about the unit,
	/// CmdMdt: requests from this device). A request and its reply share one type value.
	/// </summary>
	public static class IDPMessageTypes
	{
		public const byte CmdM16AckType = IDPGeneralPacket.IDP_ACK;
		public const byte CmdM16EngineData = IDPGeneralPacket.IDP_PACKETTYPE_ENGINE_DATA;
		public const byte CmdM16MdtServerAddressType = IDPGeneralPacket.IDP_TYPE_MDTSERVER_ADRESS;
		public const byte CmdM16MdtServerAddrsChannels = IDPGeneralPacket.IDP_TYPE_MCC_ADDRESS_CHANNELS;
		public const byte CmdM16ListenerAddressType = IDPGeneralPacket.IDP_TYPE_LISTENER_ADRESS;
		public const byte CmdM16FleetUnitIdType = IDPGeneralPacket.IDP_TYPE_FLEET_UNITID;
		public const byte CmdM16M16VersionNumberType = IDPGeneralPacket.IDP_TYPE_REVISION;
		public const byte CmdM16KeepAliveTime = IDPGeneralPacket.IDP_TYPE_KEEP_ALIVE_UPDATE;
		public const byte CmdM16TrackingPacketType = IDPGeneralPacket.IDP_TYPE_TRACKING_UPDATE;
		public const byte CmdM16TrailerList = IDPGeneralPacket.IDP_TYPE_TRAILER_LIST;
		public const byte CmdGetTrailer = IDPGeneralPacket.IDP_TYPE_TRAILER_LIST;
		public const byte CmdM16TrailerChanged = IDPGeneralPacket.IDP_TYPE_TRAILER_HITCH;
		public const byte CmdM16TrailerDetached = IDPGeneralPacket.IDP_TYPE_TRAILER_DEHITCH;
		public const byte CmdM16MassDec = IDPGeneralPacket.IDP_TYPE_MASS_DECLARATION;
		public const byte CmdM16ArrivedDepart = IDPGeneralPacket.IDP_TYPE_ARRIVE_DEPART;
		public const byte CmdM16SatelliteStatus = IDPGeneralPacket.IDP_TYPE_SAT_STATUS_PACKET;
		public const byte CmdM16SatelliteCheckStatus = IDPGeneralPacket.IDP_TYPE_SAT_STATUS_PACKET;
		public const byte CmdM16SatelliteDataResponse = IDPGeneralPacket.IDP_TYPE_SAT_DATA_MO_RESULT;
		public const byte CmdM16SatelliteTxdData = IDPGeneralPacket.IDP_TYPE_SAT_DATA_PACKET_MO;
		public const byte CmdM16SatelliteRxdData = IDPGeneralPacket.IDP_TYPE_SAT_DATA_PACKET_MT;
		/// <summary>Sub-commands carried as the first payload byte of CmdM16SatelliteRxdData.</summary>
		public const byte CmdM16SatelliteRxdDataRead = 1;
		public const byte CmdM16SatelliteRxdDataClear = 2;
		public const byte CmdM16MdtRules = IDPGeneralPacket.DRIVER_POINTS_MDT_RULES;
		public const byte CmdM16SendMdtRules = IDPGeneralPacket.DRIVER_POINTS_MDT_RULES;
		public const byte CmdM16MdtRulesVersion = IDPGeneralPacket.DRIVER_POINTS_RULES_VERSION;
		public const byte CmdMdtGetRulesGroup = IDPGeneralPacket.DRIVER_POINTS_RULES_VERSION;
		public const byte CmdM16MdtDriverPointsEvent = IDPGeneralPacket.DRIVER_POINTS_RULE_BROKEN;
		public const byte CmdMdtDriverPointsEvent = IDPGeneralPacket.DRIVER_POINTS_RULE_BROKEN;
		public const byte CmdMdtRequestSpeedLimit = IDPGeneralPacket.DRIVER_POINTS_REQUEST_SPEED_LIMIT;
		public const byte CmdM16MdtRequestSpeedLimit = IDPGeneralPacket.DRIVER_POINTS_SPEED_LIMIT_CHANGED;
		public const byte CmdM16MdtServerDriverPointsEvent = IDPGeneralPacket.DRIVER_POINTS_SERVER_RULE_BROKEN;
		public const byte CmdM16Fatigue = IDPGeneralPacket.FATIGUE;
		public const byte CmdM16GeneralAppSetting = IDPGeneralPacket.WATCHLIST;
		public const byte CmdM16RetroBreak = IDPGeneralPacket.RETRO_BREAK;
		public const byte CmdM16RetroBreakInfo = IDPGeneralPacket.RETRO_BREAK;
		public const byte CmdMdtRetroBreakAck = IDPGeneralPacket.RETRO_BREAK_ACK;
		public const byte CmdMdtSetOutputFor5Seconds = IDPGeneralPacket.SET_OUTPUT_FOR_5_SECONDS;
		public const byte CmdM16TrackingFlags = IDPGeneralPacket.TRACKING_FLAGS;
		public const byte CmdM16Recalibrate = IDPGeneralPacket.RECALIBRATE;
		public const byte CmdM16MdtState = IDPGeneralPacket.IDP_PACKETTYPE_MDT_STATE;
		public const byte CmdM16MdtStateResponse = IDPGeneralPacket.IDP_PACKETTYPE_STATUS;
		public const byte CmdM16StatusReport = IDPGeneralPacket.IDP_PACKETTYPE_STATUS_REPORT;
		public const byte CMDMTDStatusReport = IDPGeneralPacket.IDP_PACKETTYPE_MDT_STATUS_REPORT;
		public const byte CmdM16LoginLogout = IDPGeneralPacket.IDP_PACKETTYPE_MCC_LOGIN;
		public const byte CmdM16LoggedInState = IDPGeneralPacket.IDP_PACKETTYPE_MCC_LOGIN;
		public const byte CmdM16DriverLoginLogoutRequest = IDPGeneralPacket.IDP_PACKETTYPE_MCC_LOGIN_FROM_M16;
		public const byte CmdMdtShutdownRequest = IDPGeneralPacket.IDP_TYPE_POWER_OFF_RTS;
		public const byte CmdM16SpeedZoneAlert = IDPGeneralPacket.IDP_TYPE_OVERSPEEDZONE_ALERT;
	}
}
