using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Android.OS;
using log4net;
using MelbeMex.Services.DownloadUpdates;
using MelbeMex.Sys;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Downloads;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.DefectReport;
using MelbeMex.Transport.GenericProtocol.Logistics.Documents;
using MelbeMex.Transport.GenericProtocol.Logistics.IncidentReport;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Container;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.History;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.GenericProtocol.Logistics.Message;
using MelbeMex.Transport.GenericProtocol.Logistics.PreDefinedFunction;
using MelbeMex.Transport.GenericProtocol.Logistics.SafeJourney;
using MelbeMex.Transport.GenericProtocol.Logistics.TrackableAsset;
using MelbeMex.Transport.GenericProtocol.Logistics.Trailer;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms
{
#pragma warning disable 618

    /// <summary>
    /// Logistics-protocol handler built on BaseMccDataHandler: it overrides the send, acknowledge,
    /// retry and keep-alive hooks and keeps the driver, timing and third-party app state that its
    /// headers and update checks need.
    /// </summary>
    public class LogisticsDataHandler : BaseMccDataHandler 
    {
        private static ILog _log = LogManager.GetLogger(typeof (LogisticsDataHandler));
        /// <summary>
        /// Both view models are resolved from ServiceContainer when the handler is constructed; the
        /// status bar supplies the device id for asset reports and the logistics view model
        /// supplies the last association id at login and the current profile's config version and
        /// name.
        /// </summary>
        private readonly StatusBarViewModel _statusBarViewModel = ServiceContainer.Resolve<StatusBarViewModel>();
        protected readonly LogisticsViewModel _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
        

        /// <summary>
        /// Driver id written into every header unless the last-driver rule in SendLogisticsPacket
        /// applies; set by a successful login response, a cached login or ReUseLoginProperties, and
        /// reset to 0 by Initialise and LogoutComplete.
        /// </summary>
        private int _driverId;
        /// <summary>
        /// Copy of _driverId taken when Logout sends, so post-trip answers and other segments sent
        /// after the logout ack has zeroed _driverId still name the driver who was logged in.
        /// </summary>
        private int _lastDriverId;
        /// <summary>
        /// Number of keep-alives sent while a login response is awaited; KeepAlive compares it with
        /// a limit to decide when the login has timed out.
        /// </summary>
        private int _loginKeepAlives;
        /// <summary>
        /// GPS fix time recorded when a login or logout header is built, then reused when a header
        /// asks for stored values.
        /// </summary>
        private DateTime _lastLoginLogoffGpsTime;
        /// <summary>
        /// Seconds between device clock and GPS fix recorded alongside _lastLoginLogoffGpsTime,
        /// replayed as DeviceTimer when stored values are requested.
        /// </summary>
        private int _lastLoginLogoffTime;
        /// <summary>
        /// Set by ProfileUpdated; it stays 0 until then, in which case the satellite login limit
        /// computed in KeepAlive is 0 and the first counted keep-alive already reaches it.
        /// </summary>
        private int _satelliteLoginTimeOut;
        /// <summary>
        /// Third-party app versions merged by package name in CheckForUpdates; ParseDownloadHeader
        /// finds the entry for an incoming header by its Name, so headers for packages not seen
        /// here are dropped.
        /// </summary>
        private List<Talon3rdPartyAppVersionInfo> _appInfo;

        public override InterfaceType InterfaceType
        {
            get { return InterfaceType.Logistics; }
        }

        /// <summary>
        /// Returns false, so this handler does not claim old-protocol packets on the default
        /// channel.
        /// </summary>
        public override bool ReceiveOldProtocolPacketsOnDefaultChannel
        {
            get { return false; }
        }

        /// <summary>
        /// Base initialisation runs first; then the driver id is cleared and the third-party app
        /// list is replaced with an empty one, discarding entries from any earlier run.
        /// </summary>
        public override void Initialise(string name, IConfigSection configSection)
        {
            base.Initialise(name, configSection);
            _driverId = 0;
            // CheckForUpdates and ParseDownloadHeader dereference this list, so Initialise must
            // run before either is reached.
            _appInfo = new List<Talon3rdPartyAppVersionInfo>();
        }

        /// <summary>
        /// Decodes the payload into a DeviceLayer and handles each of its segments in order; a
        /// header segment or other unmapped type is mapped to UnknownPacket and only logged, and
        /// the method returns true in every case that does not throw.
        /// </summary>
        public override bool ParseDataPacket(byte[] payloadData)
        {
            var dev = new DeviceLayer();
            dev.Decode(payloadData);

            // Segments are handled one after another, so a packet carrying several segments raises
            // their events in the order they were encoded; an exception from one Parse method
            // stops the loop for the rest.
            foreach (SegmentLayer seg in dev.Segments)
            {
                // ToPacketType converts the segment's wire number into an MCCPacketType value so
                // the cases below can match on it; numbers missing from WireTypes fall to the
                // default branch.
                switch (ToPacketType(seg.Type))
                {
                    case (int) MCCPacketType.Login_Response:
                        ParseLoginResponse(seg);
                        break;
                    case (int) MCCPacketType.Force_Logout:
                        ParseForceLogout(seg);
                        break;
                    case (int) MCCPacketType.Send_List:
                        ParseList(seg);
                        break;
                    case (int) MCCPacketType.Job_Create:
                        ParseCreateJob(seg);
                        break;
                    case (int) MCCPacketType.Job_Cancel:
                        ParseCancelJob(seg);
                        break;
                    case (int) MCCPacketType.Job_Add_Leg:
                        ParseAddLeg(seg);
                        break;
                    case (int) MCCPacketType.Job_Delete_Leg:
                        ParseDeleteLeg(seg);
                        break;
                    case (int) MCCPacketType.Job_Add_Action:
                        ParseAddAction(seg);
                        break;
                    case (int) MCCPacketType.Job_Delete_Action:
                        ParseDeleteAction(seg);
                        break;
                    case (int) MCCPacketType.Send_Message_To_Unit:
                        ParseSendMessage(seg);
                        break;
                    case (int) MCCPacketType.Send_Trailer_Id:
                        ParseSendTrailer(seg);
                        break;
                    case (int) MCCPacketType.PredefinedFunctionStart:
                        ParsePreDefinedFunction(seg);
                        break;
                    case (int) MCCPacketType.Firmware_Version_Numbers:
                        ParseSendVersionNumbers(seg);
                        break;
                    case (int) MCCPacketType.Leg_New_Ids:
                        ParseSendCreatedLegId(seg);
                        break;
                    case (int) MCCPacketType.Job_Action_New_Ids:
                        ParseSendCreatedJobActionId(seg);
                        break;
                    case (int) MCCPacketType.Leg_Action_New_Ids:
                        ParseSendCreatedLegActionId(seg);
                        break;
                    case (int) MCCPacketType.Error_Message:
                        ParseErrorMessage(seg);
                        break;
                    case (int) MCCPacketType.Job_History:
                        ParseJobHistory(seg);
                        break;
                    case (int) MCCPacketType.Job_History_Detailed:
                        ParseJobHistoryDetailed(seg);
                        break;
                    case (int) MCCPacketType.Download_Header:
                        ParseDownloadHeader(seg);
                        break;
                    case (int) MCCPacketType.Download_Data:
                        ParseDownloadSegment(seg);
                        break;
                    case (int) MCCPacketType.Download_Verify:
                        ParseDownloadVerify(seg);
                        break;
                    case (int) MCCPacketType.MultiList:
                        ParseMultiList(seg);
                        break;
                    case (int) MCCPacketType.Document_Manifest:
                        ParseDocumentManifest(seg);
                        break;
                    case (int) MCCPacketType.AssociationChange:
                        ParseAssociationChange(seg);
                        break;
                    case (int) MCCPacketType.AssociationError:
                        ParseAssociationError(seg);
                        break;
                    case (int) MCCPacketType.SafeJourneyPlan:
                        ParseSafeJourneyPlan(seg);
                        break;
                    case (int) MCCPacketType.SafeJourneyPlanStatusChange:
                        ParseSafeJourneyPlanStatusChange(seg);
                        break;
                    case (int) MCCPacketType.SendFleetTrailers:
                        ParseSendFleetTrailers(seg);
                        break;
                    case (int) MCCPacketType.Defects:
                        ParseDefects(seg);
                        break;
                    case (int) MCCPacketType.UnitCreatedDefect:
                        ParseUnitCreatedDefectAck(seg);
                        break;
                    case (int) MCCPacketType.DefectExtraData:
                        ParseDefectExtraData(seg);
                        break;
                    case (int) MCCPacketType.EventRefresh:
                        ParseEventRefreshData(seg);
                        break;
                    case (int) MCCPacketType.UnitCreatedIncident:
                        ParseUnitCreatedIncidentAckData(seg);
                        break;
                    case (int) MCCPacketType.Incidents:
                        ParseIncidents(seg);
                        break;
                    case (int) MCCPacketType.IncidentExtraData:
                        ParseIncidentExtraData(seg);
                        break;
                    case (int) MCCPacketType.RequestListAck:
                        // The generic ParseSegment route builds the segment type from the raw
                        // segment by reflection, raises the packet-received event with the given
                        // type, then invokes the Fire callback.
                        ParseSegment<RequestListAckSegment>(seg, MCCPacketType.RequestListAck,
                                                            FireRequestListAckSegmentReceived);
                        break;
                    case (int) MCCPacketType.SendAssetDefects:
                        ParseSegment<DefectsForAssetSegment>(seg, MCCPacketType.SendAssetDefects, FireDefectsForAssetReceived);
                        break;
                    case (int) MCCPacketType.AssociationSync:
                        // Sync and refresh segments are reported to packet-received listeners
                        // under AssociationChange, and warnings below under AssociationError, so
                        // listeners keyed on those types see them as well.
                        ParseSegment<AssociationSyncSegment>(seg, MCCPacketType.AssociationChange, FireAssociationSyncReceived);
                        break;
                    case (int) MCCPacketType.AssociationRefresh:
                        ParseSegment<AssociationRefreshSegment>(seg, MCCPacketType.AssociationChange, FireAssociationRefreshReceived);
                        break;
                    case (int) MCCPacketType.AssociationWarning:
                        ParseSegment<AssociationWarningSegment>(seg, MCCPacketType.AssociationError, FireAssociationWarningReceived);
                        break;
                    case (int) MCCPacketType.SendAssetIncidents:
                        ParseSegment<IncidentsForAssetSegment>(seg, MCCPacketType.SendAssetIncidents, FireIncidentsForAssetReceived);
                        break;
                    // Unmapped segments are logged with their raw wire number and skipped; the
                    // loop carries on with the next segment.
                    default:
                        _log.ErrorFormat("Logsitics Interface received unknown segment {0}", seg.Type);
                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// These internal helpers let other parts of the app send defect and incident segments that
        /// they built themselves; each goes through the header path, so a unit-created defect sent
        /// with no driver logged in carries the last driver's id.
        /// </summary>
        internal void SendUnitCreatedDefect(UnitCreatedDefectSegment seg)
        {
            SendLogisticsPacket(seg, MCCPacketType.UnitCreatedDefect);
        }

        internal void SendDefectNote(DefectNoteSegment seg)
        {
            SendLogisticsPacket(seg, MCCPacketType.DefectNote);
        }

        internal void SendDefectReqExtraData(DefectReqExtraDataSegment seg)
        {
            SendLogisticsPacket(seg, MCCPacketType.DefectExtraData);
        }

        internal void SendIncidentReqExtraData(IncidentReqExtraDataSegment seg)
        {
            SendLogisticsPacket(seg, MCCPacketType.IncidentExtraData);
        }

        internal void SendUnitCreatedIncident(UnitCreatedIncidentSegment seg)
        {
            SendLogisticsPacket(seg, MCCPacketType.UnitCreatedIncident);
        }

        internal void SendIncidentNote(IncidentNoteSegment seg)
        {
            SendLogisticsPacket(seg, MCCPacketType.IncidentNote);
        }

        /// <summary>
        /// Decides from a sent packet's ack whether that packet is finished: true for the last part
        /// of a split packet and for ordinary segments, false for earlier split parts, login,
        /// keep-alive and asset acks.
        /// </summary>
        public override bool AcknowledgeReceived(IMccPacket packet)
        {
            bool spIsLastSplitPacket = false;
            // Split packets are judged only by position: with PacketTotal 4, acks for parts 1 to 3
            // return false and the ack for part 4 returns true, without looking at the segment
            // type.
            if (packet.PacketTotal > 1)
            {
                if (packet.PacketTotal == packet.PacketNumber)
                {
                    _log.Debug("Ack received for last split packet return true");
                    return true;
                }
                else
                {
                    _log.Debug("Ack received for a split packet return false");
                    return false;
                }
            }

            // For a single packet the payload type is read past the header, so a login ack yields
            // Login, not the header's type.
            int segmentType = GetSegmentType(packet);
            _log.DebugFormat("Ack received: {0}", segmentType);
            if (segmentType == (int) MCCPacketType.Login)
            {
                // A login ack only means the packet arrived; the state moves to awaiting the
                // response and KeepAlive starts counting toward the login timeout.
                AwaitingLoginResponse = MccDataHandlerLoginStatus.AwaitingLoginResponse;
                KeepAlive();
            }
            else if (segmentType == (int) MCCPacketType.Logout)
            {
                // The logout ack is the point where the driver id is cleared and status becomes
                // LoggedOut, not when Logout sends.
                LogoutComplete();
                spIsLastSplitPacket = true;
            }
            else if (segmentType != (int) MCCPacketType.KeepAlive &&
                     segmentType != (int) MCCPacketType.Asset)
            {
                // Keep-alive and asset acks fall through with false, as does the -1 type of a
                // packet with no readable segments, since -1 matches none of the compared types
                // and so reaches this branch.
                spIsLastSplitPacket = true;
            }
            return spIsLastSplitPacket;
        }


        /// <summary>
        /// Called when a packet's retries are used up; the return value asks for comms to be reset,
        /// which is true for a login while a cached login is being processed and for any segment
        /// other than login, keep-alive and asset.
        /// </summary>
        public override bool PayloadRetryFail(IMccPacket packet)
        {
            bool resetComs = false;
            int segmentType = GetSegmentType(packet);
            if (segmentType == (int) MCCPacketType.Login)
            {
                // A failed login always drops the awaiting state, so KeepAlive stops counting
                // login keep-alives.
                AwaitingLoginResponse = MccDataHandlerLoginStatus.NoLogin;
                // Without a cached login, the failure is reported to listeners as no MCC
                // connection and no reset is requested.
                if (!IsLoginCacheBeingProcessed)
                {
                    _log.Debug("Payload Data failed for login, fire No_MCC_Con event");
                    FireLoginStatusChanged(false, NO_MCC_CONNECTION, false);
                }
                else
                {
                    _log.Debug("Payload Data failed for login, resend cached login");
                    resetComs = true;
                }
            }
            else if (segmentType == (int) MCCPacketType.KeepAlive ||
                     segmentType == (int) MCCPacketType.Asset)
            {
                // Lost keep-alive and asset packets are only logged; they are sent again on the
                // next cycle, so no reset is requested.
                _log.ErrorFormat("No Reply from MCC for message cmd {0}", segmentType);
            }
            else
            {
                // Every other segment type, including unreadable packets with type -1, requests a
                // comms reset.
                _log.ErrorFormat("No Reply from MCC for message cmd {0}, retry", segmentType);
                resetComs = true;
            }

            return resetComs;
        }

        /// <summary>
        /// Asset packets are treated as keep-alives here, matching how the ack and retry paths
        /// ignore them.
        /// </summary>
        public override bool IsKeepAlive(IMccPacket packet)
        {
            int segmentType = GetSegmentType(packet);
            if (segmentType == (int) MCCPacketType.KeepAlive ||
                segmentType == (int) MCCPacketType.Asset)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds and sends the login segment, collecting list ids and versions from the status,
        /// phone, jobs, address, fuel and defect models and the pre-trip and post-trip services;
        /// each block runs in its own try, so a missing or failing source leaves those fields at
        /// the segment's defaults instead of stopping the login.
        /// </summary>
        protected override void CreateLoginPacket(string username, string password, int odometer, bool terminalLogin)
        {
            // Get the last association Id
            var task = _logisticsViewModel.Logistics.TrackableAssetsModel.GetLastAssociationId();
            // Blocks the calling thread until the association id is read, so this method must not
            // be called where that task needs the same thread to complete.
            task.Wait();
            var lastAssociationId = task.Result;

            // The unit check runs after the association lookup, so that lookup happens even when
            // the method then throws.
            if (Unit == null)
            {
                _log.Error("Mcc not initialised");
                throw new Exception("Mcc not initialised, can't login");
            }

            _log.DebugFormat("Sending Login packet to the MCC for user {0}", username);

            // Username and password must be numeric; a non-numeric value throws FormatException
            // out of this method, since these parses are outside any try.
            var driverId = Int32.Parse(username);
            UserName = driverId.ToString();
            // Marks the login as started before the packet is built; AcknowledgeReceived later
            // moves it to awaiting the response.
            AwaitingLoginResponse = MccDataHandlerLoginStatus.LoginStarted;

            var seg = new LoginSegment();
            seg.DriverId = driverId;
            seg.Pin = Int32.Parse(password);
            seg.TerminalLogin = terminalLogin;

            // Sending the last known association id lets the MCC compare it with its own
            // association state for this unit.
            seg.LastAssociationId = lastAssociationId;

            // The serial block is inside a try, so a missing status model or serial only logs and
            // leaves Serial unset; for example "TCS12345" is sent as "12345" and "AB12345" is sent
            // unchanged.
            var status = GetModel("Status") as IStatusModel;
            try
            {
                if (status.SerialNumber.StartsWith("TCS"))
                {
                    seg.Serial = status.SerialNumber.Substring(3);
                }
                else
                {
                    seg.Serial = status.SerialNumber;
                }
            }
            catch (Exception e)
            {
                _log.DebugFormat("CreateLoginPacket", e.Message);
            }
            // The status build major and minor are sent as the shell version, and the hardware
            // fields below are fixed at zero.
            seg.WinCEShell = new VersionInfo(status.BuildMajor, status.BuildMinor);
            seg.HardwareType = 0; // for now while Datataker are here
            seg.HardwareVersion = new VersionInfo(0, 0); // for now while Datataker are here

            // This odometer is also copied into the header by SendLogisticsPacket when the
            // PromptOdometer profile override is on.
            seg.Odometer = odometer;
            seg.TotalFuel = 0; //not implemented
            seg.PalletsCount = 0; //not implemented             

            seg.ShellConfigVersion = new VersionInfo(0, 0);

            try
            {
                // Phone book ids come from the phone model: one for the fleet book and one looked
                // up for this driver.
                var phoneModel = GetModel("Phone") as IPhoneModel;
                if (phoneModel != null)
                {
                    seg.FleetPhoneBook = phoneModel.FleetPhoneBookId;
                    seg.DriverPhoneBook = phoneModel.GetDriversPhoneBookId(driverId);
                }
            }
            catch (Exception e)
            {
                _log.DebugFormat("CreateLoginPacket - Phone Model", e.Message);
            }

            try
            {
                var jobModel = GetModel("Jobs") as IJobsModel;
                if (jobModel != null)
                {
                    // Each jobs list is reported by its current id, and a list the model has not
                    // loaded is sent as an empty ListId, presumably so the MCC can tell which
                    // lists the unit already holds.
                    seg.DelayReasons = jobModel.DelayReasons == null ? new ListId() : jobModel.DelayReasons.Id;
                    seg.DeliveryQuestions = jobModel.DeliveryQuestions == null ? new ListId() : jobModel.DeliveryQuestions.Id;
                    seg.DivisionsList = jobModel.Divisions == null ? new ListId() : jobModel.Divisions.Id;
                    seg.FuelStations = jobModel.FuelStations == null ? new ListId() : jobModel.FuelStations.Id;
                    seg.Pallets = jobModel.PalletTypes == null ? new ListId() : jobModel.PalletTypes.Id;
                    seg.PickupQuestions = jobModel.PickupQuestions == null ? new ListId() : jobModel.PickupQuestions.Id;
                    seg.PredefinedMessages = jobModel.PredefinedMessages == null ? new ListId() : jobModel.PredefinedMessages.Id;
                    seg.RejectReasons = jobModel.RejectReasons == null ? new ListId() : jobModel.RejectReasons.Id;
                    seg.Trailers = jobModel.Trailers == null ? new ListId() : jobModel.Trailers.Id;
                    seg.VehicleUsages = jobModel.VehicleUsages == null ? new ListId() : jobModel.VehicleUsages.Id;
                    seg.FleetEmailAddressBook = jobModel.FleetEmailAddressList == null ? new ListId() : jobModel.FleetEmailAddressList.Id;
                    // The driver email book id is looked up per driver, unlike the fleet lists
                    // above which are read as properties.
                    seg.DriverEmailAddressBook = jobModel.GetDriversEmailAddressListId(driverId);
                    seg.JobTemplates = jobModel.JobTemplates == null ? new ListId() : jobModel.JobTemplates.Id;
                }
            }
            catch (Exception e)
            {
                _log.DebugFormat("CreateLoginPacket - Job Model", e.Message);
            }

            // PreTrip
            try
            {
                // Pre-trip settings: the template id is sent when a template exists, otherwise the
                // question list id; UseTripTemplate is set to true whenever the service is
                // registered, even if neither is present.
                var preTripService = ServicesList.Instance["PreTrip"] as IPreTripService;
                if (preTripService != null)
                {
                    seg.UseTripTemplate = true;
                    if (preTripService.TripTemplate != null)
                    {
                        seg.PreTripTemplate = preTripService.TripTemplate.Id;
                    }
                    else if (preTripService.Questions != null)
                    {
                        seg.PreTripQuestions = preTripService.Questions.Id;
                    }
                }
            }
            catch (Exception e)
            {
                _log.DebugFormat("CreateLoginPacket - PreTrip", e.Message);
            }

            // Defect Template
            var model = GetModel("DefectReport") as DefectReportModel;
            // The defect template id is read outside any try, so an exception here would end the
            // login build before the packet is sent.
            if (model != null && model.DefectTemplateList != null)
            {
                seg.DefectTemplate = model.DefectTemplateList.Id;
            }

            // PostTrip
            try
            {
                // The post-trip service is cast to the pre-trip interface and follows the same
                // rule: a template id wins over a question list id.
                var postTripService = ServicesList.Instance["PostTrip"] as IPreTripService;
                if (postTripService != null)
                {
                    if (postTripService.TripTemplate != null)
                    {
                        seg.PostTripTemplate = postTripService.TripTemplate.Id;
                    }
                    else if (postTripService.Questions != null)
                    {
                        seg.PostTripQuestions = new ListId(postTripService.Questions.Id);
                    }
                }
            }
            catch (Exception e)
            {
                _log.DebugFormat("CreateLoginPacket - PostTrip", e.Message);
            }

            // Address book
            try
            {
                // Address book ids follow the phone book pattern: a fleet list id and a per-driver
                // list id.
                var addressModel = GetModel("Address") as IAddressModel;
                if (addressModel != null)
                {
                    seg.FleetAddressBook = addressModel.FleetAddressListId;
                    seg.DriverAddressBook = addressModel.GetDriverAddressListId(driverId);
                }
            }
            catch (Exception e)
            {
                _log.DebugFormat("CreateLoginPacket - AddressModel", e.Message);
            }

            // FuelTypes
            try
            {
                var fuelModel = GetModel<FuelModel>("Fuel");
                // Without a fuel model or a fuel type list id, FuelTypes is sent as ListId(0, 0).
                seg.FuelTypes = (fuelModel != null && fuelModel.FuelTypeListId != null) ? fuelModel.FuelTypeListId : new ListId(0, 0);
            }
            catch (Exception e)
            {
                _log.DebugFormat("CreateLoginPacket - FuelModel", e.Message);
            }

            try
            {
                // The login keep-alive counter starts at zero for every new login attempt, then
                // the packet is sent with storeValues true so its GPS and device timing are
                // recorded.
                _loginKeepAlives = 0;
                SendLogisticsPacket(seg, MCCPacketType.Login, true, false);
            }
            catch (Exception e)
            {
                _log.Error("CreateLoginPacket - SendLogisticsPacket", e);
            }
        }

        /// <summary>
        /// Sends the logout segment; completion (status, driver id) is handled when the ack arrives
        /// in AcknowledgeReceived.
        /// </summary>
        public override void Logout(int odometer, bool fromBase)
        {
            // Without a unit the logout is handed to LogoutOnReboot instead of being sent, and
            // none of the state below changes.
            if (Unit == null)
            {
                _log.Error("Mcc not initialised, Can't logout");
                LogoutOnReboot(odometer);
                return;
            }
            // Free dial is withdrawn as soon as logout starts, before the MCC confirms.
            AllowFreeDial = false;

            _log.Info("Sending Logout packet to the MCC");

            var seg = new LogoutSegment();
            var status = GetModel("Status") as IStatusModel;
            seg.Odometer = odometer;
            seg.PalletsCount = 0; // not implemented yet

            // Serial and fuel are filled only when a status model exists; a failure while reading
            // the serial is ignored, so Serial may stay unset.
            if (status != null)
            {
                try
                {
                    if (status.SerialNumber.StartsWith("TCS"))
                    {
                        seg.Serial = status.SerialNumber.Substring(3);
                    }
                    else
                    {
                        seg.Serial = status.SerialNumber;
                    }
                }
                catch
                {

                }
                seg.TotalFuel = 0; // not implemented
            }
            // Tells the MCC whether the logout was forced from base.
            seg.ForcedLogoutFromBase = fromBase;
            // The driver id is saved before sending so segments sent after the logout ack clears
            // _driverId can still name this driver.
            _lastDriverId = _driverId;
            // Like login, logout records its GPS and device timing for later reuse.
            SendLogisticsPacket(seg, MCCPacketType.Logout, true, false);
        }

        /// <summary>
        /// Sends one keep-alive and re-arms the timer: every 2000 ms while a login response is
        /// awaited, otherwise at KeepAliveMilliSeconds; at the login limit it either reports no
        /// connection or resends a cached login.
        /// </summary>
        protected override void KeepAlive()
        {
            var seg = new KeepAliveSegment();
            _log.Debug("Sending Keep Alive message to MCC");
            // The keep-alive segment is sent on every call, before any login timeout check.
            SendLogisticsPacket(seg, MCCPacketType.KeepAlive);
            // Counting only happens between the login ack and the login response.
            if (AwaitingLoginResponse == MccDataHandlerLoginStatus.AwaitingLoginResponse)
            {
                _loginKeepAlives++;

                // don't fail if we are downloading
                if (IsDownloadingSplitPacket)
                {
                    // While a split download is in progress the counter is held at zero, so a long
                    // download never counts as a login timeout.
                    _loginKeepAlives = 0;
                }

                var commsService = ServicesList.Instance["Mcc"] as InterfaceCommsService;
                // The limit is 15 off satellite; on satellite it is half of
                // _satelliteLoginTimeOut, for example 600 gives 300.
                var loginKeepAliveCount = (commsService.CurrentCommsState == CommsState.Satellite)
                                              ? (_satelliteLoginTimeOut/2)
                                              : 15;
                // Below the limit the next keep-alive is scheduled after 2000 ms rather than the
                // normal interval.
                if (_loginKeepAlives < loginKeepAliveCount)
                {
                    SetTimer(2000, KEEP_ALIVE_COOKIE);
                }
                else
                {
                    // A live login that reaches the limit is reported as no MCC connection, the
                    // timer returns to the normal interval and the login packet is marked acked.
                    if (!IsLoginCacheBeingProcessed)
                    {
                        _log.Debug("login keepAlive time out, fire NO_MCC_CON event");
                        FireLoginStatusChanged(false, NO_MCC_CONNECTION, false);
                        SetTimer(KeepAliveMilliSeconds, KEEP_ALIVE_COOKIE);
                        // Marking the login packet acked ends the wait for it, and the counter is
                        // reset for any later attempt.
                        LoginPacketAcked();
                        _loginKeepAlives = 0;
                    }
                    else
                    {
                        // With a cached login being processed, the counter resets and the pending
                        // packet is resent instead of reporting failure.
                        _log.Debug("login keepAlive time out, set timer");
                        _loginKeepAlives = 0;
                        Resend();
                    }
                }
            }
            else
            {
                // Outside a login wait the timer simply runs at the normal keep-alive interval.
                SetTimer(KeepAliveMilliSeconds, KEEP_ALIVE_COOKIE);
            }
        }

        /// <summary>
        /// Pre-trip and post-trip answers share one segment type; the flag selects the packet type,
        /// which also decides whether the header carries the last driver id.
        /// </summary>
        public override void SendTripAnswers(AnsweredQuestions questions, bool preTrip)
        {
            _log.Info("Sending PreTrip response packet to the MCC");
            var seg = new TripAnswerSegment();
            seg.Answers = questions;
            seg.PreTrip = preTrip;
            // Post-trip answers always carry the last driver id, because SendLogisticsPacket
            // treats PostTrip_Answers that way.
            if (preTrip)
            {
                SendLogisticsPacket(seg, MCCPacketType.PreTrip_Answers, false, false);
            }
            else
            {
                SendLogisticsPacket(seg, MCCPacketType.PostTrip_Answers, false, false);
            }
        }

        /// <summary>
        /// Reports a call or SMS with its duration, number, SIM number and message text.
        /// </summary>
        public override void SendPhoneCallReport(PhoneCallTypes callType, int callTime, string phoneNumber, string simCardNumber, string smsMessage)
        {
            _log.DebugFormat("Sending Phone call report to the MCC. CallType:{0}, time:{1}, phoneNumber{2}", callType, callTime, phoneNumber);
            var seg = new PhoneCallReportSegment();
            seg.CallTime = callTime;
            seg.PhoneCallType = callType;
            seg.PhoneNumber = phoneNumber;
            seg.SimCardNumber = simCardNumber;
            seg.SmsMessage = smsMessage;
            SendLogisticsPacket(seg, MCCPacketType.Phonecall_Report);
        }

        /// <summary>
        /// The odometer entered with the fuel report is also forced into the header and flagged
        /// manual by SendLogisticsPacket, whatever the PromptOdometer override says.
        /// </summary>
        public override void SendFuelReport(int listId, int listVersion, int fuelStationId, float pricePerLitre, float numberOfLitres, float totalCost, int odometer, int fuelTypeUniqueKey)
        {
            _log.Debug("Sending Fuel Report to the MCC");
            var seg = new FuelReportSegment();

            seg.FuelStationId = fuelStationId;
            // The fuel station is identified by its id within the list id and version given by the
            // caller.
            seg.FuelStationListId = new ListId(listId, listVersion);
            seg.Odometer = odometer;
            seg.NumberOfLitres = numberOfLitres;
            seg.PricePerLitre = pricePerLitre;
            seg.TotalCost = totalCost;
            seg.TotalFuel = 0;
            seg.FuelTypeListUniqueKey = fuelTypeUniqueKey;

            SendLogisticsPacket(seg, MCCPacketType.Fuel_Report);
        }

        /// <summary>
        /// The message methods below each send one small segment with a message id, list id or
        /// text; replies and read receipts refer to the id given by the MCC when the message
        /// arrived.
        /// </summary>
        public override void MessageRead(int id)
        {
            _log.Debug("Sending message read to the MCC");
            var seg = new MessageReadSegment();
            seg.MessageId = id;
            SendLogisticsPacket(seg, MCCPacketType.Message_Read);
        }

        public override void ReplyToMessage(int id, string message)
        {
            _log.Debug("Sending message reply to the MCC");
            var seg = new MessageReplySegment();
            seg.Message = message;
            seg.MessageId = id;
            SendLogisticsPacket(seg, MCCPacketType.Message_Reply);
        }

        /// <summary>
        /// A predefined message is sent by its id in a list identified by list id and version, not
        /// by its text.
        /// </summary>
        public override void SendPreDefined(int listId, int version, int id)
        {
            _log.Debug("Sending predefiend message to the MCC");
            var seg = new MessageSendPreDefinedSegment();
            seg.MessageId = id;
            seg.PredefinedListId = new ListId(listId, version);
            SendLogisticsPacket(seg, MCCPacketType.Message_Send_PreDefined);
        }

        public override void SendMessage(string message)
        {
            _log.Debug("Sending free form message to the MCC");
            var seg = new MessageSendSegment();
            seg.Message = message;
            SendLogisticsPacket(seg, MCCPacketType.Message_Send);
        }

        public override void SendEmail(string emailAddress, string message)
        {
            _log.Debug("Sending email message to the MCC");
            var seg = new MessageSendEmailSegment();
            seg.EmailAddress = emailAddress;
            seg.Message = message;
            SendLogisticsPacket(seg, MCCPacketType.Message_Email);
        }

        /// <summary>
        /// Asks the MCC to send an email alert about one leg of a dispatched job, using the given
        /// flag and leg type.
        /// </summary>
        public override void SendJobAlertMessage(EMailFlag emailFlag, int dispatchId, int legId, LegTypes legType)
        {
            _log.InfoFormat("Sending Job Alert {0} to the MCC for dispatch {1}, leg {2}", emailFlag, dispatchId, legId);
            var seg = new JobAlertSegment();
            seg.EmailFlag = emailFlag;
            seg.JobDispatchId = dispatchId;
            seg.LegId = legId;
            seg.LegType = legType;
            SendLogisticsPacket(seg, MCCPacketType.Job_Email_Alert);
        }

        /// <summary>
        /// Arrival events carry zero odometer and fuel in the segment; current readings travel in
        /// the header instead.
        /// </summary>
        public override void SendArriveSitePacket(int dispatchId, int legId, ArriveTypes arrive, LegTypes legType)
        {
            _log.InfoFormat("Sending ArriveSite to the MCC for dispatchId {0}, leg {1}, arrive {2}", dispatchId, legId,
                            arrive);
            var seg = new JobArriveSiteSegment();
            seg.ArriveType = arrive;
            seg.JobDispatchId = dispatchId;
            seg.LegId = legId;
            seg.LegType = legType;
            seg.Odometer = 0; // not supported yet
            seg.TotalFuel = 0; // not supported yet
            SendLogisticsPacket(seg, MCCPacketType.Arrive_Site);
        }

        /// <summary>
        /// The break time is passed as the device time, so the header measures GPS offset against
        /// it and uses it, converted to UTC, when there is no GPS or the offset is out of range.
        /// </summary>
        public override void SendLunchBreak(bool started, DateTime breakTime, BreakType breakType = BreakType.Break)
        {
            _log.Debug("Sending LunchBreak to the MCC");
            var seg = new DriverBreakSegment();
            seg.StartBreak = started;
            seg.BreakType = breakType;
            seg.Odometer = 0;
            seg.TotalFuel = 0;
            SendLogisticsPacket(seg, MCCPacketType.Lunch_Break, false, false, breakTime);
        }

        /// <summary>
        /// Break events use the Lunch_Break packet type without a device time, so the header uses
        /// the current time.
        /// </summary>
        public override void SendBreakEvent(BreakEventType breakType)
        {
            _log.Debug("Sending BreakEvent to the MCC");
            var seg = new DriverBreakEventSegment { BreakType = breakType };
            SendLogisticsPacket(seg, MCCPacketType.Lunch_Break);
        }

        /// <summary>
        /// Non-driving work reuses the break segment and packet type with BreakType NonDrivingWork,
        /// and, like breaks, stamps the header with the given event time.
        /// </summary>
        public override void SendNonDrivingWork(bool started, DateTime eventTime)
        {
            _log.Debug("Sending SendNonDrivingWork to the MCC");
            var seg = new DriverBreakSegment();
            seg.StartBreak = started;
            seg.BreakType = BreakType.NonDrivingWork;
            seg.Odometer = 0;
            seg.TotalFuel = 0;
            SendLogisticsPacket(seg, MCCPacketType.Lunch_Break, false, false, eventTime);
        }

        /// <summary>
        /// Tells the MCC that the driver has opened the job with this dispatch id.
        /// </summary>
        public override void SendJobReadByDriver(int dispatchId)
        {
            _log.InfoFormat("Sending Driver read job to the MCC, dispatch {0}", dispatchId);
            var seg = new JobReadSegment();
            seg.JobDispatchId = dispatchId;
            SendLogisticsPacket(seg, MCCPacketType.Job_Read);
        }

        /// <summary>
        /// Sends a finished leg together with the actions completed on it.
        /// </summary>
        public override void SendLegCompleted(ILeg leg)
        {
            _log.InfoFormat("Sending leg complete to the MCC, dispatch {0}, leg {1}", leg.DispatchId, leg.LegId);
            var seg = new JobLegCompletedSegment();
            seg.CompletedActions = leg.CompletedActions;
            seg.JobDispatchId = leg.DispatchId;
            seg.LegType = leg.LegType;
            seg.LegId = leg.LegId;
            seg.Odometer = 0;
            seg.TotalFuel = 0;
            SendLogisticsPacket(seg, MCCPacketType.Leg_Complete);
        }

        /// <summary>
        /// Asks for a list by id, giving the version already held so the MCC can decide what to
        /// send.
        /// </summary>
        public override void SendListRequest(ListId listId, int currentVersion)
        {
            _log.Debug("Sending download list request to the MCC");
            var seg = new RequestListSegment();
            seg.Id = listId;
            seg.CurrentVersion = currentVersion;
            SendLogisticsPacket(seg, MCCPacketType.List_Request);
        }

        /// <summary>
        /// Reports one completed action within a leg of a dispatched job.
        /// </summary>
        public override void SendLegActionCompleted(ICompetedAction completedAction, int dispatchId, int legId)
        {
            _log.InfoFormat("Sending leg action complete to the MCC, legActionId {0}", completedAction.LegActionId);
            var seg = new JobLegActionCompletedSegment();
            seg.CompletedAction = completedAction;
            seg.JobDispatchId = dispatchId;
            seg.LegId = legId;
            seg.Odometer = 0;
            seg.TotalFuel = 0;
            SendLogisticsPacket(seg, MCCPacketType.Leg_Action_Complete);
        }

        /// <summary>
        /// Reports a leg created on the unit; a negative customer id sends -1 and ListId(-1, -1) so
        /// the MCC sees no customer.
        /// </summary>
        public override void SendCreateNewLeg(ILeg leg, int customerId, ListId customerListId)
        {
            _log.InfoFormat("Sending create new leg to the MCC, legId {0}", leg.LegId);
            var seg = new UnitCreateLegSegment();
            seg.Leg = leg;
            if (customerId >= 0)
            {
                seg.CustomerId = customerId;
                seg.CustomerListId = customerListId;
            }
            else
            {
                seg.CustomerId = -1;
                seg.CustomerListId = new ListId(-1, -1);
            }
            seg.Odometer = 0;
            seg.TotalFuel = 0;
            SendLogisticsPacket(seg, MCCPacketType.Leg_Unit_Create);
        }

        /// <summary>
        /// Reports a job action created on the unit together with its completion data.
        /// </summary>
        public override void SendCreateNewJobAction(IJobAction jobAction, ICompletedJobAction completedJobAction)
        {
            _log.InfoFormat("Sending create new job action to the MCC, jobActionId {0}", jobAction.JobActionId);
            var seg = new UnitCreateJobActionSegment();
            seg.JobAction = jobAction;
            seg.CompletedJobAction = completedJobAction;
            seg.Odometer = 0;
            seg.TotalFuel = 0;
            SendLogisticsPacket(seg, MCCPacketType.Job_Action_Unit_Create);
        }

        /// <summary>
        /// Reports a leg action created on the unit, with its completion data and the dispatch it
        /// belongs to.
        /// </summary>
        public override void SendCreateNewLegAction(int dispatchId, ILegAction legAction, ICompetedAction completedLegAction)
        {
            _log.InfoFormat("Sending create new leg action to the MCC, legActionId {0}", legAction.LegActionId);
            var seg = new UnitCreateLegActionSegment();
            seg.LegAction = legAction;
            seg.CompletedLegAction = completedLegAction;
            seg.DispatchId = dispatchId;
            seg.Odometer = 0;
            seg.TotalFuel = 0;
            SendLogisticsPacket(seg, MCCPacketType.Leg_Action_Unit_Create);
        }

        /// <summary>
        /// Reports a job created on the unit from a template, with its leg info and customer;
        /// unlike the other create methods it fills odometer and fuel from the status model when
        /// one exists.
        /// </summary>
        public override void SendCreateNewJob(int templateId, ListId templateListId, IJob job, List<UnitCreateJobSegment.NewLegInfo> legInfo, int customerId, ListId customerListId)
        {
            _log.InfoFormat("Sending create new job to the MCC, templateId {0}, dispatchId {1}", templateId, job.DispatchId);
            var seg = new UnitCreateJobSegment();
            seg.DispatchId = job.DispatchId;
            seg.JobReference = job.JobReference;
            seg.JobReferenceInt = job.JobReferenceInt;
            seg.JobTemplateId = templateId;
            seg.JobTemplateListId = templateListId;
            seg.DocketNumber = job.DocketNumber;
            seg.Title = job.Title;
            seg.LegInfo = legInfo;
            var status = GetModel("Status") as IStatusModel;
            if (status != null)
            {
                seg.Odometer = status.Odometer;
                seg.TotalFuel = status.TotalFuel;
            }
            seg.CustomerId = customerId;
            seg.CustomerListId = customerListId;
            SendLogisticsPacket(seg, MCCPacketType.Job_Action_Unit_Create);
        }

        /// <summary>
        /// Reports a leg action's new status along with its action type, leg and dispatch ids.
        /// </summary>
        public override void SendLegActionStatusChanged(ILegAction legAction, int dispatchId)
        {
            _log.InfoFormat("Sending leg action status changed to the MCC, legActionId {0}", legAction.LegActionId);
            var seg = new ActionStatusChangedSegment();
            seg.ActionId = legAction.LegActionId;
            seg.ActionStatus = legAction.Status;
            seg.ActionType = legAction.LegActionType;
            seg.JobDispatchId = dispatchId;
            seg.LegId = legAction.LegId;
            SendLogisticsPacket(seg, MCCPacketType.Leg_Action_Status);
        }

        /// <summary>
        /// The start and stop transaction segments bracket a group of changes to one dispatch.
        /// </summary>
        public override void SendStartJobTransaction(int dispatchId)
        {
            _log.InfoFormat("Sending Start job transaction to the MCC, dispatchId {0}", dispatchId);
            var seg = new JobStartTransactionSegment();
            seg.DispatchId = dispatchId;
            SendLogisticsPacket(seg, MCCPacketType.Job_Start_Transaction);
        }

        public override void SendStopJobTransaction(int dispatchId)
        {
            _log.InfoFormat("Sending Start job transaction to the MCC, dispatchId {0}", dispatchId);
            var seg = new JobEndTransactionSegment();
            seg.DispatchId = dispatchId;
            SendLogisticsPacket(seg, MCCPacketType.Job_Stop_Transaction);
        }

        /// <summary>
        /// Job-level counterpart of SendLegActionStatusChanged: action id, status and type for one
        /// dispatch.
        /// </summary>
        public override void SendJobActionStatusChanged(IJobAction jobAction, int dispatchId)
        {
            _log.InfoFormat("Sending job action status changed to the MCC, jobActionId {0}", jobAction.JobActionId);
            var seg = new JobActionStatusChangedSegment();
            seg.ActionId = jobAction.JobActionId;
            seg.ActionStatus = jobAction.Status;
            seg.ActionType = jobAction.JobActionType;
            seg.JobDispatchId = dispatchId;
            SendLogisticsPacket(seg, MCCPacketType.Job_Action_Status);
        }

        /// <summary>
        /// Reports a completed job-level action for a dispatch.
        /// </summary>
        public override void SendJobActionCompleted(ICompletedJobAction completedAction, int dispatchId)
        {
            _log.InfoFormat("Sending job action complete to the MCC, jobActionId {0}", completedAction.JobActionId);
            var seg = new JobActionCompletedSegment();
            seg.CompletedAction = completedAction;
            seg.JobDispatchId = dispatchId;
            seg.Odometer = 0;
            seg.TotalFuel = 0;
            SendLogisticsPacket(seg, MCCPacketType.Job_Action_Complete);
        }

        /// <summary>
        /// Reports a new job status for one dispatch.
        /// </summary>
        public override void SendJobStatusChanged(int dispatchId, JobStatus jobStatus)
        {
            _log.InfoFormat("Sending job status changed to the MCC, dispatchId {0}, status {1}", dispatchId, jobStatus);
            var seg = new JobStatusChangedSegment();
            seg.Status = jobStatus;
            seg.JobDispatchId = dispatchId;
            SendLogisticsPacket(seg, MCCPacketType.Job_Status);
        }

        /// <summary>
        /// Reports a new leg status, using the leg's own dispatch and leg ids.
        /// </summary>
        public override void SendLegStatusChanged(ILeg leg)
        {
            _log.InfoFormat("Sending leg status changed to the MCC, dispatchId {0}, legId {1}, status {2}",
                            leg.DispatchId, leg.LegId, leg.Status);
            var seg = new LegStatusChangedSegment();
            seg.Status = leg.Status;
            seg.JobDispatchId = leg.DispatchId;
            seg.LegId = leg.LegId;
            SendLogisticsPacket(seg, MCCPacketType.Leg_Status);
        }

        /// <summary>
        /// Sends the leg's current title and location address so the MCC can update its copy.
        /// </summary>
        public override void SendUpdateLegInfo(ILeg leg)
        {
            _log.DebugFormat("Sending update leg info to the MCC, dispatchId {0}, legId {1}", leg.DispatchId, leg.LegId);
            var seg = new UpdateLegInfoSegment();
            seg.JobDispatchId = leg.DispatchId;
            seg.LegId = leg.LegId;
            // The leg must have a Location, since its Address is read directly.
            seg.Address = leg.Location.Address;
            seg.Title = leg.Title;
            SendLogisticsPacket(seg, MCCPacketType.Update_Leg_Info);
        }

        /// <summary>
        /// Sends an edited leg action with its completion data.
        /// </summary>
        public override void SendUpdateLegAction(int dispatchId, ILegAction legAction, ICompetedAction completedLegAction)
        {
            _log.InfoFormat("Sending update leg action to the MCC, legActionId {0}", legAction.LegActionId);
            var seg = new UpdateLegActionSegment();
            seg.LegAction = legAction;
            seg.CompletedLegAction = completedLegAction;
            seg.DispatchId = dispatchId;
            seg.Odometer = 0;
            seg.TotalFuel = 0;
            SendLogisticsPacket(seg, MCCPacketType.Update_LegAction);
        }

        /// <summary>
        /// Asks for the job history between the given times for the logged-in driver.
        /// </summary>
        public override void SendRequestJobHistory(DateTime startTime, DateTime endTime)
        {
            var seg = new RequestJobHistorySegment();
            // The driver id comes from UserName, which CreateLoginPacket stores as the parsed
            // number; Convert.ToInt32 gives 0 when UserName is null and throws on non-numeric
            // text.
            seg.DriverId = Convert.ToInt32(UserName);
            seg.EndTime = endTime;
            seg.StartTime = startTime;

            SendLogisticsPacket(seg, MCCPacketType.Request_Job_History);
        }

        /// <summary>
        /// Asks for the full detail of one dispatched job.
        /// </summary>
        public override void SendRequestDetailedJobHistory(int dispatchId)
        {
            var seg = new RequestJobHistoryDetailedSegment();
            seg.DispatchId = dispatchId;
            SendLogisticsPacket(seg, MCCPacketType.Request_Job_History_Detailed);
        }

        /// <summary>
        /// Requests a container job for a customer; the container names are added to the segment's
        /// own Containers collection.
        /// </summary>
        public override void SendCreateContainerJobRequest(int customerId, ListId customerList, List<string> containers)
        {
            _log.Info("Send Create Container Job message to the MCC");
            var seg = new CreateContainerRequestJobSegment();
            seg.CustomerId = customerId;
            seg.CustomerListId = customerList;

            foreach (var container in containers)
            {
                seg.Containers.Add(container);
            }
            SendLogisticsPacket(seg, MCCPacketType.Job_Create_Container_Req);
        }

        /// <summary>
        /// Queries a trailer by id and ESN bytes; the name is sent empty and the MCC's reply
        /// arrives through ParseSendTrailer.
        /// </summary>
        public override void SendTrailerQuery(int trailerId, byte[] esn)
        {
            _log.DebugFormat("Sending Trailer Query for id {0} to the MCC",trailerId);
            var seg = new TrailerRequestSegment();
            seg.TrailerItem = new TrailerItem(trailerId, string.Empty, esn);
            SendLogisticsPacket(seg, MCCPacketType.Trailer_Query);
        }

        /// <summary>
        /// Sends a driver-created address entry to the MCC.
        /// </summary>
        public override void NewDriverAddress(AddressItem entry)
        {
            _log.DebugFormat("Sending Driver Address Update for id {0} to the MCC", entry.ItemId);
            var seg = new AddAddressSegment();
            seg.AddressItem = entry;
            SendLogisticsPacket(seg, MCCPacketType.Address_New);
        }

        /// <summary>
        /// Asks the MCC to remove a driver address by id.
        /// </summary>
        public override void DeleteDriverAddress(int id)
        {
            _log.DebugFormat("Sending Delete Driver Address for id {0} to the MCC", id);
            var seg = new DeleteAddressSegment();
            seg.AddressId = id;
            SendLogisticsPacket(seg, MCCPacketType.Address_Delete);
        }

        /// <summary>
        /// The vehicle usage list id is read from the jobs model, which must have VehicleUsages
        /// loaded.
        /// </summary>
        public override void SendVehicleUsageReport(bool startUsage, int listVersion, int usageId)
        {
            _log.DebugFormat("Sending Vehicle Usage Report: start {0}, version {1}, id {2} to the MCC", startUsage, listVersion, usageId);
            var jobsModel = GetModel("Jobs") as IJobsModel;

            var seg = new VehicleUsageSegment();
            seg.Odometer = 0;
            seg.TotalFuel = 0;
            seg.StartVehicleUsage = startUsage;
            seg.VehicleUsageId = usageId;
            seg.VehicleUsageListId = jobsModel.VehicleUsages.Id; ;

            SendLogisticsPacket(seg, MCCPacketType.Vehicle_Usage);
        }

        /// <summary>
        /// The cached driver id is set before the base class sends, so the login header already
        /// carries it.
        /// </summary>
        public override void SendCachedLoginPacket(string username, string password, int odometer, LoginResponseData cachedLoginData, bool allowFreeDial, bool terminalLogin)
        {
            _driverId = cachedLoginData.DriverId;
            base.SendCachedLoginPacket(username, password, odometer, cachedLoginData, allowFreeDial, terminalLogin);
        }

        /// <summary>
        /// Builds the asset report; most module versions are fixed at 0.0, and the ones with real
        /// values are the build name, OS version text, shell config version and name, device id and
        /// storage size.
        /// </summary>
        protected override void SendAssetPacket()
        {
            var statusModel = GetModel("Status") as IStatusModel;

            var seg = new Asset5080Segment();
            seg.ApiDll = new VersionInfo(0, 0);
            seg.Battery = 0; // not implemented
            seg.CoreDll = new VersionInfo(0, 0); // not yet supported
            seg.CoreUiDll = new VersionInfo(0, 0); // not yet supported
            // The status model is used without a null check, so it must exist when asset reports
            // are sent.
            seg.CustomerBuild = statusModel.BuildName;
            seg.DownloadUpdatesDll = new VersionInfo(0, 0);
            seg.GuiDll = new VersionInfo(0, 0); // not yet supported
            seg.IapDll = new VersionInfo(0, 0);
            seg.JobsDll = new VersionInfo(0, 0);
            seg.MapData = new VersionInfo(0, 0);
            seg.MapDataName = ServiceContainer.OperatingSystemVersion;
            seg.MapDll = new VersionInfo(0, 0);
            seg.MccQueue = 0; // not yet implemented
            seg.MetroviewDll = new VersionInfo(0, 0); // not yet supported
            seg.PaltfromCeDll = new VersionInfo(0, 0);
            seg.PhoneDll = new VersionInfo(0, 0);
            seg.PreTripDll = new VersionInfo(0, 0);
            seg.ResourcesDll = new VersionInfo(0, 0);
            seg.RouteDll = new VersionInfo(0, 0);
            seg.ScreenDll = new VersionInfo(0, 0);
            seg.ShellExe = new VersionInfo(0, 0);
            seg.ShellConfig = new VersionInfo(0, 0);
            // The profile config version must be exactly "major.minor" to be reported: "3.14"
            // gives 3.14, while "3.14.1" or a non-numeric part leaves ShellConfig at 0.0.
            var config = _logisticsViewModel.Logistics.CurrentProfile.ConfigVersion;
            if ((config != null) && (config.Contains(".")))
            {
                var parts = config.Split(new char[] {'.'});
                if (parts.Length == 2)
                {
                    try
                    {
                        seg.ShellConfig = new VersionInfo(Convert.ToInt32(parts[0]), Convert.ToInt32(parts[1]));
                    }
                    catch
                    {
                    }
                }
            }
            // The config name is taken from the same current profile as the version above.
            seg.ShellConfigName = _logisticsViewModel.Logistics.CurrentProfile.ConfigName;
            seg.WindowsBuild = _statusBarViewModel.DeviceID;
            int capacity = 0;
            int freeSpace = 0;

            // Storage figures come from the drive named "C:\\"; when no drive has that name both
            // stay 0.
            DriveInfo[] drives = DriveInfo.GetDrives();
        
            foreach (var d in drives)
            {
                if (d.Name.Equals("C:\\"))
                {
                    // Bytes are divided by 1048576 to give megabytes, for example 68719476736
                    // bytes of capacity is reported as 65536.
                    capacity = (int) (d.TotalSize/1048576); 
                    freeSpace = (int) (d.AvailableFreeSpace/1048576);
                }
            }

            seg.StorageCardCapacity = capacity;
            seg.StorageCardFreeSpace = freeSpace;
            seg.SysDll = new VersionInfo(0, 0);
            seg.WebServiceDll = new VersionInfo(0, 0);
            // The shell version is the status model's build major and minor, the same value sent
            // at login.
            seg.WinCEShell = new VersionInfo(statusModel.BuildMajor, statusModel.BuildMinor);
            seg.WindowsOS = new VersionInfo();

            SendLogisticsPacket(seg, MCCPacketType.Asset);
        }

        /// <summary>
        /// Loads the named assembly after resolving its file name and copies its version major and
        /// minor; any failure is ignored and the freshly constructed VersionInfo is returned
        /// unchanged.
        /// </summary>
        private VersionInfo GetAssemblyVersionInfo(string assemblyName)
        {
            var info = new VersionInfo();

            try
            {
                var name = SatelliteFile.ResolveFileName(assemblyName);
                var assembly = System.Reflection.Assembly.LoadFrom(name);
                info.Major = assembly.GetName().Version.Major;
                info.Minor = assembly.GetName().Version.Minor;
                _log.DebugFormat("{0} = {1}.{2}", assemblyName, info.Major, info.Minor);
            }
            catch (Exception)
            {
            }
            return info;
        }

        /// <summary>
        /// Returns the result bytes of a predefined function the MCC started, flagging whether it
        /// has finished.
        /// </summary>
        public override void SendPredefinedFunctionResult(PredefinedFunction id, bool complete, Byte[] result)
        {
            new ByteStreamWriter();
            var seg = new PreDefinedFunctionResultSegment();
            seg.Complete = complete;
            seg.Function = id;
            seg.Result = result;
            SendLogisticsPacket(seg, MCCPacketType.PredefinedFunctionResult);
        }

        /// <summary>
        /// Restores the driver id from earlier login data before the base class reapplies the other
        /// login properties.
        /// </summary>
        public override void ReUseLoginProperties(LoginResponseData loginData, bool allowFreeDial, string userName)
        {
            _driverId = loginData.DriverId;
            base.ReUseLoginProperties(loginData, allowFreeDial, userName);
        }

        /// <summary>
        /// Download requests go out through the headerless path, so they carry only the segment.
        /// </summary>
        public override void RetrieveVerify(string name)
        {
            _log.DebugFormat("Sending Verify Download packet for {0} to the MCC", name);
            var seg = new RequestDownloadVerify();

            // Only the config provider name sets a download type here; other names leave the
            // segment's default type.
            if (name.Equals(ANDROID_CONFIG_DOWNLOAD_PROVIDER_NAME))
            {
                seg.DownloadType = DownloadTypes.DriverConfig;
            }
            seg.Fleet = FleetId;
            seg.Vehicle = VehicleId;

            SendLogisticsPacketWithoutHeader(seg, MCCPacketType.Download_Verify);
        }

        /// <summary>
        /// Asks for one numbered segment of the current download; replies are handled by
        /// ParseDownloadSegment.
        /// </summary>
        public override void DownloadNextSegment(string name, int segmentNumber)
        {
            _log.DebugFormat("Sending Request Download Segment {0} for {1} to the MCC", segmentNumber, name);
            var seg = new RequestDownloadSegment();

            if (name.Equals(ANDROID_CONFIG_DOWNLOAD_PROVIDER_NAME))
            {
                seg.DownloadType = DownloadTypes.DriverConfig;
            }
            seg.Fleet = FleetId;
            seg.Vehicle = VehicleId;
            seg.SegmentNumber = segmentNumber;

            SendLogisticsPacketWithoutHeader(seg, MCCPacketType.Download_Data);
        }

        /// <summary>
        /// Picks the download type from the provider name: config for the config provider, a
        /// hardware-specific type for the APK provider, and the third-party app type for any other
        /// name, which CheckForUpdates uses by passing a package name.
        /// </summary>
        public override void RequestDownloadHeader(string name, string packageName)
        {
            _log.DebugFormat("Sending Request Download header for {0} to the MCC", name);
            var seg = new RequestDownloadHeader();

            if (name.Equals(ANDROID_CONFIG_DOWNLOAD_PROVIDER_NAME))
            {
                seg.DownloadType = DownloadTypes.DriverConfig;
            }
            else if (name.Equals(ANDROID_APK_DOWNLOAD_PROVIDER_NAME))
            {
                // The hardware type decides which APK build the MCC offers.
                if (ServiceContainer.Hardware == HardwareType.T3C1207C50)
                {
                    seg.DownloadType = DownloadTypes.TalonIII;
                }
                else
                {
                    seg.DownloadType = DownloadTypes.TalonSCube2DI;
                }
            }
            else
            {
                seg.DownloadType = DownloadTypes.Talon3rdPartyApp;
            }
            seg.Fleet = FleetId;
            seg.Vehicle = VehicleId;
            // The package name tells the MCC which package the header is for; for config and APK
            // requests it is sent as given.
            seg.Name = packageName;
            SendLogisticsPacketWithoutHeader(seg, MCCPacketType.Download_Header);
        }

        #region Association

        /// <summary>
        /// Association starts and ends are sent as segments wrapping the association object.
        /// </summary>
        public override void StartAssociation(Association asset)
        {
            var seg = new StartAssociationSegment {Association = asset};
            SendLogisticsPacket(seg, MCCPacketType.StartAssociation);
        }

        public override void EndAssociation(Association asset)
        {
            var seg = new EndAssociationSegment {Association = asset};
            SendLogisticsPacket(seg, MCCPacketType.EndAssociation);
        }

        #endregion

        /// <summary>
        /// After the base class reloads the profile, the satellite login timeout is read from its
        /// overrides with 600 passed as the default.
        /// </summary>
        protected override void ProfileUpdated()
        {
            base.ProfileUpdated();

            var currentProfileService = ServicesList.Instance["CurrentProfile"] as CurrentProfileService;
            _satelliteLoginTimeOut = currentProfileService.GetOverrideInt("SatelliteLoginTimeOut", 600);
        }

        /// <summary>
        /// Template answers choose the pre-trip or post-trip packet type; the post-trip one always
        /// carries the last driver id.
        /// </summary>
        public override void SendTripTemplateAnswers(List<TripTemplateItemAnswer> answers, bool preTrip)
        {
            var seg = new TripTemplateAnswerSegment();
            seg.Answers = answers;
            seg.PreTrip = preTrip;

            SendLogisticsPacket(seg, preTrip ? MCCPacketType.PreTripTemplate_Answers : MCCPacketType.PostTripTemplate_Answers);
        }

        /// <summary>
        /// Requests the defects for an asset identified by its unique key and slave fleet and
        /// vehicle ids; replies come back as SendAssetDefects.
        /// </summary>
        public override void RequestAssetsDefects(int assetUniqueId, int slavefleetId, int slaveVehicleId)
        {
            var seg = new RequestDefectsForAssetSegment 
            {
                AssetUniqueKey = assetUniqueId,
                SlaveFleetId = slavefleetId,
                SlaveVehicleId = slaveVehicleId
            };
            SendLogisticsPacket(seg, MCCPacketType.RequestAssetDefects);
        }

        /// <summary>
        /// Incident counterpart of RequestAssetsDefects; replies come back as SendAssetIncidents.
        /// </summary>
        public override void RequestAssetsIncidents(int assetUniqueId, int slavefleetId, int slaveVehicleId)
        {
            var seg = new RequestIncidentsForAssetSegment
            {
                AssetUniqueKey = assetUniqueId,
                SlaveFleetId = slavefleetId,
                SlaveVehicleId = slaveVehicleId
            };
            SendLogisticsPacket(seg, MCCPacketType.RequestAssetIncidents);
        }

        /// <summary>
        /// Default overload: no timing is stored or reused and no device time is given, so the
        /// header uses the current time.
        /// </summary>
        internal void SendLogisticsPacket(SegmentLayer segment, MCCPacketType packetType)
        {
            SendLogisticsPacket(segment, packetType, false, false, DateTime.MinValue);
        }

        /// <summary>
        /// Overload used by login and logout to store or reuse the header timing.
        /// </summary>
        private void SendLogisticsPacket(SegmentLayer segment, MCCPacketType packetType, bool storeValues, bool useStoredValues)
        {
            SendLogisticsPacket(segment, packetType, storeValues, useStoredValues, DateTime.MinValue);
        }

        /// <summary>
        /// Wraps a segment in a device layer, puts a logistics header in front of it, serialises
        /// both and hands the bytes to SendMessageToMcc; GetSegmentType relies on this order to
        /// read the payload at index 1.
        /// </summary>
        private void SendLogisticsPacket(SegmentLayer segment, MCCPacketType packetType, bool storeValues,bool useStoredValues, DateTime deviceTime)
        {
            // The device layer is stamped with the unit's id, serial and hardware, so Unit must be
            // set before any send.
            DeviceLayer dev = new DeviceLayer();
            dev.Type = 0x02;
            dev.UnitId = Unit.UnitId;
            dev.SerialNumber = Unit.SerialNumber;
            dev.Hardware = Unit.Hardware;
            dev.StandardDeviceFlag = true;
            List<SegmentLayer> segList = new List<SegmentLayer>();

            //if we recieve a postTrip or Inspect segment then use the LastDriverId
            bool sendLastDriverId = false;
            // Post-trip answers always use the last driver; inspections, pre-trip template answers
            // and unit-created defects use it only when no driver is logged in. For example, after
            // driver 42 logs out and the ack zeroes _driverId, a defect is still sent with 42.
            if (packetType == MCCPacketType.PostTrip_Answers || packetType == MCCPacketType.PostTripTemplate_Answers)
            {
                sendLastDriverId = true;
            }
            else if (_driverId <= 0)
            {
                if (packetType == MCCPacketType.Inspection || packetType == MCCPacketType.PreTripTemplate_Answers ||
                    packetType == MCCPacketType.UnitCreatedDefect)
                {
                    sendLastDriverId = true;
                }
            }

            // The header is built before the odometer overrides below, which replace its odometer
            // values.
            LogisticsHeaderSegment header = CreateLogisticsHeaderSegment(storeValues, useStoredValues, deviceTime, sendLastDriverId);
            // The PromptOdometer override decides whether login and logout odometers typed by the
            // driver replace the measured ones.
            var currentProfileService = ServicesList.Instance["CurrentProfile"] as CurrentProfileService;
            bool promptOdo = currentProfileService.GetOverrideBool("PromptOdometer", false);
            // With the override on, both header odometers are set to the entered value and
            // ManualOdo marks them as typed in.
            if ((segment is LoginSegment) && promptOdo)
            {
                var login = segment as LoginSegment;
                if (login != null)
                {
                    header.ECMOdometer = login.Odometer;
                    header.GPSOdometer = login.Odometer;
                    header.ManualOdo = true;
                }
            }
            else if ((segment is LogoutSegment) && promptOdo)
            {
                var logout = segment as LogoutSegment;
                if (logout != null)
                {
                    header.ECMOdometer = logout.Odometer;
                    header.GPSOdometer = logout.Odometer;
                    header.ManualOdo = true;
                }
            }
            else if (segment is FuelReportSegment)
            {
                // Fuel reports always place their odometer in the header as manual, regardless of
                // the override.
                var fuelReport = segment as FuelReportSegment;
                if (fuelReport != null)
                {
                    header.ECMOdometer = fuelReport.Odometer;
                    header.GPSOdometer = fuelReport.Odometer;
                    header.ManualOdo = true;
                }
            }

            // Header first, payload second.
            segList.Add(header);
            segList.Add(segment);
            dev.Segments = segList;


            var bytes = dev.GetBytes();

            // The packet type passed here is what the retry and ack paths see for this send.
            SendMessageToMcc(bytes, packetType, false);
        }

        /// <summary>
        /// Used only for download requests; with a single segment GetSegmentType reads index 0.
        /// </summary>
        private void SendLogisticsPacketWithoutHeader(SegmentLayer segment, MCCPacketType packetType)
        {
            DeviceLayer dev = new DeviceLayer();
            dev.Type = 0x02;
            dev.UnitId = Unit.UnitId;
            dev.SerialNumber = Unit.SerialNumber;
            dev.Hardware = Unit.Hardware;
            dev.StandardDeviceFlag = true;
            List<SegmentLayer> segList = new List<SegmentLayer>();
            
            segList.Add(segment);
            dev.Segments = segList;

            var bytes = dev.GetBytes();

            SendMessageToMcc(bytes, packetType, false);
        }

        /// <summary>
        /// Fills the header with driver, fleet, vehicle, odometers, fuel, position and time; the
        /// time fields encode a GPS fix time plus a device offset in seconds, or the current UTC
        /// time when there is no GPS.
        /// </summary>
        private LogisticsHeaderSegment CreateLogisticsHeaderSegment(bool storeValues, bool useStoredValues, DateTime deviceTime, bool useLastDriverId)
        {
            var model = GetModel("Status") as IStatusModel;
            var seg = new LogisticsHeaderSegment();

            // The driver-id choice is made by the caller through useLastDriverId.
            seg.DriverId = useLastDriverId ? _lastDriverId : _driverId;
            seg.Fleet = FleetId;
            seg.Vehicle = VehicleId;
            // Without a status model the odometer and fuel fields keep their defaults and an error
            // is logged.
            if (model != null)
            {
                seg.ECMOdometer = model.Odometer;
                seg.GPSOdometer = (int) model.GPSOdometer;
                seg.TotalFuel = model.TotalFuel;
            }
            else
            {
                _log.Error("Failed to populate ECMOdometer, GPSOdometer and TotalFuel");
            }
            // Position, heading and speed are filled only when GPS is available; otherwise only
            // GpsTime is set.
            if (HasGps)
            {
                DateTime gpsTime = GpsPosition.Time;
                // The offset is local now minus the local fix time: a fix at 10:00:00 read at
                // 10:00:30 gives 30 seconds.
                TimeSpan gpsDeviceTimeDiff = (DateTime.Now - gpsTime.ToLocalTime());

                // When a device time is given, such as a break time, the offset is measured from
                // it instead of from now.
                if (!deviceTime.Equals(DateTime.MinValue))
                {
                    gpsDeviceTimeDiff = deviceTime - gpsTime.ToLocalTime();
                }

                // Login and logout record the fix and offset so a later header can resend the same
                // timing.
                if (storeValues)
                {
                    _lastLoginLogoffGpsTime = gpsTime;
                    _lastLoginLogoffTime = (int) gpsDeviceTimeDiff.TotalSeconds;
                }

                // Stored values are replayed as they are, without the range check below; before
                // anything is stored they are the field defaults.
                if (useStoredValues)
                {
                    seg.DeviceTimer = _lastLoginLogoffTime;
                    seg.GpsTime = _lastLoginLogoffGpsTime;
                }
                else
                {
                    seg.DeviceTimer = (int) gpsDeviceTimeDiff.TotalSeconds;
                    // DeviceTimer must fit a signed 16-bit range; a fix ten hours old gives 36000,
                    // which exceeds 32767, so the header sends the current UTC time, or the given
                    // device time in UTC, with DeviceTimer 0.
                    if ((seg.DeviceTimer > Int16.MaxValue) || (seg.DeviceTimer < Int16.MinValue))
                    {
                        if (deviceTime.Equals(DateTime.MinValue))
                        {
                            seg.GpsTime = DateTime.UtcNow;
                        }
                        else
                        {
                            seg.GpsTime = deviceTime.ToUniversalTime();
                        }
                        seg.DeviceTimer = 0;
                    }
                    else
                    {
                        // In range, the header carries the fix time and the offset so the receiver
                        // can add them.
                        seg.GpsTime = gpsTime;

                    }
                }

                // Heading and speed are truncated to whole numbers, with speed in knots.
                seg.Heading = (int) GpsPosition.Heading;
                seg.Latitude = GpsPosition.Latitude;
                seg.Longitude = GpsPosition.Longitude;
                seg.Speed = (int) GpsPosition.SpeedAsKnots;
            }
            else
            {
                // Without GPS the time is the given device time in UTC, or the current UTC time
                // when none was given.
                if (deviceTime.Equals(DateTime.MinValue))
                {
                    seg.GpsTime = DateTime.UtcNow;
                }
                else
                {
                    seg.GpsTime = deviceTime.ToUniversalTime();
                }
            }
            return seg;
        }

        /// <summary>
        /// Confirms delivery of a job change by its allocation id; the job, cancel and leg parsers
        /// call this before raising their events.
        /// </summary>
        private void SendJobReceived(int allocationId)
        {
            _log.Info("Sending Job received to the MCC");

            var seg = new JobItemReceivedSegment();
            seg.AllocationId = allocationId;

            SendLogisticsPacket(seg, MCCPacketType.Job_Received);
        }

        /// <summary>
        /// Applies the MCC's reply to a login: success sets the driver, profile values and update
        /// checks, a failure picks a message, and both end by acking the login packet and raising
        /// the login status event.
        /// </summary>
        private void ParseLoginResponse(SegmentLayer segment)
        {
            var loginResp = new SendLoginResponseSegment(segment);
            // The awaiting state and any previous login data are cleared first, so a failed reply
            // leaves LoginData null.
            AwaitingLoginResponse = MccDataHandlerLoginStatus.NoLogin;
            string message = null;
            var success = false;
            LoginData = null;
            // Known failure results each set a message; any unrecognised result sets a message
            // containing its value.
            switch (loginResp.LoginResult)
            {
                case SendLoginResponseSegment.ELoginResult.InvalidDriverId:
                    message = "Invalid Driver Id";
                    break;
                case SendLoginResponseSegment.ELoginResult.InvalidPin:
                    message = "Invalid Pin";
                    break;
                case SendLoginResponseSegment.ELoginResult.PasswordExpired:
                    message = "Password Expired";
                    break;
                // On success the status, free-dial permission and driver id come from the reply.
                case SendLoginResponseSegment.ELoginResult.Success:
                    success = true;
                    Status = LoginStatus.LoggedIn;
                    AllowFreeDial = loginResp.AllowFreeDial;
                    _driverId = loginResp.DriverId;

                    string webServiceUrl = loginResp.WebServiceUrl;
                    // WebServiceUrl is expected in the form user:pass@host. If there is no '@' or
                    // ':', the missing part is taken as empty and the rest of the success path
                    // still runs.
                    var usernamePasswordSeparatorPos = webServiceUrl.IndexOf('@');
                    var usernamePassword = webServiceUrl.Substring(0, Math.Max(0, usernamePasswordSeparatorPos));
                    var hostPort = webServiceUrl.Substring(usernamePasswordSeparatorPos + 1);
                    usernamePasswordSeparatorPos = usernamePassword.IndexOf(':');
                    usernamePassword.Substring(usernamePasswordSeparatorPos + 1);
                    usernamePassword = usernamePassword.Substring(0, Math.Max(0, usernamePasswordSeparatorPos));
                    // The login data shared with the rest of the app holds the new pre-trip
                    // questions, driver name, load type and driver id.
                    LoginData = new LoginResponseData(loginResp.NewPreTripQuestions, loginResp.DriverName, loginResp.LoadType, _driverId);

                    // Vehicle name, fuel targets, defect template and fuel type list are written
                    // to the current profile and saved immediately.
                    var profile = (CurrentProfileService) ServicesList.Instance["CurrentProfile"];
                    profile.VehicleDisplayName = loginResp.VehicleDisplayName;
                    profile.FuelBurnRateTarget = loginResp.FuelBurnRate;
                    profile.DefectTemplateUniqueKey = loginResp.DefectTemplateUniqueKey;
                    profile.FuelTypeListId = loginResp.FuelTypeListId;
                    profile.FuelTypeListUniqueKey = loginResp.FuelTypeListUniqueKey;
                    profile.SaveProfile();
                
                    // The firmware, shell config and third-party app versions in the reply go
                    // through the same check as a version-numbers segment.
                    CheckForUpdates(loginResp.FirmwareVersion.Major, loginResp.FirmwareVersion.Minor,
                                    loginResp.ShellConfigVersion.Major, loginResp.ShellConfigVersion.Minor,
                                    loginResp.Talon3rdPartyApps);

                    // When the reply says the driver already logged in elsewhere, an alert asks
                    // whether to declare retrospective events, naming the work type and local
                    // login time.
                    if (loginResp.ThirdPartyLoginInfo != null)
                    {
                        string workType;
                        // Each known fatigue work type maps to display text; any other value is
                        // shown as "Driving".
                        switch (loginResp.ThirdPartyLoginInfo.FatigueWorkType)
                        {
                            case GenericProtocol.FatigueWorkType.Driving:
                                workType = "Driving";
                                break;
                            case GenericProtocol.FatigueWorkType.TwoUp:
                                workType = "Two Up";
                                break;
                            case GenericProtocol.FatigueWorkType.ShortRest:
                                workType = "Short Rest";
                                break;
                            case GenericProtocol.FatigueWorkType.Rest:
                                workType = "Rest";
                                break;
                            case GenericProtocol.FatigueWorkType.NonDrivingWork:
                                workType = "Non Driving Work";
                                break;
                            default:
                                workType = "Driving";
                                break;
                        }
                        string alertMessage = string.Format("You have logged in as {0} on {1}.  Do you wish to declare retrospective events?", workType, loginResp.ThirdPartyLoginInfo.LoginTime.ToLocalTime());

                        var alertModel = (ServicesList.Instance["Models"] as ModelList).GetModel<AlertModel>("Alert");
                        var alert = new Alert
                                        {
                                            AlertType = Alert.AlertTypes.ThirtPartyLogin,
                                            MessageMain = alertMessage,
                                            Buttons =
                                                          {
                                                              new Alert.Button(Alert.ButtonTypes.Yes),
                                                              new Alert.Button(Alert.ButtonTypes.No)
                                                          },
                                                          AlertData = null,
                                            ActionFlags = Alert.AlertActionFlags.ShowMessage | Alert.AlertActionFlags.BringToFront,
                                        };
                        // The alert is added to the alert model with Yes and No buttons and flags
                        // to show it and bring the app to the front.
                        alertModel.AddAlert(alert, true);
                    }
                    break;
                default:
                    message = string.Format("unknown login command {0}", loginResp.LoginResult);
                    break;
            }

            // A cached login is cleared once the MCC has answered, whether the answer was success
            // or failure.
            if (IsLoginCacheBeingProcessed)
            {
                ClearCachedLogin();
                // A rejected cached login is reported as a successful status change with
                // ForcedLoggedOut status and the cached-login failure message, so listeners treat
                // it as a forced logout.
                if (!success)
                {
                    AllowFreeDial = false;
                    Status = LoginStatus.ForcedLoggedOut;
                    success = true;
                    message = FAILED_CACHED_LOGIN;
                }
            }

            // The login packet is marked acked only after all state above is set.
            LoginPacketAcked();

            _log.InfoFormat("Login cmd received: {0}", message);
            // Listeners get the final success flag and message, then a packet-received event for
            // Login.
            FireLoginStatusChanged(success, message, false);
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.Login);
        }

        /// <summary>
        /// Handles a forced logout from the MCC; from version 2 it applies only when the driver
        /// user id matches this unit's UserName.
        /// </summary>
        private void ParseForceLogout(SegmentLayer segment)
        {
            var logoutResp = new SendForceLogoutSegment(segment);
            bool handleCmd = true;
            // Version 1 segments carry no driver id, so they are always acted on.
            if (logoutResp.Version >= 2)
            {
                // if this isn't us then don't handle the log out
                if (UserName != logoutResp.DriverUserId.ToString())
                {
                    handleCmd = false;
                }
            }
            if (handleCmd)
            {
                _log.Info("Force logout received for current logged in driver");
                // Status becomes ForcedLoggedOut and free dial is withdrawn; _driverId is not
                // cleared on this path.
                Status = LoginStatus.ForcedLoggedOut;
                AllowFreeDial = false;
                string logoutMessage = "You have been logged out of this unit as you have logged into another one.";
                // From version 3 a non-empty message replaces the default text, and FromBase
                // changes the status to ForcedLoggedOutBase.
                if (logoutResp.Version >= 3)
                {
                    if (!string.IsNullOrEmpty(logoutResp.Message))
                    {
                        logoutMessage = logoutResp.Message;
                    }

                    if (logoutResp.FromBase)
                    {
                        Status = LoginStatus.ForcedLoggedOutBase;
                    }
                }

                // The forced logout is raised as a successful status change with the chosen
                // message, then as a Logout packet event.
                FireLoginStatusChanged(true, logoutMessage, false);
                FirePacketReceivedEvent(DateTime.Now, MCCPacketType.Logout);
            }
        }

        /// <summary>
        /// Routes a received list to the matching Fire method by list type, then raises a packet
        /// event whose type names that list.
        /// </summary>
        private void ParseList(SegmentLayer segment)
        {
            var listResp = new SendListSegment(segment);

            // The type stays UnknownPacket when nothing handled the list, which suppresses the
            // packet event below.
            var packetType = MCCPacketType.UnknownPacket;
            // Lists not flagged as default are passed on as generic lists without looking at their
            // type.
            if (!listResp.DefaultList)
            {
                FireGenericListChanged(listResp.List);
                packetType = MCCPacketType.List_Generic;
            }
            else
            {
                switch (listResp.List.ListType)
                {
                    case ListTypes.DelayReasons:
                        FireDelayReasonChanged(listResp.List);
                        packetType = MCCPacketType.List_Delay_Reasons;
                        break;
                    case ListTypes.Divisions:
                        FireDivisionChanged(listResp.List);
                        packetType = MCCPacketType.List_Divisions;
                        break;
                    case ListTypes.DriverAddresses:
                        // Driver and fleet address books go to the same handler and are told apart
                        // by their owner id; phone books below follow the same pattern.
                        FireAddressBookChanged(listResp.List, listResp.OwnerId);
                        packetType = MCCPacketType.List_Address_Driver;
                        break;

                    case ListTypes.DriverEmailAccounts:
                        FireDriverEmailChanged(listResp.List, listResp.OwnerId);
                        packetType = MCCPacketType.List_Email_Driver;
                        break;
                    case ListTypes.DriverPhoneBook:
                        FirePhoneBookChanged(listResp.List, listResp.OwnerId);
                        packetType = MCCPacketType.List_Phonebook_Driver;
                        break;
                    case ListTypes.FleetAddresses:
                        FireAddressBookChanged(listResp.List, listResp.OwnerId);
                        packetType = MCCPacketType.List_Address_Fleet;
                        break;

                    case ListTypes.FleetEmailAccounts:
                        FireFleetEmailChanged(listResp.List, listResp.OwnerId);
                        packetType = MCCPacketType.List_Email_Fleet;
                        break;
                    case ListTypes.FleetPhoneBook:
                        FirePhoneBookChanged(listResp.List, listResp.OwnerId);
                        packetType = MCCPacketType.List_Phonebook_Fleet;
                        break;
                    case ListTypes.FuelStations:
                        FireFuelStations(listResp.List);
                        packetType = MCCPacketType.List_Fuel_Stations;
                        break;
                    case ListTypes.PalletTypes:
                        FirePalletTypeChanged(listResp.List);
                        packetType = MCCPacketType.List_Pallet_Types;
                        break;
                    case ListTypes.PredefinedMessages:
                        FirePreDefinedMessagesChanged(listResp.List);
                        packetType = MCCPacketType.List_Predefined_Messages;
                        break;
                    case ListTypes.Questions:
                        // A Questions list must be a QuestionList; its sub-type picks delivery,
                        // pickup, pre-trip or post-trip handling.
                        switch (((QuestionList) listResp.List).QuestionListType)
                        {
                            case QuestionListTypes.DeliveryQuestions:
                                FireDeliveryQuestions(listResp.List);
                                packetType = MCCPacketType.List_Delivery_Questions;
                                break;
                            // Generic question lists are logged and not raised, so no packet event
                            // follows.
                            case QuestionListTypes.Generic:
                                _log.Error("Received generic question list - not yet supported");
                                break;
                            case QuestionListTypes.PickupQuestions:
                                FirePickupQuestions(listResp.List);
                                packetType = MCCPacketType.List_Pickup_Questions;
                                break;
                            
                            case QuestionListTypes.PostTrip:
                                FirePostTrip(listResp.List);
                                packetType = MCCPacketType.List_PostTrip;
                                break;
                            case QuestionListTypes.PreTrip:
                                FirePreTrip(listResp.List);
                                packetType = MCCPacketType.List_PreTrip;
                                break;
                        }
                        break;
                    case ListTypes.RejectReasons:
                        FireRejectReasonChanged(listResp.List);
                        packetType = MCCPacketType.List_Reject_Reasons;
                        break;
                    case ListTypes.Trailers:
                        FireTrailerChanged(listResp.List);
                        packetType = MCCPacketType.List_Trailers;
                        break;
                    case ListTypes.VehicleUsage:
                        FireVehicleUsageChanged(listResp.List);
                        packetType = MCCPacketType.List_Vehicle_Usage;
                        break;
                    case ListTypes.JobTemplates:
                        FireJobTemplateChanged(listResp.List);
                        packetType = MCCPacketType.List_Job_Templates;
                        break;
                    case ListTypes.MassScheme:
                        FireMassSchemeList(listResp.List);
                        packetType = MCCPacketType.List_Mass_Scheme;
                        break;
                    case ListTypes.DefectTemplate:
                        FireDefectTemplateList(listResp.List);
                        packetType = MCCPacketType.List_Defect_Template;
                        break;
                    case ListTypes.IncidentTemplate:
                        FireIncidentTemplateList(listResp.List);
                        packetType = MCCPacketType.List_Incident_Template;
                        break;
                    case ListTypes.PreTripTemplates:
                        FirePreTripTemplateList(listResp.List);
                        packetType = MCCPacketType.List_PreTripTemplate;
                        break;
                    case ListTypes.PostTripTemplates:
                        FirePostTripTemplateList(listResp.List);
                        packetType = MCCPacketType.List_PostTripTemplate;
                        break;
                    case ListTypes.FuelType:
                        FireFuelTypesList(listResp.List);
                        packetType = MCCPacketType.List_Fuel_Types;
                        break;
                    // An unknown list type is logged and leaves the packet type at UnknownPacket.
                    default:
                        _log.ErrorFormat("Unknown Type List sub command {0}", listResp.List.ListType);
                        break;
                }
            }

            if (packetType != MCCPacketType.UnknownPacket)
            {
                FirePacketReceivedEvent(DateTime.Now, packetType);
            }
        }

        /// <summary>
        /// A new job is confirmed to the MCC by allocation id before it is passed to the jobs side
        /// with its original dispatch id.
        /// </summary>
        private void ParseCreateJob(SegmentLayer segment)
        {
            var jobResp = new CreateJobSegment(segment);
            SendJobReceived(jobResp.AllocationId);
            FireJob(jobResp.Job, jobResp.OriginalDispatchId);
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.Job);
        }

        /// <summary>
        /// A cancelled job is confirmed, then deleted with the MCC's message.
        /// </summary>
        private void ParseCancelJob(SegmentLayer segment)
        {
            var jobResp = new CancelJobSegment(segment);
            SendJobReceived(jobResp.AllocationId);
            var message = jobResp.Message;
            // An empty message is turned into null so the delete handler can tell that no text was
            // sent; the message itself must not be null here.
            if (message.Equals(string.Empty))
            {
                message = null;
            }
            FireDeleteJob(jobResp.DispatchId, message);
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.Job_Deleted);
        }

        /// <summary>
        /// Added legs are confirmed by allocation id and raised together.
        /// </summary>
        private void ParseAddLeg(SegmentLayer segment)
        {
            var addLegResp = new AddLegsSegment(segment);
            SendJobReceived(addLegResp.AllocationId);
            FireLegs(addLegResp.Legs);
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.Job_Add_Leg);
        }

        /// <summary>
        /// Leg deletions are confirmed, then raised with no message, and reported under the
        /// Job_Deleted packet type.
        /// </summary>
        private void ParseDeleteLeg(SegmentLayer segment)
        {
            var deleteLegResp = new DeleteLegsSegment(segment);
            SendJobReceived(deleteLegResp.AllocationId);
            FireDeleteLeg(deleteLegResp.DispatchId, deleteLegResp.LegIds, null);
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.Job_Deleted);
        }

        /// <summary>
        /// Add and delete action segments are only logged; nothing is raised or acknowledged for
        /// them.
        /// </summary>
        private void ParseAddAction(SegmentLayer segment)
        {
            _log.Error("Add Action Segment not yet supported");
        }

        private void ParseDeleteAction(SegmentLayer segment)
        {
            _log.Error("Delete Action Segment not yet supported");
        }

        /// <summary>
        /// Routes an incoming driver message and then confirms its receipt to the MCC with the
        /// message id.
        /// </summary>
        private void ParseSendMessage(SegmentLayer segment)
        {
            var messageResp = new SendMessageToUnitSegment(segment);
            _log.InfoFormat("received driver message {0}", messageResp.Message);

            // A positive safe journey id marks the message as belonging to a safe journey plan, so
            // it goes to that handler instead of the driver message handler.
            if (messageResp.SjpId > 0)
            {
                FireSafeJourneyMessageReceived(messageResp);
            }
            else
            {
                // Ordinary messages are raised with their reply flag, contact details, position
                // and expiry date.
                FireDriverMessage(messageResp.MessageId, messageResp.Message, messageResp.ReplyRequired,
                                  messageResp.Name, messageResp.Address, messageResp.PhoneNumber, messageResp.Latitude,
                                  messageResp.Longitude, messageResp.ExpiryDate);
            }

            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.Message_Received);

            _log.Debug("Sending Message Receieved to the MCC");

            // The receipt is sent after the events are raised, for both message kinds.
            var seg = new MessageReceivedSegment();
            seg.MessageId = messageResp.MessageId;

            SendLogisticsPacket(seg, MCCPacketType.Message_Received);
        }

        /// <summary>
        /// Delivers the MCC's answer to SendTrailerQuery to listeners.
        /// </summary>
        private void ParseSendTrailer(SegmentLayer segment)
        {
            var trailerResp = new SendTrailerSegment(segment);
            _log.DebugFormat("Receieved TrailerQueryReply for Id {0} = {1}",trailerResp.TrailerItem.ItemId,
                             trailerResp.TrailerItem.Name);
            FireTrailerQueryReply(trailerResp.TrailerItem);
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.Trailer_Query);
        }

        /// <summary>
        /// The packet event is raised before the function request is passed on, along with its
        /// start flag and parameters.
        /// </summary>
        private void ParsePreDefinedFunction(SegmentLayer segment)
        {
            var predefResp = new PreDefinedFunctionSegment(segment);
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.PredefinedFunctionStart);
            FirePredefinedFunction(predefResp.Function, predefResp.Start, predefResp.Parameters);
        }

        /// <summary>
        /// The three new-id parsers pass the MCC's replacement ids for legs, job actions and leg
        /// actions created on the unit to listeners.
        /// </summary>
        private void ParseSendCreatedLegId(SegmentLayer segment)
        {
            var createdLegId = new SendCreatedLegIdSegment(segment);
            FireNewLegIds(createdLegId);
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.Leg_New_Ids);
        }

        private void ParseSendCreatedJobActionId(SegmentLayer segment)
        {
            var createdJobActionId = new SendCreatedJobActionIdSegment(segment);
            FireNewJobActionIds(createdJobActionId);
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.Job_Action_New_Ids);
        }

        private void ParseSendCreatedLegActionId(SegmentLayer segment)
        {
            var createdLegActionId = new SendCreatedLegActionIdSegment(segment);
            FireNewLegActionIds(createdLegActionId);
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.Leg_Action_New_Ids);
        }

        /// <summary>
        /// Job history replies for SendRequestJobHistory and SendRequestDetailedJobHistory are
        /// passed on as decoded segments.
        /// </summary>
        private void ParseJobHistory(SegmentLayer segment)
        {
            var seg = new SendJobHistorySegment(segment);
            FireJobHistory(seg);
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.Job_History);
        }

        private void ParseJobHistoryDetailed(SegmentLayer segment)
        {
            var seg = new SendJobHistoryDetailedSegment(segment);
            FireJobHistoryDetailed(seg);
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.Job_History_Detailed);
        }

        /// <summary>
        /// Passes the MCC's error code, text and associated data to listeners.
        /// </summary>
        private void ParseErrorMessage(SegmentLayer segment)
        {
            var seg = new ErrorMessageSegment(segment);
            FireErrorMessage(seg.ErrorCode, seg.ErrorMessage, seg.AssociatedData);
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.Error_Message);
        }

        /// <summary>
        /// Passes a combined multi-list segment to listeners as one list set.
        /// </summary>
        private void ParseMultiList(SegmentLayer segment)
        {
            var listSegment = new DefaultMultiListSegment(segment);
            FireMultiList(listSegment.DefaultMultiList);
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.MultiList);
        }

        /// <summary>
        /// Association errors and changes are raised with the decoded segment wrapped in a
        /// one-element object array.
        /// </summary>
        private void ParseAssociationError(SegmentLayer segment)
        {
            var associationChanged = new AssociationErrorSegment(segment);
            FireAssociationError(new object[] {associationChanged});
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.AssociationError);
        }

        private void ParseAssociationChange(SegmentLayer segment)
        {
            var associationChanged = new AssociationChangedSegment(segment);
            FireAssociationChanged(new object[] { associationChanged });
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.AssociationChange);

            _log.Debug("Sending Association Changed Receieved to the MCC");

            // A change is confirmed to the MCC with its message id after listeners have been told.
            var seg = new AssociationMessageReceivedSegment();
            seg.MessageId = associationChanged.MessageId;

            SendLogisticsPacket(seg, MCCPacketType.AssociationMessageReceived);
        }

        /// <summary>
        /// The document manifest is raised together with this unit's fleet and vehicle ids.
        /// </summary>
        private void ParseDocumentManifest(SegmentLayer segment)
        {
            var documentManifest = new DocumentManifestSegment(segment);
            FireDocumentManifest(documentManifest, FleetId, VehicleId);
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.Document_Manifest);
        }

        /// <summary>
        /// A version-numbers segment triggers the same update check as a login reply.
        /// </summary>
        private void ParseSendVersionNumbers(SegmentLayer segment)
        {
            var seg = new SendVersioNumbersSegment(segment);
            CheckForUpdates(seg.WinCeMajor, seg.WinCeMinor, seg.ShellConfigMajor, seg.ShellConfigMinor, seg.Talon3rdPartyApps);
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.Firmware_Version_Numbers);
        }

        /// <summary>
        /// Sends a download header to the provider it belongs to: config headers give major, minor,
        /// segment count and checksum, APK headers give a URL, and third-party headers go out as
        /// events with the stored app info.
        /// </summary>
        private void ParseDownloadHeader(SegmentLayer segment)
        {
            var seg = new SendDownloadHeader(segment);
            var downloadService = ServicesList.Instance["DownloadUpdates"] as IDownloadUpdateService;
            // A download type not listed here is ignored, but the packet event is still raised.
            switch (seg.DownloadType)
            {
                case DownloadTypes.DriverConfig:
                    var configProvider = downloadService[ANDROID_CONFIG_DOWNLOAD_PROVIDER_NAME];
                    if (configProvider != null)
                    {
                        configProvider.NewUpdateToDownload(seg.Major, seg.Minor, seg.SegmentCount, seg.Checksum);
                    }
                    break;
                case DownloadTypes.TalonSCube2DI:
                case DownloadTypes.TalonIII:
                    var apkProvider = downloadService[ANDROID_APK_DOWNLOAD_PROVIDER_NAME] as AndroidApkDownloadUpdate;
                    if (apkProvider != null)
                    {
                        apkProvider.NewUpdateToDownload(seg.Major, seg.Minor, seg.DownloadUrl);
                    }
                    break;
                // Third-party headers are matched to an app recorded by CheckForUpdates by package
                // name; with no match nothing is raised.
                case DownloadTypes.Talon3rdPartyApp:
                    var appInfo = _appInfo.FirstOrDefault(a => a.PackageName == seg.Name);
                    if (appInfo != null)
                    {
                        FireNewTalon3rdPartyAppToDownload(appInfo, seg.DownloadUrl);
                    }
                    break;
            }
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.Download_Header);
        }

        /// <summary>
        /// Decodes a download data segment and passes it to the config provider as one numbered
        /// piece; a segment that cannot be decoded raises no packet event.
        /// </summary>
        private void ParseDownloadSegment(SegmentLayer segment)
        {
            SendDownloadSegment seg;
            var downloadService = ServicesList.Instance["DownloadUpdates"] as IDownloadUpdateService;
            try
            {
                seg = new SendDownloadSegment(segment);
            }
            catch (Exception ex)
            {
                // A damaged segment is asked for again.
                _log.ErrorFormat("Download segment not read, ask again: {0}", ex.Message);
                // Only the config provider is asked again, and only while it is downloading a
                // file: the failure is recorded first, then the next segment is requested.
                var provider = downloadService[ANDROID_CONFIG_DOWNLOAD_PROVIDER_NAME];
                if (provider != null && provider.State == DownloadUpdateState.DownloadingFile)
                {
                    provider.RequestSegmentFailed();
                    provider.RequestNextSegment();
                }
                return;
            }
            // Data segments for other download types are not stored, but the packet event is still
            // raised.
            if (seg.DownloadType == DownloadTypes.DriverConfig)
            {
                var configProvider = downloadService[ANDROID_CONFIG_DOWNLOAD_PROVIDER_NAME];
                if (configProvider != null)
                {
                    // Each segment is handed over as a one-element array with its number, major,
                    // minor and total segment count.
                    var data = new SegmentData(seg.SegmentNumber, seg.SegmentData);
                    configProvider.SegmentsDownloaded(seg.Major, seg.Minor, seg.SegmentCount, new[] { data });
                }
            }
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.Download_Data);
        }

        /// <summary>
        /// Passes the MCC's checksum, total bytes and segment count to the config provider so it
        /// can check the finished download.
        /// </summary>
        private void ParseDownloadVerify(SegmentLayer segment)
        {
            var seg = new SendDownloadVerification(segment);
            var downloadService = ServicesList.Instance["DownloadUpdates"] as IDownloadUpdateService;
            if (seg.DownloadType == DownloadTypes.DriverConfig)
            {
                var configProvider = downloadService[ANDROID_CONFIG_DOWNLOAD_PROVIDER_NAME];
                if (configProvider != null)
                {
                    configProvider.VerifyDownload(seg.Checksum, seg.TotalBytes, seg.SegmentCount);
                }
            }
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.Download_Verify);
        }

        /// <summary>
        /// The next parsers decode a segment, raise the packet event first and then pass the
        /// segment to its Fire method.
        /// </summary>
        private void ParseSendFleetTrailers(SegmentLayer segment)
        {
            var sjpSegment = new SendFleetTrailersSegment(segment);
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.SendFleetTrailers);
            FireFleetTrailersReceived(sjpSegment);
        }

        private void ParseSafeJourneyPlanStatusChange(SegmentLayer segment)
        {
            var afSegment = new SafeJourneyPlanSimpleEventBaseSegment(segment);
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.SafeJourneyPlanStatusChange);
            FireSafeJourneyPlanStatusChangeReceived(afSegment);
        }

        private void ParseSafeJourneyPlan(SegmentLayer segment)
        {
            var sjpSegment = new SafeJourneyPlanSegment(segment);
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.SafeJourneyPlan);
            FireSafeJourneyPlanReceived(sjpSegment);
        }

        private void ParseDefects(SegmentLayer segment)
        {
            var sjpSegment = new DefectsSegment(segment);
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.Defects);
            FireDefectsReceived(sjpSegment);
        }

        private void ParseEventRefreshData(SegmentLayer segment)
        {
            var esegment = new EventRefreshSegment(segment);
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.EventRefresh);
            FireEventRefreshReceived(esegment);
        }

        private void ParseUnitCreatedDefectAck(SegmentLayer segment)
        {
            var eSegment = new UnitCreatedDefectAckSegment(segment);
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.UnitCreatedDefect);
            FireUnitCreatedDefectAckReceived(eSegment);
        }

        private void ParseDefectExtraData(SegmentLayer segment)
        {
            var eSegment = new DefectExtraDataSegment(segment);
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.DefectExtraData);
            FireDefectExtraDataReceived(eSegment);
        }

        private void ParseIncidents(SegmentLayer segment)
        {
            var eSegment = new IncidentsSegment(segment);
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.Incidents);
            FireIncidentsReceived(eSegment);
        }

        private void ParseIncidentExtraData(SegmentLayer segment)
        {
            var eSegment = new IncidentExtraDataSegment(segment);
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.IncidentExtraData);
            FireIncidentExtraDataReceived(eSegment);
        }

        /// <summary>
        /// Generic parser for segments that need no special handling: T is built from the raw
        /// segment by reflection, the packet event is raised with the given type, then the action
        /// runs if there is one.
        /// </summary>
        private void ParseSegment<T>(SegmentLayer segment, MCCPacketType mccType, Action<T> action) where T : SegmentLayer
        {
            // T must have a public constructor taking a SegmentLayer; without one
            // Activator.CreateInstance throws at runtime.
            var requestListSeg = (T) Activator.CreateInstance(typeof (T), segment);
            // The event type is passed in, which lets several segment types report under a shared
            // MCCPacketType.
            FirePacketReceivedEvent(DateTime.Now, mccType);
            if (action != null)
            {
                action(requestListSeg);
            }
            
        }

        /// <summary>
        /// Decodes the MCC's ack for an incident created on the unit and passes it on after the
        /// packet event.
        /// </summary>
        private void ParseUnitCreatedIncidentAckData(SegmentLayer segment)
        {
            var eSegment = new UnitCreatedIncidentAckSegment(segment);
            FirePacketReceivedEvent(DateTime.Now, MCCPacketType.UnitCreatedIncident);
            FireUnitCreatedIncidentAckReceived(eSegment);
        }

        /// <summary>
        /// Runs when the logout ack arrives: status becomes LoggedOut and login data and driver id
        /// are cleared, leaving _lastDriverId for later segments.
        /// </summary>
        private void LogoutComplete()
        {
            Status = LoginStatus.LoggedOut;
            LoginData = null;
            _driverId = 0;
        }

        /// <summary>
        /// Returns the payload segment type of a packet that was sent, as its MCCPacketType. When there
        /// are two or more segments it reads index 1, the segment after the header. When there is a
        /// single segment it reads index 0. It returns -1 when the packet is not an MccLayer, has no device layer,
        /// or has no segments.
        /// </summary>
        private int GetSegmentType(IMccPacket packet)
        {
            int segmentType = -1;
            var mccLayer = packet as MccLayer;
            if ((mccLayer != null) && (mccLayer.DeviceLayer != null))
            {
                if (mccLayer.DeviceLayer.Segments.Count > 1)
                {
                    segmentType = mccLayer.DeviceLayer.Segments[1].Type;
                }
                else if (mccLayer.DeviceLayer.Segments.Count > 0)
                {
                    segmentType = mccLayer.DeviceLayer.Segments[0].Type;
                }
            }
            // A -1 result passes through unchanged, while any number missing from WireTypes
            // becomes UnknownPacket.
            return segmentType < 0 ? segmentType : ToPacketType(segmentType);
        }

        // Segments carry LogisticsSegmentTypes/DownloadSegmentTypes numbers; the dispatch and ack checks use MCCPacketType.
        private static readonly Dictionary<int, MCCPacketType> WireTypes = new Dictionary<int, MCCPacketType> {
            {(int)LogisticsSegmentTypes.Login, MCCPacketType.Login}, {(int)LogisticsSegmentTypes.Logout, MCCPacketType.Logout}, {(int)LogisticsSegmentTypes.KeepAlive, MCCPacketType.KeepAlive}, {(int)LogisticsSegmentTypes.Asset5080, MCCPacketType.Asset},
            {(int)LogisticsSegmentTypes.SendLoginResponse, MCCPacketType.Login_Response}, {(int)LogisticsSegmentTypes.SendForceLogout, MCCPacketType.Force_Logout}, {(int)LogisticsSegmentTypes.SendList, MCCPacketType.Send_List},
            {(int)LogisticsSegmentTypes.CreateJob, MCCPacketType.Job_Create}, {(int)LogisticsSegmentTypes.CancelJob, MCCPacketType.Job_Cancel}, {(int)LogisticsSegmentTypes.AddLeg, MCCPacketType.Job_Add_Leg},
            {(int)LogisticsSegmentTypes.DeleteLeg, MCCPacketType.Job_Delete_Leg}, {(int)LogisticsSegmentTypes.AddAction, MCCPacketType.Job_Add_Action}, {(int)LogisticsSegmentTypes.DeleteAction, MCCPacketType.Job_Delete_Action},
            {(int)LogisticsSegmentTypes.SendMessage, MCCPacketType.Send_Message_To_Unit}, {(int)LogisticsSegmentTypes.SendTrailer, MCCPacketType.Send_Trailer_Id}, {(int)LogisticsSegmentTypes.PreDefinedFunction, MCCPacketType.PredefinedFunctionStart},
            {(int)LogisticsSegmentTypes.SendVersioNumbers, MCCPacketType.Firmware_Version_Numbers}, {(int)LogisticsSegmentTypes.SendCreatedLegId, MCCPacketType.Leg_New_Ids}, {(int)LogisticsSegmentTypes.SendCreatedJobActionId, MCCPacketType.Job_Action_New_Ids},
            {(int)LogisticsSegmentTypes.SendCreatedLegActionId, MCCPacketType.Leg_Action_New_Ids}, {(int)LogisticsSegmentTypes.ErrorMessage, MCCPacketType.Error_Message}, {(int)LogisticsSegmentTypes.SendJobHistory, MCCPacketType.Job_History},
            {(int)LogisticsSegmentTypes.SendJobHistoryDetailed, MCCPacketType.Job_History_Detailed}, {(int)DownloadSegmentTypes.SendDownloadHeader, MCCPacketType.Download_Header}, {(int)DownloadSegmentTypes.SendDownloadSegment, MCCPacketType.Download_Data},
            {(int)DownloadSegmentTypes.SendDownloadVerification, MCCPacketType.Download_Verify}, {(int)LogisticsSegmentTypes.SendMultiList, MCCPacketType.MultiList}, {(int)LogisticsSegmentTypes.SendDocumentManifest, MCCPacketType.Document_Manifest},
            {(int)LogisticsSegmentTypes.AssociationChange, MCCPacketType.AssociationChange}, {(int)LogisticsSegmentTypes.AssociationError, MCCPacketType.AssociationError}, {(int)LogisticsSegmentTypes.SafeJourneyPlan, MCCPacketType.SafeJourneyPlan},
            {(int)LogisticsSegmentTypes.SafeJourneySimpleEventBase, MCCPacketType.SafeJourneyPlanStatusChange}, {(int)LogisticsSegmentTypes.SendFleetTrailers, MCCPacketType.SendFleetTrailers}, {(int)LogisticsSegmentTypes.Defects, MCCPacketType.Defects},
            {(int)LogisticsSegmentTypes.UnitCreatedDefectAck, MCCPacketType.UnitCreatedDefect}, {(int)LogisticsSegmentTypes.DefectsExtraData, MCCPacketType.DefectExtraData}, {(int)LogisticsSegmentTypes.EventRefresh, MCCPacketType.EventRefresh},
            {(int)LogisticsSegmentTypes.UnitCreatedIncidentAck, MCCPacketType.UnitCreatedIncident}, {(int)LogisticsSegmentTypes.Incidents, MCCPacketType.Incidents}, {(int)LogisticsSegmentTypes.IncidentExtraData, MCCPacketType.IncidentExtraData},
            {(int)LogisticsSegmentTypes.RequestListAck, MCCPacketType.RequestListAck}, {(int)LogisticsSegmentTypes.SendDefectsForAsset, MCCPacketType.SendAssetDefects}, {(int)LogisticsSegmentTypes.AssociationSync, MCCPacketType.AssociationSync},
            {(int)LogisticsSegmentTypes.AssociationRefresh, MCCPacketType.AssociationRefresh}, {(int)LogisticsSegmentTypes.AssociationWarning, MCCPacketType.AssociationWarning}, {(int)LogisticsSegmentTypes.SendIncidentsForAsset, MCCPacketType.SendAssetIncidents} };

        /// <summary>
        /// Looks up a wire number in WireTypes; a number that is not present yields UnknownPacket
        /// instead of throwing.
        /// </summary>
        private static int ToPacketType(int wireType)
        {
            MCCPacketType packetType;
            return WireTypes.TryGetValue(wireType, out packetType) ? (int)packetType : (int)MCCPacketType.UnknownPacket;
        }

        /// <summary>
        /// Compares advertised versions with the running ones and asks for downloads where they
        /// differ; talonApps must not be null, since its Count is read at once.
        /// </summary>
        private void CheckForUpdates(int appMajor, int appMinor, int configMajor, int configMinor,
                                     List<Talon3rdPartyAppVersionInfo> talonApps)
        {
            _log.InfoFormat("CheckForUpdates received app {0}.{1}, config {2}.{3}, 3rdParty Count {4}", appMajor,
                            appMinor, configMajor, configMinor, talonApps.Count);
            // An app version of 0.0 means none was advertised, so no APK check is made.
            if ((appMajor != 0) || (appMinor != 0))
            {
                var model = GetModel("Status") as IStatusModel;
                _log.InfoFormat("current app {0}.{1}", model.BuildMajor, model.BuildMinor);
                // Any difference, older or newer, triggers the APK download check.
                if ((appMajor != model.BuildMajor) || (appMinor != model.BuildMinor))
                {
                    CheckDownloadRequest(ANDROID_APK_DOWNLOAD_PROVIDER_NAME);
                }
            }

            // A -1 in either config part means no config version was advertised.
            if ((configMajor != -1) && (configMinor != -1))
            {
                var profile = (CurrentProfileService) ServicesList.Instance["CurrentProfile"];
                // The advertised version is compared as text: 2 and 5 give "2.5", which matches a
                // profile value of "2.5" but not "2.05".
                var configSt = string.Format("{0}.{1}", configMajor, configMinor);
                _log.InfoFormat("current config {0}", profile.ConfigVersion);
                if (configSt != profile.ConfigVersion)
                {
                    CheckDownloadRequest(ANDROID_CONFIG_DOWNLOAD_PROVIDER_NAME);
                }
            }

            // Each advertised third-party app updates or adds its entry in _appInfo and then
            // requests a download header, whatever its version.
            if (talonApps.Count > 0)
            {
                foreach (var appInfo in talonApps)
                {
                    // Entries are matched by package name, so a second report for the same package
                    // overwrites its version code and name instead of adding a duplicate.
                    var existingApp = _appInfo.FirstOrDefault(a => a.PackageName == appInfo.PackageName);
                    if (existingApp != null)
                    {
                        existingApp.VersionCode = appInfo.VersionCode;
                        existingApp.VersionName = appInfo.VersionName;
                    }
                    else
                    {
                        _appInfo.Add(appInfo);
                        existingApp = appInfo;
                    }

                    // The package name is passed as both provider name and package, so
                    // RequestDownloadHeader sends it with the third-party app type unless it
                    // equals one of the provider names.
                    RequestDownloadHeader(existingApp.PackageName, existingApp.PackageName);
                }
            }
        }

        #region SJP

        /// <summary>
        /// Acknowledges a safe journey event to the MCC by its event id.
        /// </summary>
        public void SendSJPAck(int eventID)
        {
            var ack = new SafeJourneyEventAckSegment()
            {
                EventBaseId = eventID
            };

            SendLogisticsPacket(ack, MCCPacketType.SafeJourneyEventAck);
        }

        /// <summary>
        /// Sends a simple safe journey event of the given type for one plan, with optional answers.
        /// </summary>
        public void SendSJPEvent(int sjpID, SafeJourneyEventType eventType, AnsweredQuestions answers = null)
        {
            var evt = new SafeJourneySimpleEventSegment()
            {
                SjpId = sjpID,
                EventType = eventType,
                Answers = answers
            };

            SendLogisticsPacket(evt, MCCPacketType.SafeJourneySimpleEvent);
        }

        /// <summary>
        /// Safe journey messages reuse the free-form message packet type and are told apart by the
        /// SjpId set on the segment.
        /// </summary>
        public void SendSJPMessage(int sjpID, string message)
        {
            var msg = new MessageSendSegment()
            {
                SjpId = sjpID,
                Message = message
            };

            SendLogisticsPacket(msg, MCCPacketType.Message_Send);
        }

        /// <summary>
        /// Sends a declaration segment built by the caller, as it is.
        /// </summary>
        public void DeclareSJP(SafeJourneyDeclarationSegment declareSegment)
        {
            SendLogisticsPacket(declareSegment, MCCPacketType.SafeJourneyDeclare);
        }

        /// <summary>
        /// Completion uses the same simple-event packet type as SendSJPEvent, with a segment the
        /// caller has filled in.
        /// </summary>
        public void CompleteSJP(SafeJourneySimpleEventSegment sjpAnswer)
        {
            SendLogisticsPacket(sjpAnswer, MCCPacketType.SafeJourneySimpleEvent);
        }

        #endregion
    }
#pragma warning restore 618
}
