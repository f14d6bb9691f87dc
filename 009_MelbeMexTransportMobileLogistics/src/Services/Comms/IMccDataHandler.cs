/*
 * Declares the handler for logistics traffic on the Mcc link, on top of the packet-level members
 * it inherits from IMccInterface. Inbound data comes out as events: some are typed on a segment
 * class, others are object-typed or use other delegates. Outbound driver and job actions are Send
 * methods that take dispatch, leg, list and odometer values. Login has two state views, the
 * LoginStatus in Status and the MccDataHandlerLoginStatus progress value. A group of cached-login
 * methods works with a stored LoginResponseData.
 */
using System;
using System.Collections.Generic;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.DriverPoints;
using MelbeMex.Transport.GenericProtocol.Downloads;
using MelbeMex.Transport.GenericProtocol.Fatigue;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.DefectReport;
using MelbeMex.Transport.GenericProtocol.Logistics.IncidentReport;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.GenericProtocol.Logistics.Message;
using MelbeMex.Transport.GenericProtocol.Logistics.PreDefinedFunction;
using MelbeMex.Transport.GenericProtocol.Logistics.SafeJourney;
using MelbeMex.Transport.GenericProtocol.Logistics.TrackableAsset;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms
{
    /// <summary>
    /// Untyped form: subscribers get an object and must cast it to the type they expect, while the
    /// generic overload fixes the type in the signature.
    /// </summary>
    public delegate void MccDataReceived(object data);
    public delegate void MccDataReceived<T>(T data);
    public delegate void MccDeleteJob(int dispatchId, string cancelMessage);
    /// <summary>
    /// legId is a list, so several legs of one dispatch can be removed under a single cancel
    /// message.
    /// </summary>
    public delegate void MccDeleteLeg(int dispatchId, List<int> legId, string cancelMessage);
    /// <summary>
    /// Unlike the plain data delegates, this one carries fleet and vehicle ids alongside the
    /// manifest payload.
    /// </summary>
    public delegate void MccDocumentManifestReceived(object data, int fleetId, int vehicleId);
    public delegate void MccDataHandlerInitialised();

    /// <summary>
    /// NoLogin is the first member and therefore the default value of this enum.
    /// </summary>
    public enum MccDataHandlerLoginStatus
    {
        NoLogin,
        LoginStarted,
        AwaitingLoginResponse
    }

    public interface IMccDataHandler : IMccInterface
    {
        event MccLogin OnMccLoginStatus;
        /// <summary>
        /// The phone book, address book, email address and job events use MccOwnerDataReceived
        /// rather than MccDataReceived.
        /// </summary>
        event MccOwnerDataReceived OnPhoneBook;
        /// <summary>
        /// For these object-typed events the signature does not fix the payload type, so each
        /// handler has to know what to cast to.
        /// </summary>
        event MccDataReceived OnPreTrip;
        event MccDataReceived OnPostTrip;
        event MccDataReceived OnDivisionList;
        event MccDataReceived OnDelayReasonList;
        event MccDataReceived OnRejectReasonList;
        event MccDataReceived OnPalletTypeList;
        event MccDataReceived OnTrailerList;
        event MccDataReceived OnVehicleUsageList;
        event MccDataReceived OnPredefinedMessagesList;
        event MccDataReceived OnGenericList;
        event MccDriverMessage OnDriverMessage;
        event MccDataReceived OnTrilerQueryReply;
        event MccOwnerDataReceived OnAddressBook;
        event MccDataReceived OnPickupQuestions;
        event MccDataReceived OnDeliveryQuestions;
        event MccDataReceived OnFuelStations;
        event MccOwnerDataReceived OnFleetEmailAddress;
        event MccOwnerDataReceived OnDriverEmailAddress;
        event MccDataReceived OnJobTemplates;
        event MccOwnerDataReceived OnJob;
        event MccDataReceived OnLegs;
        event MccDataReceived OnNewLegIds;
        /// <summary>
        /// Job deletion passes a dispatch id and cancel message; leg deletion adds the list of leg
        /// ids.
        /// </summary>
        event MccDeleteJob OnDeleteJob;
        event MccDeleteLeg OnDeleteLegs;
        event MccDataReceived OnNewJobActionIds;
        event MccDataReceived OnNewLegActionIds;
        event MccDataReceived OnJobHistory;
        event MccDataReceived OnJobHistoryDetailed;
        event MccPredefinedFunctionDelegate OnPredefinedFunction;
        event AllowFreeDialChanged OnAllowFreeDialChanged;
        event MccDocumentManifestReceived OnDocumentManifest;
        event MccDataHandlerInitialised OnMccDataHandlerInitialised;
        event MccDataReceived OnMassSchemeList;
        event MccErrorMessage OnErrorMessage;
        event MccDataReceived OnMultiList;
        event MccDataReceived OnAssociationError;
        event MccDataReceived OnAssociationChanged;
        event KeepAliveSecondsChanged OnKeepAliveSecondsChanged;
        /// <summary>
        /// From here on most events are typed on a segment class, so handlers receive the decoded
        /// segment without casting.
        /// </summary>
        event MccDataReceived<SafeJourneyPlanSegment> OnSafeJourneyPlanReceived;
        event MccDataReceived<SafeJourneyPlanSimpleEventBaseSegment> OnSafeJourneyPlanStatusChangeReceived;
        event MccDataReceived<SendMessageToUnitSegment> OnSafeJourneyMessageReceived;
        event MccDataReceived<SendFleetTrailersSegment> OnFleetTrailersReceived;
        event MccDataReceived<DefectsSegment> OnDefectsReceived;
        event MccDataReceived<UnitCreatedDefectAckSegment> OnUnitCreatedDefectAck;
        event MccDataReceived<DefectExtraDataSegment> OnDefectExtraDataReceived;
        event MccDataReceived<IncidentsSegment> OnIncidentsReceived;
        event MccDataReceived<UnitCreatedIncidentAckSegment> OnUnitCreatedIncidentAck;
        event MccDataReceived<IncidentExtraDataSegment> OnIncidentExtraDataReceived;
        event MccDataReceived<MelbeMex.Transport.GenericProtocol.Logistics.EventRefreshSegment> OnEventRefreshReceived;
        /// <summary>
        /// Defect templates, incident templates and fuel types all arrive as the same Lists.IList
        /// type and are told apart only by which event fires.
        /// </summary>
        event MccDataReceived<MelbeMex.Transport.GenericProtocol.Logistics.Lists.IList> OnDefectTemplateListReceived;
        event MccDataReceived<MelbeMex.Transport.GenericProtocol.Logistics.Lists.IList> OnIncidentTemplateListReceived;
        event MccDataReceived<RequestListAckSegment> OnRequestListAckSegmentReceived;
        event MccDataReceived OnPreTripTemplate;
        event MccDataReceived OnPostTripTemplate;
        event MccDataReceived<DefectsForAssetSegment> OnDefectsForAssetReceived;
        event MccDataReceived<IncidentsForAssetSegment> OnIncidentsForAssetReceived;
        event MccDataReceived<AssociationSyncSegment> OnAssociationSyncReceived;
        event MccDataReceived<AssociationRefreshSegment> OnAssociationRefreshReceived;
        event MccDataReceived<AssociationWarningSegment> OnAssociationWarningReceived;
        event NewTalon3rdPartyAppToDownload OnNewTalon3rdPartyAppToDownload;
        event MccDataReceived<MelbeMex.Transport.GenericProtocol.Logistics.Lists.IList> OnFuelTypesListReceived;

        /// <summary>
        /// The current value can be read here; changes are also pushed through
        /// OnKeepAliveSecondsChanged with the new number of seconds.
        /// </summary>
        int KeepAliveSeconds { get; }
        LoginStatus Status { get; }
        LoginResponseData LoginData { get; }

        void Login(string username, string password, int odometer, bool terminalLogin);
        void Logout(int odometer, bool fromBase = false);
        void LogoutOnReboot(int odometer);
        void SendTripAnswers(AnsweredQuestions answers, bool preTrip);
        /// <summary>
        /// Unlike the other state members this flag has a setter, so callers can mark cached-login
        /// processing themselves.
        /// </summary>
        bool IsLoginCacheBeingProcessed { get; set; }
        /// <summary>
        /// Sends a login packet built from previously stored LoginResponseData together with the
        /// free-dial and terminal-login flags. ClearCachedLogin and ReUseLoginProperties are the
        /// related operations on that stored data.
        /// </summary>
        void SendCachedLoginPacket(string username, string password, int odometer, LoginResponseData cachedLoginData, bool allowFreeDial, bool terminalLogin);
        void ClearCachedLogin();
        void ReUseLoginProperties(LoginResponseData loginData, bool allowFreeDial, string userName);
        void SendTripTemplateAnswers(List<TripTemplateItemAnswer> answers, bool preTrip);
        /// <summary>
        /// Despite its name, this property holds the three-valued progress enum, not a bool.
        /// </summary>
        MccDataHandlerLoginStatus AwaitingLoginResponse { get; }
        void CancelLogin();
        /// <summary>
        /// The current free-dial permission; OnAllowFreeDialChanged announces changes to it.
        /// </summary>
        bool AllowFreeDial { get; }

        /// <summary>
        /// The Send methods below each report one driver or unit action. Where dispatchId and legId
        /// appear, they identify the job and leg the report refers to.
        /// </summary>
        void SendPhoneCallReport(PhoneCallTypes callType, int callTime, string phoneNumber, string simCardNumber, string smsMessage);
        void MessageRead(int id);
        void ReplyToMessage(int id, string message);
        void SendPreDefined(int listId, int version, int id);
        void SendMessage(string message);
        void SendEmail(string emailAddress, string message);
        void SendJobAlertMessage(EMailFlag emailFlag, int dispatchId, int legId, LegTypes legType);
        /// <summary>
        /// Quantities and prices are floats; listId and listVersion go with the station id, as list
        /// identifiers do in SendPreDefined and SendVehicleUsageReport.
        /// </summary>
        void SendFuelReport(int listId, int listVersion, int fuelStationId, float pricePerLitre, float numberOfLitres, float totalCost, int odometer, int fuelTypeUniqueKey);
        void SendArriveSitePacket(int dispatchId, int legId, ArriveTypes arrive, LegTypes legType);
        /// <summary>
        /// When omitted, breakType is default(BreakType), the zero value of that enum.
        /// </summary>
        void SendLunchBreak(bool started, DateTime breakTime, BreakType breakType = default(BreakType));
        void SendBreakEvent(BreakEventType breakType);
        void SendNonDrivingWork(bool started, DateTime eventTime);
        void SendJobReadByDriver(int dispatchId);
        void SendLegCompleted(ILeg leg);
        /// <summary>
        /// The ESN is passed as a raw byte array, not a string.
        /// </summary>
        void SendTrailerQuery(int trailerId, byte[] esn);
        void SendVehicleUsageReport(bool startUsage, int listVersion, int usageId);
        /// <summary>
        /// Names the list by ListId and passes the version currently held.
        /// </summary>
        void SendListRequest(ListId listId, int currentVersion);
        void SendLegActionCompleted(ICompetedAction completedAction, int dispatchId, int legId);
        void SendCreateNewLeg(ILeg leg, int customerId, ListId customerListId);
        void SendCreateNewJobAction(IJobAction jobAction, ICompletedJobAction completedJobAction);
        void SendCreateNewJob(int templateId, ListId templateListId, IJob job, List<UnitCreateJobSegment.NewLegInfo> legInfo, int customerId, ListId customerListId);
        void SendCreateNewLegAction(int dispatchId, ILegAction legAction, ICompetedAction completedLegAction);
        void SendLegActionStatusChanged(ILegAction legAction, int dispatchId);
        void SendStartJobTransaction(int dispatchId);
        void SendStopJobTransaction(int dispatchId);
        void SendJobActionCompleted(ICompletedJobAction completedAction, int dispatchId);
        void SendJobActionStatusChanged(IJobAction jobAction, int dispatchId);
        void SendJobStatusChanged(int dispatchId, JobStatus jobStatus);
        void SendLegStatusChanged(ILeg leg);
        void SendUpdateLegInfo(ILeg leg);
        void SendUpdateLegAction(int dispatchId, ILegAction legAction, ICompetedAction completedLegAction);
        void SendRequestJobHistory(DateTime startTime, DateTime endTime);
        void SendRequestDetailedJobHistory(int dispatchId);
        void SendCreateContainerJobRequest(int customerId, ListId customerList, List<string> containers);
        void StartAssociation(Association asset);
        void EndAssociation(Association asset);
        /// <summary>
        /// Asset defect and incident requests name the asset's unique id plus the slave fleet and
        /// vehicle ids.
        /// </summary>
        void RequestAssetsDefects(int assetUniqueId, int slavefleetId, int slaveVehicleId);
        void RequestAssetsIncidents(int assetUniqueId, int slavefleetId, int slaveVehicleId);
        void NewDriverAddress(AddressItem entry);
        void DeleteDriverAddress(int id);
        /// <summary>
        /// Reports a predefined function's outcome as a completion flag plus a result byte array
        /// whose layout is not defined here.
        /// </summary>
        void SendPredefinedFunctionResult(PredefinedFunction id, bool complete, byte[] result);
    }
}
