using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bus;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Common;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Passenger;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// A job: its legs, its job actions and the completed job actions. The job status follows the legs:
	/// a leg at site makes it AtLeg, leaving it makes it OnRoute, and when every leg is complete it is
	/// Complete (or AllLegsCompleted when CompleteJobWhenAllLegsAreComplete is off), each time after the
	/// leg's own listeners, so a leg's completion goes out before its job's.
	/// Wire form: version, length, job type, dispatch id, title, reference, notes, docket number,
	/// docket editable, status, then legs, job actions and completed job actions, each with a type byte.
	/// </summary>
	public class Job : IJob
	{
		private int _versionNumber = 1;
		private JobStatus _status = JobStatus.NotStarted;
		private List<ILeg> _legs = new List<ILeg>();
		private List<IJobAction> _jobActions = new List<IJobAction>();
		private List<ICompletedJobAction> _completedJobActions = new List<ICompletedJobAction>();

		public Job()
		{
			JobType = JobTypes.Simple;
			Title = string.Empty;
			JobReference = string.Empty;
			JobNotes = string.Empty;
			DocketNumber = string.Empty;
			// On by default. With it off, finishing every leg stops at AllLegsCompleted and
			// Complete must be set directly.
			CompleteJobWhenAllLegsAreComplete = true;
		}

		public JobTypes JobType { get; set; }
		public int DispatchId { get; set; }
		public string Title { get; set; }
		public string JobReference { get; set; }
		public string JobNotes { get; set; }
		public string DocketNumber { get; set; }
		public bool CanDriverEditDocketNumber { get; set; }
		protected bool CompleteJobWhenAllLegsAreComplete { get; set; }

		/// <summary>
		/// Raises OnJobStatusChanged on a real change only.
		/// </summary>
		public JobStatus Status
		{
			get { return _status; }
			set
			{
				if (_status != value)
				{
					_status = value;
					if (OnJobStatusChanged != null)
						OnJobStatusChanged(this);
				}
			}
		}

		public event JobEvent OnJobStatusChanged;
		public event LegEvent OnLegStatusChanged;

		public int LegsCount { get { return _legs.Count; } }
		public List<IJobAction> JobActions { get { return _jobActions; } }
		public List<ICompletedJobAction> CompletedJobActions { get { return _completedJobActions; } }
		public int JobActionCount { get { return _jobActions.Count; } }

		/// <summary>
		/// The numeric job reference the driver gave a job created on the unit; not part of the job's wire form.
		/// </summary>
		public int JobReferenceInt { get; set; }

		public ILeg this[int index] { get { return _legs[index]; } }

		public IEnumerator<ILeg> GetEnumerator()
		{
			return _legs.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public void SortLegsOnLegNumber()
		{
			// Sorts in place by LegNumber. List.Sort is not stable, so legs with equal numbers may
			// change places.
			_legs.Sort((a, b) => a.LegNumber.CompareTo(b.LegNumber));
		}

		public ILeg GetLegWithId(int legId)
		{
			// Null when no leg has the id. With duplicate ids the first in list order wins.
			return _legs.Find(l => l.LegId == legId);
		}

		/// <summary>
		/// The leg must be a Leg or a subclass, or the cast throws InvalidCastException. The job
		/// subscribes before adding and then rechecks status, so adding a finished leg to a job
		/// whose other legs are finished can complete it.
		/// </summary>
		public void AddLeg(ILeg leg)
		{
			((Leg)leg).OnLegStatusChangedForJob += Leg_OnLegStatusChanged;
			_legs.Add(leg);
			CheckJobStatus();
		}

		/// <summary>
		/// An unknown id changes nothing but still rechecks status. Removing the last unfinished
		/// leg can complete the job, while removing the very last leg leaves the status as it was.
		/// </summary>
		public void DeleteLeg(int legId)
		{
			ILeg leg = GetLegWithId(legId);
			if (leg != null)
			{
				((Leg)leg).OnLegStatusChangedForJob -= Leg_OnLegStatusChanged;
				_legs.Remove(leg);
			}
			CheckJobStatus();
		}

		public void AddJobAction(IJobAction jobAction)
		{
			_jobActions.Add(jobAction);
		}

		public IJobAction GetJobActionWithId(int jobActionId)
		{
			return _jobActions.Find(a => a.JobActionId == jobActionId);
		}

		public ICompletedJobAction GetCompletedJobActionWithId(int jobActionId)
		{
			return _completedJobActions.Find(a => a.JobActionId == jobActionId);
		}

		/// <summary>
		/// The leg's own listeners have already run. Forwarding before CheckJobStatus means job
		/// listeners hear of the leg before any job status change it causes.
		/// </summary>
		private void Leg_OnLegStatusChanged(ILeg leg)
		{
			if (OnLegStatusChanged != null)
				OnLegStatusChanged(leg);
			CheckJobStatus();
		}

		/// <summary>
		/// Derives the job status from the legs. A job that is finished, cancelled, rejected or failed,
		/// or has no legs, keeps its status.
		/// </summary>
		protected void CheckJobStatus()
		{
			switch (_status)
			{
				case JobStatus.Complete:
				case JobStatus.Cancelled:
				case JobStatus.Rejected:
				case JobStatus.Fail:
					return;
			}
			if (_legs.Count == 0)
				return;

			// Completion outranks AtLeg. Example with three legs: one AtSite gives AtLeg. Once
			// none is AtSite or InProgress and some are unfinished, the job drops to OnRoute. All
			// three complete gives Complete.
			bool allComplete = true;
			bool atLeg = false;
			foreach (ILeg leg in _legs)
			{
				if (!leg.IsLegComplete)
					allComplete = false;
				if (leg.Status == LegStatus.AtSite || leg.Status == LegStatus.InProgress)
					atLeg = true;
			}
			if (allComplete)
				Status = CompleteJobWhenAllLegsAreComplete ? JobStatus.Complete : JobStatus.AllLegsCompleted;
			else if (atLeg)
				Status = JobStatus.AtLeg;
			else if (_status == JobStatus.AtLeg)
				Status = JobStatus.OnRoute;
		}

		/// <summary>
		/// The leg class this job decodes a leg of the given type into.
		/// </summary>
		protected virtual ILeg CreateJobLeg(LegTypes legType)
		{
			// Subclasses may override this to decode legs into their own leg classes.
			return CreateLeg(legType);
		}

		internal static ILeg CreateLeg(LegTypes legType)
		{
			switch (legType)
			{
				case LegTypes.Stop: return new StopLeg();
				case LegTypes.PassengerStop: return new PassengerStopLeg();
				// Other types get a plain Leg that keeps the type, so Encode writes the same type
				// byte back.
				default: return new Leg() { LegType = legType };
			}
		}

		internal static IJobAction CreateJobAction(JobActionTypes jobActionType)
		{
			switch (jobActionType)
			{
				case JobActionTypes.Reject:
				case JobActionTypes.Accept:
				case JobActionTypes.DispatchedQuestion:
				case JobActionTypes.Delay:
				case JobActionTypes.Start:
				case JobActionTypes.Finish:
					// These six types share one class, which keeps the type it was given.
					return new QuestionsJobAction(jobActionType);
				case JobActionTypes.AdditionalInfo: return new AdditionalInfoJobAction();
				case JobActionTypes.Alert: return new AlertJobAction();
				// Unlisted types, EditDocketNumber among them, decode as a plain JobAction that
				// keeps the type.
				default: return new JobAction() { JobActionType = jobActionType };
			}
		}

		internal static ICompletedJobAction CreateCompletedJobAction(JobActionTypes jobActionType)
		{
			switch (jobActionType)
			{
				case JobActionTypes.Reject:
				case JobActionTypes.Accept:
				case JobActionTypes.DispatchedQuestion:
				case JobActionTypes.Delay:
				case JobActionTypes.Start:
				case JobActionTypes.Finish:
					// Id 0 and no answers until Decode fills them in.
					return new QuestionsCompletedJobAction(0, new Lists.AnsweredQuestions(), jobActionType);
				case JobActionTypes.AdditionalInfo: return new AdditionalInfoJobCompletedAction();
				case JobActionTypes.EditDocketNumber: return new EditDocketNumberJobCompletedAction();
				default: return new CompletedJobAction(jobActionType, 0);
			}
		}

		public virtual void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			JobType = (JobTypes)data[index++];
			DispatchId = BaseLayer.Read4ByteInteger(data, ref index);
			Title = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			JobReference = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			JobNotes = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			DocketNumber = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			CanDriverEditDocketNumber = BaseLayer.ReadBool(data, ref index);
			// Set on the field, not the property. Decoding raises no OnJobStatusChanged and does
			// not derive the status from the legs again.
			_status = (JobStatus)data[index++];

			// Unsubscribe the old legs before dropping them, or they would go on changing this
			// job's status.
			foreach (ILeg leg in _legs)
				((Leg)leg).OnLegStatusChangedForJob -= Leg_OnLegStatusChanged;
			_legs.Clear();
			// Counts are two bytes. Each element is preceded by its type byte, which picks the
			// class before the element's own Decode runs.
			int count = BaseLayer.Read2ByteInteger(data, ref index);
			for (int i = 0; i < count; i++)
			{
				ILeg leg = CreateJobLeg((LegTypes)data[index++]);
				leg.Decode(data, ref index);
				((Leg)leg).OnLegStatusChangedForJob += Leg_OnLegStatusChanged;
				_legs.Add(leg);
			}

			_jobActions.Clear();
			count = BaseLayer.Read2ByteInteger(data, ref index);
			for (int i = 0; i < count; i++)
			{
				IJobAction jobAction = CreateJobAction((JobActionTypes)data[index++]);
				jobAction.Decode(data, ref index);
				_jobActions.Add(jobAction);
			}

			_completedJobActions.Clear();
			count = BaseLayer.Read2ByteInteger(data, ref index);
			for (int i = 0; i < count; i++)
			{
				ICompletedJobAction completed = CreateCompletedJobAction((JobActionTypes)data[index++]);
				completed.Decode(data, ref index);
				_completedJobActions.Add(completed);
			}

			// Skips bytes a newer writer added after the completed actions. The index is only ever
			// moved forward here.
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public virtual void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				payload.WriteByte((byte)JobType);
				BaseLayer.Write4ByteInteger(payload, DispatchId);
				BaseLayer.WriteString(payload, Title, BaseLayer.NO_MAX_LENGTH);
				BaseLayer.WriteString(payload, JobReference, BaseLayer.NO_MAX_LENGTH);
				BaseLayer.WriteString(payload, JobNotes, BaseLayer.NO_MAX_LENGTH);
				BaseLayer.WriteString(payload, DocketNumber, BaseLayer.NO_MAX_LENGTH);
				BaseLayer.WriteBool(payload, CanDriverEditDocketNumber);
				payload.WriteByte((byte)_status);

				// Counts must fit in two bytes, since Decode reads them back with
				// Read2ByteInteger.
				BaseLayer.Write2ByteInteger(payload, _legs.Count);
				foreach (ILeg leg in _legs)
				{
					// The type byte sits outside the element's payload so Decode can build the
					// right class first.
					payload.WriteByte((byte)leg.LegType);
					leg.Encode(payload);
				}
				BaseLayer.Write2ByteInteger(payload, _jobActions.Count);
				foreach (IJobAction jobAction in _jobActions)
				{
					payload.WriteByte((byte)jobAction.JobActionType);
					jobAction.Encode(payload);
				}
				BaseLayer.Write2ByteInteger(payload, _completedJobActions.Count);
				foreach (ICompletedJobAction completed in _completedJobActions)
				{
					payload.WriteByte((byte)completed.JobActionType);
					completed.Encode(payload);
				}

				// The header goes out last because the length is only known once the payload is
				// built.
				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
