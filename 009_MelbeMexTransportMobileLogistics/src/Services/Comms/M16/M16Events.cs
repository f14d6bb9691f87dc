using System;
using System.Collections.Generic;
using System.Net;
using static MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16.MCC_Iridium_Protocols;
using MelbeMex.Transport.Mobile.Logistics.Data.DriverPoints;
using MelbeMex.Transport.Mobile.Logistics.Data.OverSpeed;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16
{
    public delegate void Error(string msg);
    public delegate void SimCardNumber(string number);
    public delegate void MDTServerAddress(IPEndPoint address);
    public delegate void MDTUnitID(int Id);
    /// <summary>
    /// Carries the whole EngineData snapshot rather than single values, so a handler sees one
    /// consistent reading.
    /// </summary>
    public delegate void EngineDataUpdated(EngineData engineData);
    public delegate void ListenerAddress(IPEndPoint address);
    public delegate void M16VersionNumber(int major, int minor);
    public delegate void DriverPointsRuleBroken(int ruleId, int points);
    public delegate void DriverPointsVersionChanged(int groupId, int major, int minor);
    /// <summary>
    /// Unlike DriverPointsRuleBroken, this carries the GPS time, location and both outputs, because
    /// the rule was judged on the server side.
    /// </summary>
    public delegate void DriverPointsServerRuleBroken(int ruleId, int points, DateTime gpsTime, string location, int output1, int output2);
    public delegate void SpeedLimitRequired(bool required);
    public delegate void NetworkNameDelegate(string name);
    public delegate void SerialNumberDelegate(string number);
    public delegate void ImeiDelegate(string imei);
    public delegate void IgnitionDelegate(bool on);
    /// <summary>
    /// The odometer is given with the change, so distance can be credited to the right trailer.
    /// </summary>
    public delegate void TrailerChanged(bool attached, string trailer, int odometer);
    /// <summary>
    /// The three times let a handler tell sending, acknowledged and unacknowledged traffic apart;
    /// queueSize is the number of packets still waiting to go.
    /// </summary>
    public delegate void M16CommsUpdate(DateTime lastPacketSent, DateTime lastAckReceived, DateTime lastNonAckReceived,
        M16PacketType lastPacketType, int queueSize);
    public delegate void CurrentTrailersDelegate(List<string> trailers);
    public delegate void KeepAliveChanged(int seconds);
    /// <summary>
    /// The axle group masses break down the total mass for the given vehicle category and scales
    /// type.
    /// </summary>
    public delegate void MassDeclarationMade(MassDeclarationData.ScaleType scales, double mass,
                        int vehicleCategory, List<MassDeclarationData.AxleGroupMass> axleGroups);
    /// <summary>
    /// One event covers both directions: arrived true means arrival, false means departure; id
    /// names the waypoint.
    /// </summary>
    public delegate void ArrivedDepartWaypoint(bool arrived, int id, int flags);

    /// <summary>
    ///  A crreate object that contains information from the Satelite RXD packet
    /// </summary>
    /// <param name="iridiMCCRxdPacket">contains the Satelite RXD packet (MCC Format)</param>
    public delegate void SatelliteMccDataRxd(Iridium_MCC_Packet iridiMCCRxdPacket);

    /// <summary>
    /// A boolean value containing the result of the Satellite TXD request 
    /// and an integer value containing the Packet ID number
    /// </summary>
    /// <param name="result">contains the result of the Satellite TXD request</param>
    /// <param name="mccPacketID">contains the Satelite Packet ID number</param>
    public delegate void SatelliteMccDataTxdResult(bool result, int mccPacketID);

    /// <summary>
    /// This event contains the update event that is requested by the
    /// M16 class which will fire when some new SatelliteStatusData is available.
    /// </summary>
    /// <param name="Status">contains the current Satelite status read from the MDT</param>
    public delegate void SatelliteStatusUpdate(SatelliteStatusData Status);

    /// <summary>
    /// Informs clients that the MDT rules have changed
    /// </summary>
    /// <param name="mdtRules">list of mdt rule data for the MDT</param>
    public delegate void MDTRulesChanged(List<MDTRule> mdtRules);

    /// <summary>
    /// Maps each interface type to the channel number it now uses; the whole map is replaced at
    /// once, not patched.
    /// </summary>
    public delegate void InterfaceChannelsChanged(Dictionary<InterfaceType, int> channels);
    /// <summary>
    /// Whether the watchlist value has changed
    /// </summary>
    /// <param name="status">The new status of the watchlist</param>
    public delegate void WatchListChanged(WatchListStatus status);

    /// <summary>
    /// Delegate for when the M16 requests fatigue
    /// </summary>
    public delegate void RequestFatigue();

    /// <summary>
    /// Job state of mdt has been updated
    /// </summary>
    /// <param name="currentState">The current state for the MDT</param>
    public delegate void JobStateChanged(int currentState);

    /// <summary>
    /// The m16 login status has been changed
    /// </summary>
    /// <param name="driverUserId">driver's user id as specified by fleet</param>
    /// <param name="driverPin">driver's pin</param>
    /// <param name="loginType"></param>
    public delegate void M16LoginStateChanged(int driverUserId, int driverPin, M16LoginType loginType);

    /// <summary>
    /// For input status changed
    /// </summary>
    /// <param name="input1"></param>
    /// <param name="input2"></param>
    /// <param name="input3"></param>
    /// <param name="input4"></param>
    public delegate void InputStatusChanged(bool input1, bool input2, bool input3, bool input4);

    /// <summary>
    /// When our retro-break criteria has been updated in the mdt
    /// </summary>
    /// <param name="breaks"></param>
    public delegate void RetroBreaksChanged(List<RetroBreak> breaks);

    /// <summary>
    /// When the MDT should go through the process to account for
    /// the odometer drifting over time
    /// </summary>
    public delegate void M16Recalibrate();

    /// <summary>
    /// When tracking flags have changed
    /// </summary>
    /// <param name="flags"></param>
    public delegate void TrackingFlagsChanged(TrackingFlags flags);

    /// <summary>
    /// For overspeed alert
    /// </summary>
    /// <param name="alert"></param>
    public delegate void OverSpeedAlert(OverSpeedAlertData alert);

    /// <summary>
    /// m16 Queue size changed
    /// </summary>
    /// <param name="size"></param>
    public delegate void M16QueueSizeDelegate(int size);
}
