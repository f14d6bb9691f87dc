using MelbeMex.Transport.Mobile.Logistics.Data.DriverPoints;
using MelbeMex.Transport.Mobile.Logistics.Data.OverSpeed;
using MelbeMex.Sys.Comms;
using static MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16.MCC_Iridium_Protocols;
using System;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16
{
    /// <summary>
    /// Contract for the onboard unit link. Most Send and Request calls only queue a request, and
    /// the answer comes back later through the matching event, not as a return value.
    /// </summary>
    public interface IM16Service : ICommsService
    {
        /// <summary>
        /// Tell the M16 that a valid user logged in for a particular leg
        /// </summary>
        /// <param name="login"></param>
        /// <param name="driverId">User id of the driver that logged in</param>
        /// <param name="driverName"></param>
        /// <param name="autoShutDown"></param>
        /// <param name="logoutType"></param>
        void MccUserLogin(bool login, int driverId, string driverName, bool autoShutDown, m16LoginLogoutType logoutType);

        /// <summary>
        /// Tells the M16 to send a shutdown request to the engine
        /// after a logout 
        /// </summary>
        void SendShutDownAfterLogout();

        /// <summary>
        /// Request some engine data
        /// </summary>
        void SendEngineDataRequest();

        /// <summary>
        /// Requests the unit ID
        /// </summary>
        void SendFleetUnitIdRequest();

        /// <summary>
        /// Requests the IP address of the MDT
        /// </summary>
        void SendMdtServerRequest();

        /// <summary>
        /// Requests MCC server address from the MDT
        /// </summary>
        void SendListenerRequest();

        /// <summary>
        /// Requests the firmware version from the M16
        /// </summary>
        void SendRevisonRequest();

        /// <summary>
        /// Requests network information from the m16
        /// </summary>
        void SendNetworkRequest();

        /// <summary>
        /// Requests serial number from the m16
        /// </summary>
        void SendSerialNumberRequest();

        /// <summary>
        /// Requests imei from the m16
        /// </summary>
        void SendImeiRequest();

        /// <summary>
        /// Requests the sim card number from the m16
        /// </summary>
        void SendSimCardNumberRequest();

        /// <summary>
        /// Requests if the ingtion status from the m16
        /// </summary>
        void SendIgnitionRequest();

        /// <summary>
        /// Request comms information from the MDT
        /// This basically requests a subset of the m16
        /// network information
        /// </summary>
        void SendCommsRequest();

        /// <summary>
        /// Requests trailer information from the m16
        /// </summary>
        void SendTrailerRequest();

        /// <summary>
        /// Sends a mass declaration to the MDT
        /// </summary>
        /// <param name="data">Data binary format for mass declaration data to send to the mdt</param>
        void SendMassDeclaration(MassDeclarationData data);

        /// <summary>
        /// / Send the TXD packet (MCC format) to the satelite
        /// The result will be an async return which will come in on the event setup by the 
        /// calling class
        /// </summary>
        /// <param name="mccSatellitePacket">The satelite transmit packet (Already converted to MCC format)</param>
        void SendSatelliteTxdDataPacket(Iridium_MCC_Packet mccSatellitePacket);

        /// <summary>
        /// Request a new set of Satelite information from the MDT, it will come in an async
        /// response.
        /// </summary>
        void SendSatelliteCheckStatus();

        /// <summary>
        /// Request the RXD Data packet from the satelite
        /// </summary>
        void SendSatelliteRxdDataPacketRead();

        /// <summary>
        /// Ask the MDT to clear the satelite RXD buffer
        /// </summary>
        void SendSatelliteRxdDataPacketClear(int MTMSN);

        /// <summary>
        /// Request the current MDT rules for driver points
        /// </summary>
        void RequestMdtRules();

        /// <summary>
        /// Request the driver points group id
        /// </summary>
        void RequestDriverPointsGroupId();

        /// <summary>
        /// Tell the M16 that a rule has been broken
        /// </summary>
        /// <param name="id">The broken rule id</param>
        /// <param name="points">The curent points score</param>
        /// <param name="output1"></param>
        /// <param name="output2"></param>
        /// <param name="sequenceNumber"></param>
        void SendMdtRuleBroken(int id, int points, int output1, int output2, int sequenceNumber);

        /// <summary>
        /// Tell the 16 that there has been a server side rule broken
        /// </summary>
        /// <param name="output1"></param>
        /// <param name="output2"></param>
        /// <param name="sequenceNumber"></param>
        void SendServerRuleBroken(int output1, int output2, int sequenceNumber);

        /// <summary>
        /// Inform the M16 that the current speed limit is
        /// </summary>
        /// <param name="speedLimit">Speed limit in kph</param>
        void SendSpeedLimit(int speedLimit);

        /// <summary>
        /// This will inform the MDT that we are fatigued
        /// </summary>
        /// <param name="subCommand"></param>
        void SendFatigueCommand(FatigueSubCommnad subCommand);

        /// <summary>
        /// Tell the M16 that we're starting a break
        /// </summary>
        /// <param name="breakTimeUtc">Break time in UTC</param>
        void SendFatigueStartBreak(DateTime breakTimeUtc);

        /// <summary>
        /// Request the current job state for the M16
        /// </summary>
        void RequestJobState();

        /// <summary>
        /// Set the job state of the m16
        /// </summary>
        /// <param name="value">One of the following values<pre>
        /// 0 - No job selected
        /// 1 - Job selected 
        /// 2 - On field assignment to assigning job 
        /// 3 - Start hire 
        /// 4 - Stop hire 
        /// 5 - Gointg to Bank 
        /// 6 - Returning to base 
        /// 7 - Waiting at ferry 
        /// 8 - Fleet useage (0 minutes) 
        /// 9 - Fleet usage (30 minutes) 
        /// 10 - Fleet usage (60 minutes
        /// </pre></param>
        void SendJobStateChanged(int value);

        /// <summary>
        /// Inform the M16 that OOfficial Arrived called
        /// </summary>
        void SendMDTStatusReport(MdtStatusReportType reportType);

        /// <summary>
        /// Sends a generic status report with the user entered code as defined in the 
        /// mdt settings such as:
        ///  15 - Commence Pre-Loading Inspection
        ///  16 - Completion Pre-Loading Inspection
        ///  17 - Official Arrived
        ///  18 - Cargo Loading perid
        ///  19 - Cargo Unloading Period
        /// </summary>
        /// <param name="reasonCode">01 - 99 reason code of report defined by user</param>
        /// <param name="inputNumber">1 or 2 drives MDT inputs</param>
        void SendStatusReport(byte reasonCode, byte inputNumber);

        /// <summary>
        /// Keeping as document shows, but not used, left it to set an individual output state
        /// </summary>
        /// <param name="outputWithState"></param>
        void SetOutputState(byte outputWithState);

        /// <summary>
        /// Ask the M16 what the login state is
        /// </summary>
        void RequestM16LoginState();

        /// <summary>
        /// Request input status from the M16
        /// </summary>
        void SendInputStatusRequest();

        /// <summary>
        /// For retro-break criteria 
        /// </summary>
        /// <param name="speedOnBreak">speed km/h - range 1 to 255</param>
        /// <param name="speedStartingBreak">speed km/h - range 1 to 255</param>
        /// <param name="minStationaryTime">mins = range 1 to 255</param>
        void SendRetroBreakInfo(int speedOnBreak, int speedStartingBreak, int minStationaryTime);

        /// <summary>
        /// Acknowledge that the retro-break has been added
        /// </summary>
        /// <param name="numberOfStationaryPeriods"></param>
        void SendRetorBreakAck(int numberOfStationaryPeriods);

        /// <summary>
        /// Sets the output for 5 seconds
        /// </summary>
        /// <param name="output"></param>
        void SendSetOutputFor5Seconds(int output);

        /// <summary>
        /// For tracking flags
        /// </summary>
        void RequestTrackingFlags();

        /// <summary>
        /// For recalibration
        /// </summary>
        void RequestRecalibrate();

        /// <summary>
        /// Engine data with no values filled in
        /// </summary>
        EngineData GetBlankEngineData();

        /// <summary>
        /// Every request method above answers through one of these events, so a handler must be
        /// attached before the request is sent or the reply is lost.
        /// </summary>
        event Error OnError;
        event SimCardNumber OnSimCardNumber;
        event MDTServerAddress OnMDTServerAddress;
        event MDTUnitID OnMDTUnitID;
        event EngineDataUpdated OnEngineData;
        event ListenerAddress OnListenerAddress;
        event M16VersionNumber OnM16VersionNumber;
        event NetworkNameDelegate OnNetworkName;
        event SerialNumberDelegate OnSerialNumber;
        event ImeiDelegate OnImei;
        event IgnitionDelegate OnIgnitionChanged;
        event M16CommsUpdate OnM16CommsUpdate;
        event CurrentTrailersDelegate OnNewTrailerList;
        event TrailerChanged OnTrailerChanged;
        event KeepAliveChanged OnKeepAliveChanged;
        event MassDeclarationMade OnMassDeclarationMade;
        event SatelliteStatusUpdate OnSatellilteStateChange;
        event SatelliteMccDataTxdResult OnSatelliteMCCPacketTxdResult;
        event SatelliteMccDataRxd OnSatelliteMCCPacketRxd;
        event MDTRulesChanged OnMdtRulesChanged;
        event DriverPointsVersionChanged OnDriverPointVersionChanged;
        event DriverPointsRuleBroken OnDriverPointsRuleBroken;
        event DriverPointsServerRuleBroken OnDriverPointsServerRuleBroken;
        event SpeedLimitRequired OnSpeedLimitRequired;
        event ArrivedDepartWaypoint OnArriveDepart;
        event InterfaceChannelsChanged OnInterfaceChannelsChanged;
        event WatchListChanged OnWatchListChanged;
        event RequestFatigue OnRequestFatigue;
        event JobStateChanged OnJobStateChanged;
        event M16LoginStateChanged OnM16LoginStateChanged;
        event InputStatusChanged OnInputStatusChanged;
        event RetroBreaksChanged OnRetroBreaksChanged;
        event TrackingFlagsChanged OnTrackingFlagsChanged;
        event OverSpeedAlert OnOverSpeedAlert;
        event M16QueueSizeDelegate OnQueueSizeChanged;

        /// <summary>
        /// UnitID and FleetID stay unset until the unit answers SendFleetUnitIdRequest.
        /// </summary>
        int UnitID { get; }
        int FleetID { get; }
        /// <summary>
        /// Major and Minor mirror the values given by OnM16VersionNumber.
        /// </summary>
        int Major { get; }
        int Minor { get; }
        SatelliteStatusData GetSatelliteStatusData { get; }
        WatchListStatus IsOnWatchList { get; }
        /// <summary>
        /// True while a SendSatelliteCheckStatus reply is still pending; until then
        /// GetSatelliteStatusData may hold an older reading.
        /// </summary>
        bool WaitingForSatelliteStatusData { get; }
        /// <summary>
        /// Holds the same count that OnQueueSizeChanged reports.
        /// </summary>
        int CurrentQueueSize { get; }
        EngineData CurrentEngineData { get; }
    }

    /// <summary>
    /// Values are the command bytes on the wire and must match the unit firmware, so none may be
    /// renumbered. They are not in order, and the DOWNLOAD group counts downward.
    /// </summary>
    public enum M16PacketType
	{
		GEN_RESET = 0x9F,
		GEN_IM_ALIVE_FULL = 0x90,
		GEN_IM_ALIVE = 0x91,
		GEN_CLEAR_SENDBUF = 0x9B,
		STATUS_REPORT = 0xC1,
		STATUS_POSITION_REPORT = 0xC3,
		GPS_ENGINE_HISTORY = 0xE1,
		CONFIG_NEW_FILE = 0xD1,
		CONFIG_SCHEDULE_INFO = 0xD6,
		CONFIG_SCHEDULE_CLEAR = 0xD7,
		CONFIG_NETWORK_INFO = 0xD5,
		CONFIG_CUSTOMER_INFO = 0xD8,
		CONFIG_ROUTE_UPDATE = 0xD9,
		CONFIG_ROUTE_DELETE = 0xDA,
		CONFIG_NEW_SETPT = 0xD3,
		CONFIG_TOTAL_ACTIVE = 0xD0,
		GEN_OUTPUT = 0x99,
		SYSTEM_AUTO_CALIBRATE = 0xFE,
        DOWNLOAD_PROGRAM = 0x8F,
        DOWNLOAD_VERIFY = 0x8E,
        DOWNLOAD_IO_BOX = 0x8D,
        DOWNLOAD_IO_BOX_VERIFY = 0x8C,
        DOWNLOAD_MDT = 0x88,
        DOWNLOAD_MDT_VERIFY = 0x87,
        NONE = 0

    }

    /// <summary>
    /// The members have no explicit values, so inserting or reordering one changes the numbers of
    /// all those after it.
    /// </summary>
    public enum FatigueSubCommnad
    {
        RequestFatigue,
        DriverFatigued,
        DriverNotFatigued,
        DriverStartsBreak,
        DriverEndsBreak,
        DriverMissedBreakStart,
        DriverFinishedBreakEarly
    }

    /// <summary>
    /// Whether the driver has missed any points on the watchlist
    /// </summary>
    public enum WatchListStatus
    {
        /// <summary>
        /// Unknown comes first, so a default value reads as not yet reported, never as No.
        /// </summary>
        Unknown,
        No,
        Yes
    }

    /// <summary>
    /// Control the login and logouts
    /// </summary>
    public enum m16LoginLogoutType
    {
        /// <summary>
        /// The position of each member is its value, so keep new members at the end.
        /// </summary>
        ManualLogout,
        Login,
        ForcedLogout,
        FailedPreTrip
    }
    /// <summary>
    /// The different force logout types (login state errors signalled by the 
    /// m16 system application)
    /// </summary>
    public enum M16LoginType
    {
        /// <summary>
        /// LoginSuccess is 0, so any non-zero value is a failure reason.
        /// </summary>
        LoginSuccess,
        CredentailFail,
        DriverInactive,
        CardInactive,
        PinIncorrect,
        LoggedIntoAnotherVehicle
    }

    /// <summary>
    /// Numbered from 0 in declared order; the trailing comments give each number and meaning, so an
    /// insertion moves every later state.
    /// </summary>
    public enum MdtStatusReportType
    {
        // Unsolicited
        None,			//0
        // Output Events for auxillery devices (e.g. I/Box) 
        AuxilleryState1,		//1 Commence Pre-Loading Inspection
        /// <summary>
        /// States 1 to 4 drive the auxiliary device outputs.
        /// </summary>
        AuxilleryState2,		//2 Completion Pre-Loading Inspection
        AuxilleryState3,		//3 Official Arrived
        AuxilleryState4,		//4 Cargo Loading
        // Output Events for Aux 2 Device (MDT)
        MdtState1,		// 5 - Cargo Unloading	
        /// <summary>
        /// States 5 to 8 drive the outputs of the MDT itself.
        /// </summary>
        MdtState2,		// 6 - Auto Weightgate Closed
        MdtState3,		// 7 - Auto Weightgate Opened	
        MdtState4,		// 8 - Crossing Complete	

    }

    /// <summary>
    /// Current retro break
    /// </summary>
    public struct RetroBreak
    {
        public DateTime StartTime;
        /// <summary>
        /// Null while the break is still going on.
        /// </summary>
        public DateTime? EndTime;
    }

    /// <summary>
    /// Tracking flags
    /// </summary>
    public struct TrackingFlags
    {
        /// <summary>
        /// When true, the unit is asked not to place phone calls once the ignition turns on.
        /// </summary>
        public bool DisablePhoneCallOnIgnitionOn;
    }

}
