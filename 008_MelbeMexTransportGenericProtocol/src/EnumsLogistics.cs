namespace MelbeMex.Transport.GenericProtocol.Logistics
{
	using System;

	/// <summary>
	/// Segment type codes on the wire. Values run on from LogisticsHeader at 151, so each
	/// unnumbered member is one more than the member before it. Inserting or reordering members
	/// shifts every later code and breaks peers that still use the old numbering.
	/// </summary>
	public enum LogisticsSegmentTypes
	{

		/// <summary>
		/// Start of reserved values.
		/// </summary>
		LogisticsHeader = 151,			// 0x97

		/// <summary>
		/// Keep the communications link with the client alive.
		/// Any client error conditions are reported via this comunications link too.
		/// 
		/// To save bandwidth, we only send this packet when there are pending changes from last time
		/// we send this packet... Otherwise we simply send out 'legacy' keep alive ACK/NACK packet.
		/// </summary>
		KeepAlive,			

		/// <summary>
		/// relies on old 5080 code being present and process incoming 5080 segments!!!!
		/// </summary>
		Asset5080 = 153,

		/// <summary>
		/// Driver login packet.
		/// </summary>
		Login,

		/// <summary>
		/// Driver logout/log off packet.
		/// </summary>
		Logout,
	
		/// <summary>
		/// Answer packet for Ref. packet: SendConfigQuestions=209 @[Net::logistics.h] 
		/// </summary>
		TripAnswers,	
		
		/// <summary>
		/// Request list packet.
		/// </summary>	
		RequestList,	

		/// <summary>
		/// When a driver goes on or finished break.
		/// </summary>
		DriverBreak,	
		
		/// <summary>
		/// Vehicle usage packet
		/// </summary>
		VehicleUsage,	
		
		/// <summary>
		/// Asset5080 is pinned at 153, so Login is 154 and the count runs on from there. This
		/// member lands on 160, which is the hex value noted beside it.
		/// </summary>
		PhoneCallReport,		// 0xA0
		FuelReport,

		/// <summary>
		/// New members go only at the end of the enum. Placing one here would renumber every later
		/// segment type.
		/// </summary>
		JobItemReceived,    

		JobRead,
	
		JobEmailAlert,	
		
		JobArriveSite,					

		/// <summary>
		/// New Job Status (Depart, Complete)
		/// </summary>
		JobLegComplete,

		/// <summary>
		/// This and JobActionStatusChanged further down are separate codes, one for leg actions and
		/// one for job actions. Keep them apart when dispatching on the type.
		/// </summary>
		JobLegActionStatusChanged,	

		MessageReceived,
	
		MessageRead,	
		
		MessageReply,	

		MessageSendPreDefined,

		MessageSend,		
		
		MessageSendEmail,

		AddressNew,		
		
		AddressDelete,		

		TrailerRequest,	

		PreDefinedFunctionResult,
	
		/// <summary>
		/// From here the members are the counterparts of the unit reports above: login responses,
		/// forced logout, lists and job edits.
		/// </summary>
		SendLoginResponse,	
		
		SendForceLogout,	

		SendList,		

		CreateJob,

		CancelJob,

		AddLeg,			
		
		DeleteLeg,

		AddAction,
		
		DeleteAction,

		SendMessage,	
		
		SendTrailer,

		PreDefinedFunction,
	
		/// <summary>
		/// Ref packet: SendVersionNumRequest=199 @[Net::logistics.h] 
		/// </summary>
		SendVersioNumbers,

		/// <summary>
		/// Leg action completion is not the same code as JobLegActionStatusChanged, which reports a
		/// change of status.
		/// </summary>
		JobLegActionComplete,

		/// <summary>
		/// A MDT created a new leg.
		/// </summary>
		UnitCreateLeg,

		/// <summary>
		/// Asks MelbeMex.Dispatch to send the newly created Leg Id to the created MDT Leg and the driver can get the Leg Id back
		/// </summary>
		SendCreatedLegId,

		/// <summary>
		/// Asks MelbeMex.Dispatch to send a job start transaction to the Device.
		/// </summary>
		JobStartTransaction,

		/// <summary>
		/// Asks MelbeMex.Dispatch to send a job end transaction to the Device.
		/// </summary>
		JobEndTransaction,

		/// <summary>
		/// This is the job-level counterpart of JobLegActionStatusChanged. It is kept distinct so
		/// that handlers can tell job actions from leg actions.
		/// </summary>
		JobActionStatusChanged,

		/// <summary>
		/// LegAction Completed
		/// Depart, NotArriveAtLegAction, TempsSet, Picture, PostTrip, Delay, LogisticsEvent, Damage, MobileEvent, TareSet, 
		/// RouteComplete, TrailerRequest, RejectionNote, PerformAction, QuestionCompletation, QuestionCompletationStatus,
		/// PassengerChange
		/// 
		/// </summary>
		JobActionComplete,

		/// <summary>
		/// The members after this carry hex notes of 0xC7 to 0xCA in their summaries. Those notes
		/// only hold while every earlier member keeps its place.
		/// </summary>
		JobStatusChanged,
		
		/// <summary>
		/// Request a job history list.
		/// </summary>//	0xC7
		RequestJobHistory,

		/// <summary>
		/// Send a job history list.
		/// </summary>//	0xC8
		SendJobHistory,

		/// <summary>
		/// Request a detailed job history list.
		/// </summary>//	0xC9
		RequestJobHistoryDetailed,

		/// <summary>
		/// Send a detailed job history list.
		/// </summary>//	0xCA
		SendJobHistoryDetailed,

		/// <summary>
		/// Creates a new JobAction associated with a Job that already exist on Dispatch.
		/// </summary>
		UnitCreateJobAction,

		/// <summary>
		/// Sends a Job Action Id to the unit that already had created a JobAction that is already existed on Dispatch.
		/// </summary>
		SendCreatedJobActionId,

		/// <summary>
		/// Creates a new Job on Dispatch.
		/// </summary>
		UnitCreateJob,

		/// <summary>
		/// Send a Logistics error message to the MDT
		/// </summary>
		ErrorMessage,

		/// <summary>
		/// Asks MelbeMex.Dispatch to create a new LegAction associated with a Leg that already exists on Dispatch.
		/// </summary>
		UnitCreateLegAction,

		/// <summary>
		/// Sends a LegAction Id to the MDT corresponding to a LegAction request from the unit.
		/// </summary>
		SendCreatedLegActionId,

		/// <summary>
		/// The Leg's Status has been changed.
		/// OnApproach, Arrived.
		/// </summary>
		LegStatusChanged,

		/// <summary>
		/// The Leg's Information has been modified.
		/// E.g.: EstArrivalTime
		/// </summary>
		UpdateLegInfo,

		/// <summary>
		/// The unit asks Dispatch to modify a Leg's Action content.
		/// E.g.: EstArrivalTime
		/// </summary>
		UpdateLegAction,

		/// <summary>
		/// The unit asks Dispatch to create a number of jobs based upon cntainer data.
		/// </summary>
		CreateContainerRequestJob,

		/// <summary>
		/// Send a list containing multiple lists, The Target should reset all the public lists on the unit.
		/// </summary>
		SendMultiList,

		/// <summary>
		/// Send to Dispatch saying that the unit want to start associate to some assets.
		/// </summary>
		StartAssociation,

		/// <summary>
		/// Send to Dispatch saying that the unit want to finished association.
		/// </summary>
		EndAssociation,

		/// <summary>
		/// Sent back from Dispatch that couldn't association to the assets. 
		/// </summary>
		[Obsolete]
		AssociationError,

		/// <summary>
		/// Sent back from Dispatch that associated to an asset successfully. 
		/// </summary>
		[Obsolete]
		AssociationChange,

		/// <summary>
		/// Sent back from Dispatch that a Message has been received for an asssociation.
		/// </summary>
		[Obsolete]
		AssociationMessageReceived,

		/// <summary>
		/// Sends the document manifest from the unit to the dispatch.
		/// </summary>
		SendDocumentManifest,

		/// <summary>
		/// Send SJ Journey Plan event from mobile to dispatch.
		/// </summary>
		SafeJourneyPlan,

		/// <summary>
		/// Send SJ Journey Declaration event from mobile to dispatch.
		/// </summary>
		SafeJourneyDeclaration,

		/// <summary>
		/// Send SJ Simple Event (no StatusChange Ack) from mobile to dispatch.
		/// </summary>
		SafeJourneySimpleEvent,

		/// <summary>
		/// Base for SJ Simple Event, used for forward compatibility.
		/// </summary>
		SafeJourneySimpleEventBase,

		/// <summary>
		/// Tells dispatch to send vehciles trailer to unit.
		/// </summary>
		SendFleetTrailers,

		/// <summary>
		/// Acknowledge the event.
		/// </summary>
		SafeJourneyEventAck,

		/// <summary>
		/// Defect report transaction.
		/// </summary>
		Defects,

		/// <summary>
		/// Tell dispatch unit created a defect.
		/// </summary>
		UnitCreatedDefect,

		/// <summary>
		/// Request from mobile to update defect details.
		/// </summary>
		UnitCreatedDefectAck,

		/// <summary>
		/// Attach a note to defect.
		/// </summary>
		DefectNote,

		/// <summary>
		/// User has requested a refresh on defect list; mobile should trigger a DefectsReq packet.
		/// </summary>
		[Obsolete]
		DefectRefresh,

		/// <summary>
		/// Request additional defect data, send when defect data is accessed and local data is not present.
		/// </summary>
		DefectsReqExtraData,

		/// <summary>
		/// Response to DefectsReqExtraData.
		/// </summary>
		DefectsExtraData,

		/// <summary>
		/// Incident report transaction.
		/// </summary>
		Incidents,

		/// <summary>
		/// Tell dispatch unit created an incident.
		/// </summary>
		UnitCreatedIncident,

		/// <summary>
		/// Request from mobile to update incident details.
		/// </summary>
		UnitCreatedIncidentAck,

		/// <summary>
		/// Attach a note to incident.
		/// </summary>
		IncidentNote,

		/// <summary>
		/// User has requested a refresh on the incident/defect list; mobile should trigger a DefectsReq/IncidentReq packet.
		/// </summary>
		EventRefresh,

		/// <summary>
		/// Contains answers to the TripTemplate questions.
		/// </summary>
		TripTemplateAnswer,

		/// <summary>
		/// The request list ack.
		/// </summary>
		RequestListAck,

		/// <summary>
		/// Send inspection mobile to dispatch.
		/// </summary>
		SendInspection,

		#region Defect/Incident for an asset

		/// <summary>
		/// Mobile -> Dispatch, a request for defects of an asset.
		/// </summary>
		RequestDefectsForAsset,

		/// <summary>
		/// Dispatch -> Mobile, a response to a RequestDefectsForAsset packet.
		/// </summary>
		SendDefectsForAsset,

		#endregion

		#region Assets Message Types

		/// <summary>
		/// Dispatch -> Mobile, information about an invalid Asset association.
		/// </summary>
		AssociationWarning,

		/// <summary>
		/// Dispatch -> Mobile, list of assigned Asset ids.
		/// </summary>
		AssociationSync,

		/// <summary>
		/// Dispatch -> Mobile, instruct Mobile to refresh its Asset unread Message notification.
		/// </summary>
		AssociationRefresh,

		/// <summary>
		/// Edit the Driver's Phonebook via Mobile.
		/// </summary>
		EditDriverPhonebook,

		/// <summary>
		/// Driver break events e.g. skip, early finish.
		/// </summary>
		DriverBreakEvent,

		#endregion Assets Message Types

		#region Incident for an asset

		/// <summary>
		/// Mobile -> Dispatch, a request for incident of an asset.
		/// </summary>
		IncidentReqExtraData,

		/// <summary>
		/// Dispatch -> Mobile, a response to a IncidentReqExtraData packet.
		/// </summary>
		IncidentExtraData,

		#endregion

		#region Request Incident/Defect by Asset

		/// <summary>
		/// Mobile -> Dispatch, a request for an incidents of an asset.
		/// </summary>
		RequestIncidentsForAsset,

		/// <summary>
		/// Dispatch -> Mobile, a response to a RequestIncidentsForAsset packet.
		/// </summary>
		SendIncidentsForAsset,

		#endregion
	}

	/// <summary>
	/// Shape kinds for a location area. They are numbered from 0 in the order declared, so
	/// reordering them changes the stored and sent values.
	/// </summary>
	public enum LocationTypes
	{
		Rectangle,
		Circle,
		Polygon
	}
}
