/*
 * Wraps a container job and tracks whether the driver accepted or rejected it, a confirmation
 * record for each reversed leg, the pickup-container actions and the question lists. The
 * constructor fills the collections first, then adds a record for each reversed leg, then calls
 * InitialiseJob, which rebuilds the flags and container details from the job's actions. LoadJob,
 * SaveJob and DeleteJobFromDatabase keep the records and the newly entered containers in the local
 * database, keyed by profile and job data id. Bulk runs build completed actions in their own way
 * and also report status changes through the comms service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Container;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Sys.Services;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs
{
	public class ShellContainerJob : ShellJob
	{
		public delegate void ListUpdated(ShellContainerJob job);
		// private members
		private Dictionary<ListId, QuestionList> _questionsLists;
		/// <summary>
		/// Pickup-container actions of reversed legs; InitialiseJob clears and refills this list.
		/// </summary>
		private List<ContainerLegAction> _jobContainers;
		/// <summary>
		/// Containers entered for confirmation; in a bulk run these are also stored as
		/// ContainerData rows.
		/// </summary>
		private List<ContainerData> _newContainers;
		/// <summary>
		/// One confirmation record per reversed leg, found by LegId.
		/// </summary>
		private List<MultiPickupContainerJobData> _containerJobData;
		private Boolean _jobAccepted;
		private Boolean _jobRejected;
		/// <summary>
		/// Job-level ContainerInfo if present, else that of the first pickup action. Release,
		/// ShipmentType and Size read it directly, so they need one of these to exist.
		/// </summary>
		private Container _defaultContainerInfo;
		// events
		public event ListUpdated OnQuestionListUpdated;
		public event ListUpdated OnContainersConfirmed;
		
		#region Properties
		public List<ContainerLegAction> JobContainers
		{
			get { return _jobContainers; }
		}

		public Boolean IsBulkRun
		{
			get
			{
				if (Job.JobType == JobTypes.AbBulkRun)
					return true;
				return false;
			}
		}

		public Boolean JobAccepted
		{
			get { return _jobAccepted; }
			// Only true has an effect. The flag is set before the legs are added because the
			// AddLegToWaypointsModel override skips every leg while _jobAccepted is false.
			set
			{
				if (value)
				{
					_jobAccepted = value;
					CompleteJobAction(JobActionTypes.DriverReady);
					foreach (var leg in Job)
					{
						AddLegToWaypointsModel(leg);
					}
				}
			}
		}

		public Boolean Rejected
		{
			get { return _jobRejected; }
			// Setting false is ignored, so rejection cannot be undone.
			set
			{
				if (value)
				{
					_jobRejected = value;
					CompleteJobAction(JobActionTypes.DriverReject);
				}
			}
		}

		public String Release
		{
			get { return _defaultContainerInfo.Release; }
		}

		public Int32 ContainersCount
		{
			get { return ((ContainerJob) Job).ContainerCount; }
		}

		public String ShipmentType
		{
			get { return _defaultContainerInfo.ShipmentType; }
		}

		public String Size
		{
			get { return _defaultContainerInfo.TypeSize; }
		}

		public List<ContainerData> NewContainers
		{
			get { return _newContainers; }
		}

		public Boolean CanUserRejectJob
		{
			get
			{
				// True once any record is confirmed; with no records it is false.
				foreach (var cjd in _containerJobData)
				{
					if (cjd.ContainersConfirmed)
						return true;
				}
				return false;
			}
		}
		#endregion

		public ShellContainerJob()
		{
			Initialise();
		}

		public ShellContainerJob(IJob job)
			: base(job)
		{
			Initialise();
			foreach (var leg in Job)
			{
				if (FindLegType(leg) == LegTypes.Reversed)
				{
					var cjd = new MultiPickupContainerJobData();
					cjd.LegId = leg.LegId;
					cjd.ContainersConfirmed = false;
					// A leg that is already complete counts as confirmed from the start.
					if (leg.IsLegComplete)
					{
						cjd.ContainersConfirmed = true;
					}
					_containerJobData.Add(cjd);
				}
			}
			InitialiseJob();
		}

		private void Initialise()
		{
			_questionsLists = new Dictionary<ListId, QuestionList>();
			_jobContainers = new List<ContainerLegAction>();
			_newContainers = new List<ContainerData>();
			_containerJobData = new List<MultiPickupContainerJobData>();
		}

		private void InitialiseJob()
		{
			_jobAccepted = false;
			_jobRejected = false;
			// Both flags can end up true if both a DriverReady and a DriverReject action are
			// completed.
			foreach (var ja in Job.JobActions)
			{
				// Determine if it has been DriverReady
				if (((ja.JobActionType == JobActionTypes.DriverReady) && (ja.Status == JobActionStatus.Completed)))
				{
					_jobAccepted = true;
				}
				// or DriverReject
				else if (((ja.JobActionType == JobActionTypes.DriverReject)) && (ja.Status == JobActionStatus.Completed))
				{
					_jobRejected = true;
				}
			}

			_jobContainers.Clear();
			// The field is not reset here, so if the job has no ContainerInfo, a value from an
			// earlier call stays and the pickup-action fallback is skipped.
			if (((ContainerJob) Job).ContainerInfo != null)
				_defaultContainerInfo = ((ContainerJob) Job).ContainerInfo;
			ContainerLegAction jobContainers = null;
			foreach (var leg in Job)
			{
				if (FindLegType(leg) == LegTypes.Reversed)
				{
					foreach (var legAction in leg)
					{
						if (legAction.LegActionType == LegActionTypes.PickupContainer)
						{
							jobContainers = (ContainerLegAction) legAction;
							_jobContainers.Add(jobContainers);
							if ((_defaultContainerInfo == null) && (jobContainers.ContainerInfo != null))
								_defaultContainerInfo = jobContainers.ContainerInfo;
						}
					}
				}
			}
			UpdateJobAdditionalInfo();
		}

		public void UpdateJobAdditionalInfo()
		{
			JobSummaryAdditionalInfo.Clear();
			JobSummaryAdditionalInfo.Add("Containers:", ContainersCount.ToString());
			JobSummaryAdditionalInfo.Add("Type:", ShipmentType);
			JobSummaryAdditionalInfo.Add("Size:", Size);
		}

		public override void GetLists()
		{
			// Lists are requested again on each call, and the event fires once after the scan even
			// if no question list was found.
			_questionsLists.Clear();
			foreach (var leg in Job)
			{
				foreach (var action in leg)
				{
					switch (action.LegActionType)
					{
						case LegActionTypes.Question:
							var qa = (QuestionAction) action;
							AddQuestionList(qa.QuestionListId);
							break;
					}
				}
			}
			SafeQuestionListUpdated();
		}

		public override void IsListUsed(ListId listId, ref Boolean isBeingUsed)
		{
			// Works as a chain over many jobs: it only ever sets true, and stops at once if an
			// earlier job already set it.
			if (isBeingUsed)
				return;
			if (_questionsLists.ContainsKey(listId))
			{
				isBeingUsed = true;
				return;
			}
		}

		protected override void AddLegToWaypointsModel(ILeg leg)
		{
			// A job's legs reach the waypoints only after it has been accepted.
			if (_jobAccepted)
			{
				base.AddLegToWaypointsModel(leg);
			}
		}

		public override void LoadJob(JobData jobData)
		{
			base.LoadJob(jobData);
			var profileId = ProfileId;
			var query = Database.GetConnection().Table<ContainerJobData>().Where(c => c.ProfileId == profileId && c.JobId == jobData.Id).ToListAsync();
			query.Wait();
			// A row in the older single-record table is moved to a record for the first leg. The
			// new row is inserted, the old row is deleted, and neither call is waited on.
			if (query.Result.Count > 0)
			{
				var newContainerJobData = new MultiPickupContainerJobData();
				newContainerJobData.LegId = Job[0].LegId;
				newContainerJobData.ContainersConfirmed = query.Result[0].ContainersConfirmed;
				newContainerJobData.ProfileId = profileId;
				newContainerJobData.JobId = JobDataId;
				_containerJobData.Add(newContainerJobData);
				Database.GetConnection().InsertAsync(newContainerJobData);
				// Clear the old entry
				Database.GetConnection().ExecuteAsync("DELETE from ContainerJobData where ProfileId = ? and JobId = ?", profileId, JobDataId);
			}
			else
			{
				var queryContainerData = Database.GetConnection().Table<MultiPickupContainerJobData>().Where(c => c.ProfileId == profileId && c.JobId == jobData.Id).ToListAsync();
				queryContainerData.Wait();
				// Otherwise any stored records replace those the constructor built.
				if (queryContainerData.Result.Count > 0)
					_containerJobData = queryContainerData.Result;
			}
			// Re-load the new containers if required
			if (IsBulkRun)
			{
				_newContainers.Clear();
				var queryContainerData = Database.GetConnection().Table<ContainerData>().Where(c => c.ProfileId == profileId && c.JobId == jobData.Id).ToListAsync();
				queryContainerData.Wait();
				foreach (var container in queryContainerData.Result)
				{
					_newContainers.Add(container);
				}
			}
			// Runs last, so flags and containers are rebuilt from the job as base.LoadJob loaded
			// it.
			InitialiseJob();
		}

		public override void SaveJob()
		{
			// Insert or update is chosen from JobDataId before base.SaveJob runs. Rows are then
			// stamped with JobDataId as it stands after the save. For example, an id of 0 on entry
			// inserts every record.
			var newContainerJobData = true;
			if (JobDataId > 0)
				newContainerJobData = false;
			base.SaveJob();
			var profileId = ProfileId;
			foreach (var cjd in _containerJobData)
			{
				cjd.ProfileId = profileId;
				cjd.JobId = JobDataId;
				if (newContainerJobData)
					Database.GetConnection().InsertAsync(cjd);
				else
					Database.GetConnection().UpdateAsync(cjd);
			}
			// Re-Save the new containers if required
			if (IsBulkRun)
			{
				// Clear the old entries
				Database.GetConnection().ExecuteAsync("DELETE from ContainerData where ProfileId = ? and JobId = ?", profileId, JobDataId);

				foreach (var container in _newContainers)
				{
					container.ProfileId = profileId;
					container.JobId = JobDataId;
					Database.GetConnection().InsertAsync(container);
				}
			}
		}

		public override void DeleteJobFromDatabase()
		{
			var profileId = ProfileId;
			// Delete from the new containers
			Database.GetConnection().ExecuteAsync("DELETE from MultiPickupContainerJobData where ProfileId = ? and JobId = ?", profileId, JobDataId);
			Database.GetConnection().ExecuteAsync("DELETE from ContainerData where ProfileId = ? and JobId = ?", profileId, JobDataId);
			base.DeleteJobFromDatabase();            
		}

		public override void CreateCompleteActions(ILeg leg)
		{
			if (!IsBulkRun)
			{
				base.CreateCompleteActions(leg);
				return;
			}

			// In a bulk run the list is rebuilt from scratch. A question gets an empty answer set,
			// a confirmation gets a MassCompletedLegAction, and other action types get nothing.
			leg.CompletedActions.Clear();
			foreach (var action in leg)
			{
				switch (action.LegActionType)
				{
					case LegActionTypes.Question:
						var qca = new QuestionCompletedAction();
						qca.AnsweredQuestions.QuestionListId = ((QuestionAction) action).QuestionListId;
						qca.LegActionId = action.LegActionId;
						leg.CompletedActions.Add(qca);
						break;
					case LegActionTypes.ContainerConfirmation:
						var mlca = new MassCompletedLegAction();
						mlca.LegActionId = action.LegActionId;
						leg.CompletedActions.Add(mlca);
						break;
					case LegActionTypes.PickupContainer:
						// Do not confirm the container for the first leg
						if ((leg.LegNumber == 2) && NewContainersContains(action.Title))
						{
							leg.CompletedActions.Add(new CompletedAction(action.LegActionType, action.LegActionId));
						}
						break;
				}
			}
		}

		protected override void JobStatusChanged(IJob job)
		{
			base.JobStatusChanged(job);
			if (IsBulkRun)
			{
				// Runs after the base handler, and only for bulk runs.
				var commsSvc = ((InterfaceCommsService)ServicesList.Instance["Mcc"]);
				commsSvc.DataHandler.SendJobStatusChanged(job.DispatchId, job.Status);
			}
		}

		public QuestionList GetQuestionList(ListId listId)
		{
			if ((listId != null) && (_questionsLists.ContainsKey(listId)))
			{
				return _questionsLists[listId];
			}
			return null;
		}

		public void ResetBulkRun()
		{
			// Called before the statuses change, while leg 1 still has its current state.
			IfLegIsAtWaypointCreateDepartPoint(Job[1]);
			Job[0].Status = LegStatus.InProgress;
			Job[0].CompletedActions.Clear();
			Job[1].Status = LegStatus.InProgress;
			Job[1].CompletedActions.Clear();
			_newContainers.Clear();
			foreach (var cjd in _containerJobData)
				cjd.ContainersConfirmed = false;
			RemoveLegsFromWaypointsModel();
			AddLegsToWaypointsModel();
			// The save makes the reset statuses and the cleared completed actions permanent.
			SaveJob();	// Need to save the jobstatuses changes and clear all the completedActions as if they were never here......
		}

		public LegTypes FindLegType(ILeg leg)
		{
			// An explicit type wins. For NotSet, leg 1 is Reversed, and leg 2 is RunOut only in a
			// three-leg job. In a two-leg NotSet job, leg 2 is therefore RunIn.
			if ((leg.LegType == LegTypes.Reversed) || ((leg.LegType == LegTypes.NotSet) && (leg.LegNumber == 1)))
			{
				return LegTypes.Reversed;
			}
			if ((leg.LegType == LegTypes.RunOut) || ((leg.LegType == LegTypes.NotSet) && (Job.LegsCount == 3) && (leg.LegNumber == 2)))
			{
				return LegTypes.RunOut;
			}
			return LegTypes.RunIn;
		}

		public void ContainerConfirmedForLeg(Int32 legId)
		{
			// The event is raised and the job saved even when no record exists for this leg.
			var jobContainers = FindContainerJobDataForLeg(legId);
			if (jobContainers != null)
			{
				jobContainers.ContainersConfirmed = true;
				if (_newContainers.Count != 0)
				{
					if (!IsBulkRun)
					{
						// This is an update so I will only modify the Legs where the ExternalReference is the same as the container to be confirmed.
						foreach (var container in _newContainers)
						{
							String externalRef = null;
							foreach (Leg leg in Job)
							{
								LegTypes legType = FindLegType(leg);
								if ((legType == LegTypes.Reversed) && (externalRef == null) && (leg.LegId == legId))
								{
									foreach (LegAction legAction in leg)
									{
										if ((legAction.LegActionType == LegActionTypes.PickupContainer) && (legAction.Title.Length == 0))
										{
											legAction.Title = container.Container;
											var commsSvc = (ServicesList.Instance["Mcc"] as InterfaceCommsService);
											commsSvc.DataHandler.SendUpdateLegAction(Job.DispatchId, legAction, null);
											externalRef = legAction.ExternalReference;
											break;
										}
									}
									continue;
								}
								if (legType != LegTypes.Reversed)
								{
									bool update = false;
									foreach (LegAction legAction in leg)
									{
										if ((legAction.LegActionType == LegActionTypes.PickupContainer) && legAction.ExternalReference.Equals(externalRef))
										{
											legAction.Title = container.Container;
											var commsSvc = (ServicesList.Instance["Mcc"] as InterfaceCommsService);
											commsSvc.DataHandler.SendUpdateLegAction(Job.DispatchId, legAction, null);
											externalRef = legAction.ExternalReference;
											update = true;
											break;
										}
									}
									// Stops at the first RunIn leg updated for this container.
									if ((update) && (legType == LegTypes.RunIn))
										break;
								}
							}
						}
						_newContainers.Clear();
						// The entered containers have been written into titles, so the list is
						// emptied and the job details rebuilt.
						InitialiseJob();
					}
					else
					{
						// In a bulk run, the first leg's actions whose titles match entered
						// containers are marked completed.
						foreach (var action in Job[0])
						{
							if (NewContainersContains(action.Title))
							{
								Job[0].CompletedActions.Add(new CompletedAction(action.LegActionType, action.LegActionId));
							}
						}
					}
				}
			}
			// Notify anyone who cares
			if (OnContainersConfirmed != null)
				OnContainersConfirmed(this);
			SaveJob();
		}

		public Boolean IsContainerConfirmedForLeg(Int32 legId)
		{
			// A leg with no record reports whether every record is confirmed, which is true when
			// there are no records.
			var jobContainers = FindContainerJobDataForLeg(legId);
			if (jobContainers != null)
			{
				return jobContainers.ContainersConfirmed;
			}
			foreach (var cjd in _containerJobData)
			{
				if (!cjd.ContainersConfirmed)
					return false;
			}
			return true;
		}

		public Boolean IsLegEditable(Int32 legId)
		{
			var jcd = FindContainerJobDataForLeg(legId);
			// Editable only when the leg has a record, the job allows editing, and the containers
			// are still unconfirmed.
			if ((jcd != null) && (((ContainerJob) Job).Editable) && !jcd.ContainersConfirmed)
				return true;
			return false;
		}

		private MultiPickupContainerJobData FindContainerJobDataForLeg(Int32 legId)
		{
			foreach (var jc in _containerJobData)
			{
				if (jc.LegId == legId)
					return jc;
			}
			return null;
		}

		private void AddQuestionList(ListId id)
		{
			if (id.Id > 0 && !_questionsLists.ContainsKey(id))
			{
				// A list that is not a QuestionList is stored as null until the callback replaces
				// it.
				var list = FindList(id, ListAdded) as QuestionList;
				_questionsLists.Add(id, list);
			}
		}

		private void ListAdded(IList list)
		{
			if (_questionsLists.ContainsKey(list.Id))
			{
				_questionsLists[list.Id] = list as QuestionList;
				SafeQuestionListUpdated();
			}
		}

		private void SafeQuestionListUpdated()
		{
			if (OnQuestionListUpdated != null)
				OnQuestionListUpdated(this);
		}

		private void CompleteJobAction(JobActionTypes jobActionTypes)
		{
			IJobAction action = null;
			foreach(var ja in Job.JobActions)
			{
				// When several actions have this type, the last one is completed; when none has
				// it, nothing happens.
				if (ja.JobActionType == jobActionTypes)
					action = ja;
			}
			if (action != null)
				CompleteJobAction(action, null);
		}

		private Boolean NewContainersContains(String container)
		{
			foreach (var newContainer in _newContainers)
			{
				// The comparison is exact and case-sensitive.
				if (newContainer.Container.Equals(container))
					return true;
			}
			return false;
		}
	}
}
