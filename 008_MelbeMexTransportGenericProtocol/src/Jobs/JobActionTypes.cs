namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// What a job action asks the driver to do; sent as one byte before each job action.
	/// </summary>
	public enum JobActionTypes
	{
		Alert = 0,
		Reject = 1,
		Accept = 2,
		DispatchedQuestion = 3,
		Delay = 4,
		Start = 5,
		Finish = 6,
		RequestCancel = 7,
		AdditionalInfo = 8,
		EditDocketNumber = 9,
		AdditionalInformation = 10,
		Checklist = 11,
		Delayed = 12,
		DriverReady = 13,
		DriverReject = 14,
		FinishingJob = 15,
		JobCompleted = 16,
		JobCompletedConfirmationQuestions = 17,
		Question = 18,
		QuestionsDispatchedJobAction = 19,
		QuestionsEndJobAction = 20,
		QuestionsStartJobAction = 21,
		Rejected = 22,
		StartJob = 23,
		StartingJob = 24,
	}
}
