namespace MelbeMex.Transport.GenericProtocol.Logistics.SafeJourney
{
	using System;

	/// <summary>
	/// Safe journey event types.
	/// </summary>
	public enum SafeJourneyEventType : byte
	{
		/// <summary>
		/// Safe Journey has been created.
		/// </summary>
		Created,

		/// <summary>
		/// Send Safe Journey to Unit.
		/// </summary>
		Sent,

		/// <summary>
		/// Safe Journey to device.
		/// </summary>
		ReceivedByUnit,

		/// <summary>
		/// Safe Journey is complete and the driver has declared the detail correct.
		/// </summary>
		DriverDeclared,

		/// <summary>
		/// Safe Journey details has updated because the driver has declared it correct with changes.
		/// </summary>
		DriverDeclaredWithAmends,

		/// <summary>
		/// Driver acknowledged the change from the server.
		/// </summary>
		DriverChangeAcknowledged,

		/// <summary>
		/// Safe Journey is completed.
		/// </summary>
		Completed,

		/// <summary>
		/// Safe Journey is rejected.
		/// </summary>
		Rejected,

		/// <summary>
		/// Safe Journey is cancelled.
		/// </summary>
		Cancelled,

		/// <summary>
		/// Safe Journey is cancelled by the device.
		/// </summary>
		CancelReceivedByUnit,

		/// <summary>
		/// The unit report fail to send the Safe Journey.
		/// </summary>
		SendFailure,
		Accepted = DriverDeclared,
		Failed = SendFailure,
		ManuallyCompleted,
	}

	/// <summary>
	/// Safe Journey Status.
	/// </summary>
	public enum SafeJourneyStatus : byte
	{
		/// <summary>
		/// Safe Journey is a draft, hasn't been sent to device.
		/// </summary>
		Draft,

		/// <summary>
		/// Safe Journey is sending to the device.
		/// </summary>
		Sending,

		/// <summary>
		/// Device received the Safe Journey.
		/// </summary>
		ReceivedByUnit,

		/// <summary>
		/// Driver declares the Safe Journey details is correct.
		/// </summary>
		DriverDeclared,

		/// <summary>
		/// Driver declares the Safe Journey details is correct with amends.
		/// </summary>
		DriverDeclaredWithAmends,

		/// <summary>
		/// Driver acknowledge the change from the dispatch.
		/// </summary>
		DriverChangeAcknowledged,

		/// <summary>
		/// Safe Journey is completed.
		/// </summary>
		Completed,

		/// <summary>
		/// Safe Journey is rejected.
		/// </summary>
		Rejected,

		/// <summary>
		/// Safe Journey is cancelled.
		/// </summary>
		Cancelled,

		/// <summary>
		/// Unit report it have error sending Safe Journey.
		/// </summary>
		Error,
		NotDisplayed = Draft,
		New = Sending,
		Displayed = ReceivedByUnit,
		Loading = DriverDeclaredWithAmends,
		Failed = Error,
		SJP_STATUS_NEW = New,
		SJP_STATUS_UPDATE = Draft,
		SJP_STATUS_SEARCH_NEW = ReceivedByUnit,
		SJP_STATUS_ACCEPT = DriverDeclared,
		SJP_STATUS_WITHDRAW = DriverDeclaredWithAmends,
		SJP_STATUS_SEARCH_ACCEPT = DriverChangeAcknowledged,
		Declared = DriverDeclared,
		AmendmentAcknowledged = DriverChangeAcknowledged,
	}

	/// <summary>
	/// Bit flags that can be combined. For example, Trailers | Tasks = 6. None being 0 means
	/// nothing was amended. A new flag needs the next power of two, which is 8.
	/// </summary>
	[Flags]
	public enum SafeJourneyAmendFlag : byte
	{
		/// <summary>
		/// Nothing amended.
		/// </summary>
		None = 0,

		/// <summary>
		/// Estimated Trip Duration has changed.
		/// </summary>
		TripEstimate = 1,

		/// <summary>
		/// Trailers has changed.
		/// </summary>
		Trailers = 2,

		/// <summary>
		/// Mass declaration or tasks has changed.
		/// </summary>
		Tasks = 4,
		SJP_AMEND_START_TIME = TripEstimate,
		SJP_AMEND_DISTANCE_EST = TripEstimate,
		SJP_AMEND_DRIVING_MINUTES_EST = TripEstimate,
		SJP_AMEND_LONG_REST_MIN_EST = TripEstimate,
		SJP_AMEND_SHORT_REST_MIN_EST = TripEstimate,
		AmendCollectTime = TripEstimate,
		AmendTrailer = Trailers,
		TrailerAssets = Trailers,
		SJP_AMEND_TRAILERS = Trailers,
		AmendTask = Tasks,
		Task = Tasks,
		SJP_AMEND_TASKS = Tasks,
	}

	/// <summary>
	/// Stored as a byte. PreJourney is 0 and PostJourney is 1.
	/// </summary>
	public enum SafeJourneyAnswerType : byte
	{
		/// <summary>
		/// At depot Questions.
		/// </summary>
		PreJourney,

		/// <summary>
		/// At final destination Questions.
		/// </summary>
		PostJourney
	}
}
