/*
 * Defines the numbered kinds of event in a driver's day, with display text held in Description
 * attributes, and the kinds of phone call. EventType counts up from Login at 0 to
 * BreakFinishedEarly at 31, then adds alias names that reuse earlier values.
 */
namespace MelbeMex.Transport.GenericProtocol.Logistics
{
	using System.ComponentModel;

	/// <summary>
	/// The event that occurs in the driver's day.
	/// </summary>
	public enum EventType : int
	{
		/// <summary>
		/// Values come from position, so inserting or reordering members shifts every later number;
		/// Login, Logoff and Fuel have no Description attribute.
		/// </summary>
		Login,
		Logoff,
		[Description("Start Break")]
		BreakOn,
		[Description("Start Vehicle Usage")]
		VehicleUsageOn,
		[Description("PhoneCall - Incoming")]
		PhoneCallIncoming,
		Fuel,
		[Description("Pre Trip")]
		PreTrip,
		[Description("Post Trip")]
		PostTrip,
		[Description("End Break")]
		BreakOff,
		[Description("End Vehicle Usage")]
		VehicleUsageOff,
		[Description("Message Sent")]
		MessageSent,
		[Description("Message Received")]
		MessageReceived,
		[Description("Message Read By Driver")]
		MessageReadByDriver,
		[Description("PhoneCall - Outgoing")]
		PhoneCallOutgoing,
		[Description("PhoneCall - Outgoing 3rd Party")]
		PhoneCallOutgoing3rdParty,
		[Description("PhoneCall - SMS Sent")]
		PhoneCallSmsSent,
		[Description("PhoneCall - SMS Received")]
		PhoneCallSmsReceived,
		[Description("Predefined Function")]
		PredefinedFunction,
		[Description("Start Work")]
		WorkOn,
		[Description("End Work")]
		WorkOff,
		[Description("Defect Raised")]
		DefectRaised,
		[Description("Defect Note")]
		DefectNote,
		[Description("Defect Assessment")]
		DefectAssessment,
		[Description("Defect Work Order")]
		DefectWorkOrder,
		[Description("Defect Closed")]
		DefectClosed,
		[Description("Incident Raised")]
		IncidentRaised,
		[Description("Incident Note")]
		IncidentNote,
		[Description("Incident Closed")]
		IncidentClosed,
		[Description("Association")]
		Association,
		[Description("Inspection")]
		Inspection,
		[Description("Break Missed")]
		BreakMissed,
		[Description("Break Finished Early")]
		BreakFinishedEarly,
		/// <summary>
		/// Each alias has the same value and Description text as its target, so AddDefectNote and
		/// Defect_AddNote both equal DefectNote at 21 and a value-to-name conversion cannot tell
		/// them apart.
		/// </summary>
		[Description("Defect Note")]
		AddDefectNote = DefectNote,
		[Description("Defect Note")]
		Defect_AddNote = DefectNote,
		[Description("Defect Raised")]
		Defect_UnitCreatedNewDefect = DefectRaised,
		[Description("Incident Raised")]
		IncidentCreated = IncidentRaised,
	}

	public enum PhoneCallTypes
	{
		/// <summary>
		/// None at -1 puts IncomingCall at 0; this order differs from EventType, where incoming is
		/// 4 and SMS sent is 15.
		/// </summary>
		None = -1,
		IncomingCall,
		OutgoingCall,
		SMSSent,
		SMSReceived,
		Outgoing3rdParty
	}
}
