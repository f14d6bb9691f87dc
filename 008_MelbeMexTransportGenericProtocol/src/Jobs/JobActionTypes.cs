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
		Checklist = 11,
		DriverReady = 13,
		DriverReject = 14,
		JobCompleted = 16,
		Question = 18,
		AdditionalInformation = AdditionalInfo,
		Delayed = Delay,
		Rejected = Reject,
		QuestionsDispatchedJobAction = DispatchedQuestion,
		StartJob = Start,
		StartingJob = Start,
		QuestionsStartJobAction = Start,
		FinishingJob = Finish,
		QuestionsEndJobAction = Finish,
		JobCompletedConfirmationQuestions = Finish,
	}
}
