namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	using System;
	
	/// <summary>
	/// These are bit values and can be combined with OR, for example 0x1 | 0x4 = 5 to send at
	/// distance and on completion. There is no Flags attribute, so ToString shows 5 rather than the
	/// names.
	/// </summary>
	public enum EMailFlag
	{
		/// <summary>
		/// Each new option must take the next unused power of two so that combined values stay
		/// unambiguous.
		/// </summary>
		SendAtDistance		= 0x1,

		SendOnArrival		= 0x2,

		SendOnCompletation	= 0x4,
		AtDistanceWord = SendAtDistance,
		AtLocationWord = SendOnArrival,
		LegCompleteEMail = SendOnCompletation,
	}

	/// <summary>
	/// Job status.
	/// </summary>
	public enum JobStatus
	{
		/// <summary>
		/// Job has just created and not yet depart from the 1st leg.
		/// </summary>
		NotStarted,

		/// <summary>
		/// Job is at a leg.
		/// </summary>
		AtLeg,

		/// <summary>
		/// Job has finished the actions at a leg and waiting to complete the leg when the driver goes to the next leg//depart.
		/// </summary>
		FinishedActionsAtLeg,

		/// <summary>
		/// Job's between legs.
		/// </summary>
		OnRoute,

		/// <summary>
		/// Job is complete.
		/// </summary>
		Complete,

		/// <summary>
		/// Job's just created but not yet committed to the unit/device.
		/// </summary>
		New,

		/// <summary>
		/// Job's being sent to the unit/device.
		/// </summary>
		Sending,

		/// <summary>
		/// Job's cancelled by the dispatch.
		/// </summary>
		Cancelled,

		/// <summary>
		/// Job's rejected by the driver.
		/// </summary>
		Rejected,

		/// <summary>
		/// Job's accepted by the driver from the time the driver press NEXT at the first leg.
		/// </summary>
		Accepted,

		/// <summary>
		/// Job's unscheduled and no driver/vehicle is associated with the job.
		/// </summary>
		UnAllocated,

		/// <summary>
		/// Job's needs to be resend again.
		/// </summary>
		Resend,

		/// <summary>
		/// Job has failed all the sending attempted and not yet committed to the unit/device.
		/// </summary>
		Fail,

		/// <summary>
		/// Job's been assigned to a driver.
		/// </summary>
		AssignedToDriver,

		/// <summary>
		/// Job's waiting for the driver to login on his/her phone/device/unit.
		/// </summary>
		WaitingForDriverToLogin,

		/// <summary>
		/// Job's been assigned to a vehicle.
		/// </summary>
		AssignedToVehicle,

		/// <summary>
		/// Job's waiting for the vehicle to login on his/her phone/device/unit.
		/// </summary>
		WaitingForVehicleToLogin,

		/// <summary>
		/// Job's on hold.
		/// </summary>
		OnHold,

		/// <summary>
		/// Job's delayed.
		/// </summary>
		Delayed,

		/// <summary>
		/// Job's in progress.
		/// </summary>
		InProgress,

		/// <summary>
		/// Job's started but not yet completed.
		/// </summary>
		Started,

		/// <summary>
		/// MT-12416: All of the legs in the job has been 'completed' by the device and is pending job valiadations, 
		/// see WhileJobIsVerifyingJobCompletation()
		/// </summary>
		AllLegsCompleted,
		Active,
		PendingAccept,
		ReadyForWork,
		ClearedToLoad,
		OnSite,
		FurtherAction,
		Incomplete,
		CompletedOfflineDriver,
		CompletedUnloadingAtSystemRequest,
		Deleted,
		Completed = Complete,
		EnRoute = OnRoute,
		AwaitingConfirmation = Complete,
		CompletedSuccesfully = Complete,
		Finished = AllLegsCompleted,
		ToDo = NotStarted,
	}

	/// <summary>
	/// Leg Status
	/// </summary>
	public enum LegStatus
	{
		/// <summary>
		/// Leg hasn't been arrived yet.
		/// </summary>
		NotArrived,

		/// <summary>
		/// Leg's being on approached.
		/// </summary>
		OnApproach,

		/// <summary>
		/// Leg's at the location.
		/// </summary>
		AtSite,

		/// <summary>
		/// Leg's in progress.
		/// </summary>
		InProgress,

		///<summary>
		/// Leg's complete.
		/// </summary>
		Complete,
		
		/// <summary>
		/// Leg's complete with changes, changes?
		/// </summary>
		CompleteWithChanges,

		/// <summary>
		/// Leg's driver has left the complete.
		/// </summary>
		LeftSite,
		Unknown,
		Undefined,
		Planned,
		Idle,
		WaitingToStart,
		Arrived,
		Loading,
		Unloading,
		Started,
		EnRoute,
		OnRoute,
		ArriveSignalled,
		ArriveAcknowledged,
		LateArrivalProcessed,
		Waiting,
		Empty,
		ProgressOpen,
		Changed,
		Departing,
		DepartSignalled,
		DepartureAcknowledged,
		Ended,
		Rejected,
		Represent,
		Completed = Complete,
		New = NotArrived,
		NotYetArrived = NotArrived,
		Approaching = OnApproach,
		OnSite = AtSite,
		Created = NotArrived,
		QueuedBySystem = NotArrived,
		Confirmed = Loading,
		Commenced = Started,
		Scheduled = NotArrived,
		Skipped = LeftSite,
		Pending = NotArrived,
		Active = Loading,
		AwaitingConfirmation = Complete,
		CompletedSuccesfully = Complete,
	}

	/// <summary>
	/// Leg action status.
	/// </summary>
	public enum LegActionStatus
	{
		/// <summary>
		/// Leg action hasn't been started yet.
		/// </summary>
		NotStarted,

		/// <summary>
		/// Leg action has been started.
		/// </summary>
		InProgress,

		/// <summary>
		/// Leg action has completed.
		/// </summary>
		Complete,

		/// <summary>
		/// Leg action has completed with changes, changes?
		/// </summary>
		CompleteWithChanges,
		New,
		Alert,
		Skipped,
		Failed,
		Represent,
		Completed = Complete,
		Outstanding = NotStarted,
		ToDo = NotStarted,
		Pending = NotStarted,
	}

	/// <summary>
	/// Job actions status.
	/// </summary>
	public enum JobActionStatus
	{
		/// <summary>
		/// Job action waiting to be started.
		/// </summary>
		NotStarted,

		/// <summary>
		/// Job action has been started.
		/// </summary>
		InProgress,

		/// <summary>
		/// Job action has been completed.
		/// </summary>
		Complete,
		Confirmed = Complete,
		Completed = Complete,
	}

	/// <summary>
	/// Special Type when creating a job through the API.
	/// </summary>
	public enum ArriveTypes
	{
		/// <summary>
		/// Marks the leg/site as 'Arrived'.
		/// </summary>
		Arrive,

		/// <summary>
		/// Marks the leg/site as 'Arrived' manually.
		/// </summary>
		ArriveManual,

		/// <summary>
		/// Marks the site/leg as 'Depart'.
		/// </summary>
		Depart,
		/// <summary>
		/// Marks the site/leg as 'Start' Actions.
		/// </summary>
		StartActions,
		ArrivedAtInternalLegLocation,
		Depot_Other,
		Exited,
		OnSite,
		Manual = ArriveManual,
		ManualArrive = ArriveManual,
	}

	/// <summary>
	/// Logistics Error codes.
	/// </summary>
	public enum LogisticsErrorCodes
	{
		/// <summary>
		/// Failed to create an empty job template.
		/// </summary>
		CreateJobTemplateFailed,
		NoError,
	}
}
