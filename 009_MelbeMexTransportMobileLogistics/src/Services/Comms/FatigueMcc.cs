/*
 * Carries driver fatigue data between this unit and an MCC link. Outgoing requests and break
 * notices are each wrapped as a single-segment DeviceLayer packet and handed to OnSendMessageToMcc
 * on the configured channel. Incoming payloads go through ParseDataPacket, which hands each
 * segment to a parser by type; the parser converts times to local time, raises the matching driver
 * event and then OnPacketReceived. Initialise supplies the name and channel, and
 * UpdateFleetAndVehicle supplies the fleet, vehicle and unit key that outgoing packets read, so
 * both should run before anything is sent.
 */
using System;
using log4net;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Fatigue;
using System.Collections.Generic;
using MelbeMex.Sys.Threading;
using MelbeMex.Sys.Config;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms
{
    /// <summary>
    /// This should be placed on the MCC app, behind the IMCCInterface, as an MCC add-on. 
    /// </summary>
    public class FatigueMcc : IMccInterface, MelbeMex.Sys.Services.IProvider, IDisposable, MelbeMex.Sys.IVersion
    {
        #region Logging

        private static readonly ILog _log = LogManager.GetLogger(typeof(FatigueMcc));

        #endregion

        #region delegates

        public delegate void DriverBreachesChanged(int driver, List<DriverBreach> breaches);
        /// <summary>
        /// minimumBreakLength carries the segment's MinLength through unchanged, alongside the
        /// breaks list.
        /// </summary>
        public delegate void DriverBreaksChanged(int driver, List<DriverBreak> breaks, int minimumBreakLength);
        public delegate void DriverFatigueHourChanged(int driver, List<FatigueHour> breaches);

        #endregion

        #region events


        /// <summary>
        /// These events are raised only from the parse methods, through the Safe* wrappers below,
        /// after times in the lists have been converted to local time.
        /// </summary>
        public event DriverBreachesChanged OnDriverBreachesChanged;
        public event DriverFatigueHourChanged OnDriverFatigueHourChanged;
        public event DriverBreaksChanged OnDriverBreaksChanged;
        public event FatigueSummaryChanged OnFatigueSummaryChanged;

        public delegate void FatigueSummaryChanged(int driverID, FatigueSummary fatigueSummary);

        #endregion

        public FatigueMcc()
        {
        }

        #region IMCCInterface Members

        /// <summary>
        /// Stays 0 until Initialise or the Channel setter assigns it; SendMessageToMcc passes it
        /// with every outgoing packet.
        /// </summary>
        private int _channel;
        public int Channel
        {
            get { return _channel; }
            set { _channel = value; }
        }

        public InterfaceType InterfaceType
        {
            get { return InterfaceType.Fatigue; }
        }

        public bool ReceiveOldProtocolPacketsOnDefaultChannel
        {
            get { return false; }
        }

        public void SetResponseTimer(ResponseTimer timer)
        {
        }

        /// <summary>
        /// Outgoing bytes leave this class only through this event, which SendMessageToMcc invokes
        /// directly.
        /// </summary>
        public event SendMessageToMcc OnSendMessageToMcc;
        public event MccPacketDelegate OnPacketReceived;

        int _fleetId;
        int _vehicleId;
        UnitKey _unitKey;

        public void UpdateFleetAndVehicle(int fleetId, int vehicleId, UnitKey unit, bool unitFirstInitialised)
        {
            // Non-positive ids are ignored as a whole, so the previous fleet, vehicle and unit key
            // all stay in place, including the unit key passed in this call.
            if (fleetId <= 0 || vehicleId <= 0)
                return;
            _fleetId = fleetId;
            _vehicleId = vehicleId;
            _unitKey = unit;
        }

        public bool ParseDataPacket(byte[] payloadData)
        {
            // The payload is decoded once, and each segment in it is dispatched on its own. Each
            // parser catches its own exceptions, so a bad segment is logged and later segments are
            // still handled.
            DeviceLayer deviceLayer = new DeviceLayer();
            deviceLayer.Decode(payloadData);
            foreach (SegmentLayer segLayer in deviceLayer.Segments)
            {
                // The raw segment type byte is cast to the fatigue enum. Values outside the
                // handled cases fall to the default branch and are only logged.
                switch ((FatigueSegmentTypes) segLayer.Type)
                {
                    case FatigueSegmentTypes.SendDriverBreaches:
                        ParseDriverBreaches(segLayer);
                        break;
                    case FatigueSegmentTypes.SendDriverBreaks:
                        ParseDriverBreaks(segLayer);
                        break;
                    case FatigueSegmentTypes.SendDriverFatigueSummary:
                        ParseDriverFatigueSummary(segLayer);
                        break;
                    case FatigueSegmentTypes.SendFatigueHour:
                        ParseFatigueHour(segLayer);
                        break;
                    default:
                        _log.ErrorFormat("Fatigue Interface received unknown segment {0}", segLayer.Type);
                        break;
                }
            }
            // Returns true whenever decoding and the loop finish, even if every segment was
            // unknown or failed to parse.
            return true;
        }

        public bool AcknowledgeReceived(IMccPacket packet)
        {
            // Acknowledgements and retry failures are accepted without any resend or state change.
            return true;
        }

        public bool PayloadRetryFail(IMccPacket packet)
        {
            return true;
        }

        public bool IsKeepAlive(IMccPacket packet)
        {
            // No packet on this interface is ever treated as a keep-alive.
            return false;
        }


        #endregion

        private string _name;
        #region IProvider Members

        public string Description
        {
            get { return "MCC interface for Fatigue"; }
        }

        public void Initialise(string name, IConfigSection configSection)
        {
            _name = name;
            // Reads the "Channel" key from the provider's config section, passing 3 as the
            // fallback value.
            _channel = configSection["Channel", 3];
        }

        public string Name
        {
            get { return _name; }
        }

        public void Dispose()
        {
        }

        #endregion

        #region IVersion Members

        public string VersionNumber
        {
            get
            {
                return string.Format("{0}.{1}", MajorNumber, MinorNumber);
            }
        }

        public int MajorNumber
        {
            get
            {
                return this.GetType().Assembly.GetName().Version.Major;
            }
        }

        public int MinorNumber
        {
            get
            {
                return this.GetType().Assembly.GetName().Version.Minor;
            }
        }

        public DateTime Date
        {
            get
            {
                // This is the creation time of the assembly file on disk, so copying or
                // reinstalling the file changes it.
                return (new System.IO.FileInfo(this.GetType().Assembly.ManifestModule.FullyQualifiedName)).CreationTime;
            }
        }

        #endregion

        #region Parsing Received Packets

        private void ParseDriverBreaches(SegmentLayer segment)
        {
            try
            {
                // The segment constructor parses the raw segment. Any failure there, or in the
                // event handlers called below, ends up in the catch and is logged as a read error.
                SendDriverBreachesSegment driverBreaches = new SendDriverBreachesSegment(segment);
                List<DriverBreach> driverBreachesLocalTime = new List<DriverBreach>();
                foreach (DriverBreach breach in driverBreaches.Breaches)
                {
                    // Each breach is rebuilt with both times converted to local time, so listeners
                    // never see the UTC values from the wire.
                    driverBreachesLocalTime.Add(new DriverBreach(
                        breach.StartBreach.ToLocalTime(), breach.EndBreach.ToLocalTime(), (breach).Description));
                }
                

                _log.InfoFormat("driver breaches cmd received: driver {0} with {1} breaches",
                  driverBreaches.Driver, driverBreachesLocalTime.Count);

                // The data event fires before OnPacketReceived, so listeners already hold the new
                // breaches when the receipt is signalled.
                SafeBreachesChanged(driverBreaches.Driver, driverBreachesLocalTime);
                SafePacketReceived(DateTime.Now, MCCPacketType.FatigueDriverBreaches);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The stack trace is dropped, and no event
                // fires for this segment.
                _log.ErrorFormat("Error reading Fatigue Breaches Packet. {0}", ex.Message);
            }
        }

        private void ParseFatigueHour(SegmentLayer segment)
        {
            try
            {
                SendFatigueHourSegment driverFatigueHour = new SendFatigueHourSegment(segment);
                List<FatigueHour> driverFatigueHourLocalTime = new List<FatigueHour>();
                foreach (FatigueHour hour in driverFatigueHour.FatigueHours)
                {
                    // Only StartTime is converted to local time; Type and Location are copied as
                    // they are.
                    driverFatigueHourLocalTime.Add(new FatigueHour(hour.StartTime.ToLocalTime(), hour.Type, hour.Location));
                }
                 
                _log.InfoFormat("driver fatigue hour cmd received: driver {0} with {1} fatigue hour history",
                  driverFatigueHour.Driver, driverFatigueHourLocalTime.Count);

                SafeFatigueHourChanged(driverFatigueHour.Driver, driverFatigueHourLocalTime);
                SafePacketReceived(DateTime.Now, MCCPacketType.DriverFatigueHour);
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("Error reading Fatigue Hour Packet. {0}", ex.Message);
            }
        }

        private void ParseDriverBreaks(SegmentLayer segment)
        {
            try
            {
                SendDriverBreaksSegment driverBreaks = new SendDriverBreaksSegment(segment);
                List<DriverBreak> driverBreaksLocalTime = new List<DriverBreak>();
                foreach (DriverBreak breach in driverBreaks.Breaks)
                {
                    // Break start becomes local time; length, continuity flag and type are copied
                    // unchanged.
                    driverBreaksLocalTime.Add(new DriverBreak(
                        breach.StartBreak.ToLocalTime(), breach.BreakLength, breach.IsContinuousBreak, breach.BreakType));
                }
                
                _log.InfoFormat("Driver breaks cmd received: driver {0} with {1} breaks",
                  driverBreaks.Driver, driverBreaksLocalTime.Count);

                SafeBreaksChanged(driverBreaks.Driver, driverBreaksLocalTime, driverBreaks.MinLength);

                SafePacketReceived(DateTime.Now, MCCPacketType.FatigueDriverBreaks);
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("Error reading Fatigue Brakes Packet. {0}", ex.Message);
            }
        }

        private void ParseDriverFatigueSummary(SegmentLayer segment)
        {
            try
            {
                SendDriverFatigueSummarySegment driverFatigue = new SendDriverFatigueSummarySegment(segment);
                // Unlike the list parsers, the summary is passed on exactly as decoded, with no
                // local-time conversion.
                SafeFatigueSummaryChanged(driverFatigue.Driver, driverFatigue.Summary);
                SafePacketReceived(DateTime.Now, MCCPacketType.FatigueSummary);

                // Logged after the events, so an exception from a handler skips this log line and
                // goes to the catch instead.
                _log.InfoFormat("Driver Fatigue Summary cmd received: driver {0} time {1}",
                    driverFatigue.Driver, driverFatigue.Summary.CurrentTime);
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("Error reading Fatigue Summary Packet. {0}", ex.Message);
            }
        }

        #endregion
        #region send data to MCC

        /// <summary>
        /// Request Driver's Breaches for the last two weeks.
        /// A call-back updates view with data
        /// </summary>
        /// <param name="driver"></param>
        public void RequestBreaches(Int32 driver)
        {
            RequestDriverBreachesSegment driverBreaches = new RequestDriverBreachesSegment();
            driverBreaches.Fleet = _fleetId;
            driverBreaches.Driver = driver;
            // The window is computed in UTC: with EndTime at noon UTC, StartTime is noon UTC
            // fourteen days earlier. Vehicle is not set on this request, unlike the others.
            driverBreaches.EndTime = DateTime.Now.ToUniversalTime();
            driverBreaches.StartTime = driverBreaches.EndTime.AddDays(-14);
            
            _log.DebugFormat("requesting Driver's {0} breaches for the last two weeks",
                          driver);

            SendMessageToMcc(driverBreaches, MCCPacketType.FatigueDriverBreaches);
        }

        public void RequestFatigueHours(Int32 driver, byte numOfDays)
        {
            RequestFatigueHourSegment driverFatigueHours = new RequestFatigueHourSegment();
            driverFatigueHours.Fleet = _fleetId;
            driverFatigueHours.Driver = driver;
            driverFatigueHours.Vehicle = _vehicleId;
            // NumOfDays is a byte, so callers can request 0 to 255 days of history.
            driverFatigueHours.NumOfDays = numOfDays;
            
            _log.DebugFormat("requesting Driver's {0} fatigue history for the last two weeks",
                          driver);

            SendMessageToMcc(driverFatigueHours, MCCPacketType.DriverFatigueHour);
        }

        /// <summary>
        /// Request Driver's Breaks - Preferences Screen.  A call-back updates the info in the view
        /// </summary>
        /// <param name="driver"></param>
        public void RequestBreaks(Int32 driver)
        {
            RequestDriverBreaksSegment breaks = new RequestDriverBreaksSegment();
            breaks.Driver = driver;
            breaks.Fleet = _fleetId;
            breaks.Vehicle = _vehicleId;

            
            _log.DebugFormat("requesting Driver's {0} breaks",
                          driver);

            SendMessageToMcc(breaks, MCCPacketType.FatigueDriverBreaks);          
        }

        /// <summary>
        /// Request Driver's Fatigue Summary - Preferences Screen.  A call-back updates the info in the view
        /// </summary>
        /// <param name="driver"></param>
        public void RequestFatigueSummary(Int32 driver)
        {
            RequestDriverFatigueSummarySegment fatigue = new RequestDriverFatigueSummarySegment();
            fatigue.Driver = driver;
            fatigue.Fleet = _fleetId;
            fatigue.Vehicle = _vehicleId;
            
            _log.DebugFormat("requesting Driver's {0} fatigue summary",
                          driver);

            SendMessageToMcc(fatigue, MCCPacketType.FatigueSummary);
        }

        /// <summary>
        /// Send when Driver stops/starts break.
        /// </summary>
        /// <param name="driver"></param>
        /// <param name="start"></param>
        public void SendOnBreak(Int32 driver, bool start, DateTime time, BreakType breakType)
        {
            DriverOnBreakSegment onBreakSegment = new DriverOnBreakSegment();
            onBreakSegment.Fleet = _fleetId;
            onBreakSegment.Vehicle = _vehicleId;
            onBreakSegment.Driver = driver;
            onBreakSegment.OnBreak = start;
            // The time is converted to UTC before sending. A DateTime of Unspecified kind is
            // treated as local time by ToUniversalTime.
            onBreakSegment.BreakTime = time.ToUniversalTime();
            onBreakSegment.BreakType = breakType;
            
            _log.DebugFormat("send driver {0} start {1} {2}",
                          driver, breakType, start);

            this.SendMessageToMcc(onBreakSegment, MCCPacketType.FatigueDriverOnBreak);
        }

        private void SendMessageToMcc(SegmentLayer segment, MCCPacketType packetType)
        {
            DeviceLayer deviceLayer = new DeviceLayer();
            // Every outgoing packet is a SendMesg command stamped with the unit id, hardware and
            // serial number from the last valid UpdateFleetAndVehicle call.
            deviceLayer.Type = (byte)ProtocolCommand.SendMesg;
            deviceLayer.UnitId = _unitKey.UnitId;
            deviceLayer.Hardware = _unitKey.Hardware;
            deviceLayer.SerialNumber = _unitKey.SerialNumber;
            deviceLayer.StandardDeviceFlag = true;
            List<SegmentLayer> list = new List<SegmentLayer>();
            list.Add(segment);
            // Exactly one segment goes in each outgoing packet. The receive side, by contrast,
            // loops over any number of segments.
            deviceLayer.Segments = list;

            OnSendMessageToMcc(deviceLayer.GetBytes(), _channel, packetType, false);
        }

        #endregion
        #region event wrapper

        /// <summary>
        /// Each wrapper unpacks its params array by position with hard casts, so callers must pass
        /// the arguments in the delegate's order and with its exact types; otherwise an
        /// InvalidCastException is thrown. With no subscribers, nothing happens.
        /// </summary>
        protected void SafePacketReceived(params object[] obj)
        {
            if (OnPacketReceived != null)
            {
                OnPacketReceived((DateTime)obj[0], (MCCPacketType)obj[1]);
            }
        }

        protected void SafeBreachesChanged(params object[] obj)
        {
            if (OnDriverBreachesChanged != null)
            {
                OnDriverBreachesChanged((int)obj[0], (List<DriverBreach>)obj[1]);
            }
        }

        protected void SafeFatigueHourChanged(params object[] obj)
        {
            if (OnDriverFatigueHourChanged != null)
            {
                OnDriverFatigueHourChanged((int)obj[0], (List<FatigueHour>)obj[1]);
            }
        }

        protected void SafeBreaksChanged(params object[] obj)
        {
            if (OnDriverBreaksChanged != null)
            {
                // The third element must be a boxed int, the minimum break length, to match
                // DriverBreaksChanged.
                OnDriverBreaksChanged((int)obj[0], (List<DriverBreak>)obj[1], (int)obj[2]);
            }
        }

        protected void SafeFatigueSummaryChanged(params object[] obj)
        {
            if (OnFatigueSummaryChanged != null)
            {
                OnFatigueSummaryChanged((int)obj[0], (FatigueSummary)obj[1]);
            }
        }



        #endregion


        internal void SendRetrospectiveBreak(int driver, DateTime startBreak, DateTime endBreak, int odometer, int totalFuel, BreakType breakType)
        {
            // This overload is for breaks without a position fix. It sends GPS time as
            // DateTime.MinValue, device time as the current UTC time, and zero for latitude,
            // longitude, speed and heading.
            SendRetrospectiveBreak(driver, startBreak, endBreak, odometer, totalFuel,
                DateTime.MinValue, DateTime.UtcNow, 0, 0, 0, 0, breakType); 
        }

        internal void SendRetrospectiveBreak(int driver, DateTime startBreak, DateTime endBreak, int odometer, int totalFuel,
            DateTime gpsTime, DateTime deviceTime, double latitude, double longitude, int speed, int heading, BreakType breakType)
        {
            DriverRetrospectiveBreakSegment retroBreakSegment = new DriverRetrospectiveBreakSegment();
            retroBreakSegment.Fleet = _fleetId;
            retroBreakSegment.Vehicle = _vehicleId;
            retroBreakSegment.Driver = driver;
            // Break start and end are converted to UTC, but gpsTime and deviceTime are sent as
            // given, so callers must supply them already in the form the segment expects.
            retroBreakSegment.StartBreak = startBreak.ToUniversalTime();
            retroBreakSegment.EndBreak = endBreak.ToUniversalTime();
            retroBreakSegment.GpsTime = gpsTime;
            retroBreakSegment.DeviceTime = deviceTime;
            retroBreakSegment.Latitude = latitude;
            retroBreakSegment.Longitude = longitude;
            retroBreakSegment.Speed = speed;
            retroBreakSegment.Heading = heading;
            retroBreakSegment.Odometer = odometer;
            retroBreakSegment.TotalFuel = totalFuel;
            retroBreakSegment.BreakType = breakType;


            _log.DebugFormat("send driver {0} retro break start {1} end {2}",
                        driver, startBreak, endBreak);

            this.SendMessageToMcc(retroBreakSegment, MCCPacketType.FatigueRetrospectiveBreak);
        }
    }
}
