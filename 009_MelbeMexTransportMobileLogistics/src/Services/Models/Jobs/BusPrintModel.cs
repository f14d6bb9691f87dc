/*
 * Keeps per-route passenger tallies for the driver's shift and prints them as a shift report. Run
 * loads the current profile's saved routes and manual tickets from the local database, then
 * subscribes to the jobs model and the login service. From then on, each new bus job gets a route
 * record, each added passenger updates its route and is written back, and a dispatch ID change
 * moves the route to the new ID. Logging out drops jobs and routes whose IDs the jobs model no
 * longer lists, and deletes those routes from the database. Initialise must run before Run,
 * because Run fills the dictionaries that Initialise creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Services;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bus;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs
{
	public class BusPrintModel : BaseModel, IRunnable
	{
		private ILog _log = LogManager.GetLogger (typeof(BusPrintModel));

		/// <summary>
		/// A value of -1 means no driver; PassengerAdded counts passengers only while this is above
		/// zero.
		/// </summary>
		private int _driverId;
		private string _driverName;
		/// <summary>
		/// Routes keyed by dispatch ID; each route's ManualTickets list is filled either by
		/// LoadPrintJob or by CheckJobRoute.
		/// </summary>
		private Dictionary<int, BusPrintRouteData> _routes;
		/// <summary>
		/// Bus jobs this model has already hooked, keyed by dispatch ID, with the job reference as
		/// value; checking it stops handlers being attached twice.
		/// </summary>
		private Dictionary<int, string> _jobs;
		private JobsModel _jobsModel;

		public string DriverName { get { return _driverName; } }

		public Dictionary<int, BusPrintRouteData> Routes { get { return _routes; } }

		public override void Initialise(string name, IConfigSection configSection)
		{
			base.Initialise (name, configSection);
			_routes = new Dictionary<int, BusPrintRouteData> ();
			_jobs = new Dictionary<int, string> ();
			_driverId = -1;
			_driverName = string.Empty;
		}

		/// <summary>
		/// LoadPrintJob runs first so that CheckJobRoute, reached through the jobs handler, finds
		/// stored routes and does not create a second route for a job already saved.
		/// </summary>
		public void Run()
		{
			LoadPrintJob ();

			var models = ServicesList.Instance ["Models"] as IModelList;
			_jobsModel = models.GetModel ("Jobs") as JobsModel;
			if (_jobsModel != null)
			{
				_jobsModel.OnJobsChanged += jobsModel_OnJobsChanged;
				// The forced call picks up bus jobs that were already in the model before the
				// subscription; _jobs is empty here, so each one is added.
				jobsModel_OnJobsChanged (_jobsModel, -1, true);
			}
			var loginService = ServicesList.Instance ["LoginService"] as LoginService;
			if (loginService != null)
			{
				loginService.OnLoginStatusChanged += this.OnLoginStatusChanged;
				// Only the first MCC user is taken as the driver; with none logged in, ResetModel
				// prunes stale jobs and routes instead.
				var users = loginService.UsersLoggedIn ("MccLoginProvider");
				if (users.Length == 0)
				{
					ResetModel ();
					return;
				}
				UpdateDriver (users [0]);
			}
		}

		public void Print()
		{
			var models = ServicesList.Instance ["Models"] as IModelList;
			var status = models.GetModel ("Status") as IStatusModel;

			// The currency label is prefixed to each "Shift Cash" amount.
			var currency = CurrencyLabel.GetCurrencyLabel(status.CurrencySetting);

			var doc = new PrintDocument ();
			doc.PrintCommands.Add (new LeftAlignOnPrintCommand ());
			doc.PrintCommands.Add (new NewLinePrintCommand ());
			doc.PrintCommands.Add (new NewLinePrintCommand ());
			doc.PrintCommands.Add (new BoldOnPrintCommand ());
			doc.PrintCommands.Add (new TextPrintCommand ("Shift Report - "));
			doc.PrintCommands.Add (new TextPrintCommand (_driverName));
			doc.PrintCommands.Add (new NewLinePrintCommand ());
			var curService = ServicesList.Instance["CurrentProfile"] as CurrentProfileService;
			var vehicle = string.Format ("Fleet {0} Vehicle {1}", curService.CurrentFleetId, curService.CurrentUnitId);
			var displayName = curService.VehicleDisplayName;
			// A null or empty display name falls back to the fleet and unit IDs.
			doc.PrintCommands.Add (new TextPrintCommand (string.Format ("Bus - {0}", displayName == null || displayName == "" ? vehicle : displayName)));
			doc.PrintCommands.Add (new NewLinePrintCommand ());
			doc.PrintCommands.Add (new TextPrintCommand (string.Format ("Date - {0}", DateTime.Now.ToString ("dd/MM/yyyy"))));
			doc.PrintCommands.Add (new BoldOffPrintCommand ());
			doc.PrintCommands.Add (new NewLinePrintCommand ());
			doc.PrintCommands.Add (new NewLinePrintCommand ());

			// Running totals over all routes, printed only in the summary section.
			List<BusPrintManualTicket> allManualTickets = new List<BusPrintManualTicket> ();
			float allFares = 0;
			int allMultiTickets = 0;
			int allPeriodTickets = 0;

			foreach (var route in _routes.Values)
			{
				doc.PrintCommands.Add (new BoldOnPrintCommand ());
				doc.PrintCommands.Add (new TextPrintCommand (string.Format ("Route - {0}", route.Name)));
				doc.PrintCommands.Add (new BoldOffPrintCommand());
				doc.PrintCommands.Add (new NewLinePrintCommand ());
				doc.PrintCommands.Add (new TextPrintCommand ("Cash Fares"));
				doc.PrintCommands.Add (new NewLinePrintCommand ());
				int allcount = 0;
				foreach (var manual in route.ManualTickets)
				{
					// The count is right-aligned in three characters, so a count of 7 for "Adult"
					// prints as "  7 Adult".
					doc.PrintCommands.Add (new TextPrintCommand (string.Format ("{1,3} {0}", manual.Name, manual.Count.ToString ())));
					doc.PrintCommands.Add (new NewLinePrintCommand ());
					allcount += manual.Count;
					// Tickets are merged by Ref across routes: Ref "A" with 3 on one route and 4
					// on another gives one summary line of 7, named as on the first route seen.
					var taskPtr = allManualTickets.FirstOrDefault (sts => sts.Ref == manual.Ref);
					if (taskPtr==null)
					{
						taskPtr = new BusPrintManualTicket{ Name = manual.Name, Ref = manual.Ref };
						allManualTickets.Add (taskPtr);
					}
					taskPtr.Count += manual.Count;
				}
				doc.PrintCommands.Add (new BoldOnPrintCommand ());
				doc.PrintCommands.Add (new TextPrintCommand (string.Format ("{0,3} Total", allcount.ToString())));
				doc.PrintCommands.Add (new NewLinePrintCommand ());
				// The float fare is printed with two decimals, so 12.5 becomes "12.50" after the
				// currency label.
				doc.PrintCommands.Add (new TextPrintCommand (string.Format ("Shift Cash - {0}{1:0.00}", currency, route.Fare)));
				doc.PrintCommands.Add (new NewLinePrintCommand ());
				doc.PrintCommands.Add (new TextPrintCommand (string.Format ("{0,3} Multi Trip", route.MultiTickets.ToString ())));
				doc.PrintCommands.Add (new NewLinePrintCommand ());
				doc.PrintCommands.Add (new TextPrintCommand (string.Format ("{0,3} Periodic", route.PeriodTickets.ToString ())));
				doc.PrintCommands.Add (new BoldOffPrintCommand());
				doc.PrintCommands.Add (new NewLinePrintCommand ());
				doc.PrintCommands.Add (new NewLinePrintCommand ());

				allFares += route.Fare;
				allMultiTickets += route.MultiTickets;
				allPeriodTickets += route.PeriodTickets;
			}
			// The summary appears only with two or more routes, since a single route's section
			// already shows the same totals.
			if (_routes.Count > 1)
			{
				doc.PrintCommands.Add (new BoldOnPrintCommand ());
				doc.PrintCommands.Add (new TextPrintCommand ("Summary - All Routes"));
				doc.PrintCommands.Add (new NewLinePrintCommand ());
				doc.PrintCommands.Add (new BoldOffPrintCommand ());
				doc.PrintCommands.Add (new TextPrintCommand ("Cash Fares"));
				doc.PrintCommands.Add (new NewLinePrintCommand ());
				int allcount = 0;
				foreach (var manual in allManualTickets)
				{
					doc.PrintCommands.Add (new TextPrintCommand(string.Format("{1,3} {0}", manual.Name, manual.Count.ToString())));
					doc.PrintCommands.Add (new NewLinePrintCommand ());
					allcount += manual.Count;
				}
				doc.PrintCommands.Add (new BoldOnPrintCommand ());
				doc.PrintCommands.Add (new TextPrintCommand(string.Format("{0,3} Total", allcount.ToString())));
				doc.PrintCommands.Add (new NewLinePrintCommand ());
				doc.PrintCommands.Add (new TextPrintCommand (string.Format ("Shift Cash - {0}{1:0.00}", currency, allFares)));
				doc.PrintCommands.Add (new NewLinePrintCommand ());
				doc.PrintCommands.Add (new TextPrintCommand (string.Format ("{0,3} Multi Trip", allMultiTickets.ToString ())));
				doc.PrintCommands.Add (new NewLinePrintCommand ());
				doc.PrintCommands.Add (new TextPrintCommand (string.Format ("{0,3} Pass", allPeriodTickets.ToString ())));
				doc.PrintCommands.Add (new NewLinePrintCommand ());
				doc.PrintCommands.Add (new BoldOffPrintCommand ());
			}


			doc.PrintCommands.Add (new NewLinePrintCommand ());
			doc.PrintCommands.Add (new NewLinePrintCommand ());
			doc.PrintCommands.Add (new NewLinePrintCommand ());
			doc.PrintCommands.Add (new NewLinePrintCommand ());
			doc.PrintCommands.Add (new NewLinePrintCommand ());
			doc.PrintCommands.Add (new NewLinePrintCommand ());
			// A printing failure is logged and not rethrown; Print does not change route data, so
			// it can be called again.
			try
			{
				doc.Print();
			}
			catch (Exception e)
			{
				_log.Error(e.Message,e);
			}
		}

		/// <summary>
		/// Both queries are awaited by blocking with Wait. _routes is cleared and rebuilt, and two
		/// stored routes with the same DispatchID would make Add throw.
		/// </summary>
		private void LoadPrintJob()
		{
			var profileID = (ServicesList.Instance ["CurrentProfile"] as CurrentProfileService).CurrentProfileId;
			var db = Database.GetConnection ();
			var routesTask = db.Table<BusPrintRouteData> ().Where (n => n.ProfileId == profileID).ToListAsync ();
			routesTask.Wait ();
			_routes.Clear ();
			foreach (var route in routesTask.Result)
			{
				_routes.Add (route.DispatchID, route);
			}
			var manualTicketsTask = db.Table<BusPrintManualTicket> ().Where (n => n.ProfileId == profileID).ToListAsync ();
			manualTicketsTask.Wait ();
			var manualTickets = manualTicketsTask.Result.ToList ();
			foreach (var route in _routes.Values)
			{
				// Tickets are assigned by matching DispatchID, and each route gets its own list;
				// tickets with no matching route are not kept.
				route.ManualTickets = new List<BusPrintManualTicket> (manualTickets.Where (n => route.DispatchID == n.DispatchID));
			}
		}

		/// <summary>
		/// Clears the driver and unhooks from every tracked job. Routes whose jobs are still in the
		/// jobs model are kept with their counts, so they carry over to the next login.
		/// </summary>
		private void ResetModel()
		{
			_driverId = -1;
			_driverName = string.Empty;

			if(_jobsModel != null)
			{
				foreach(int dispatchID in _jobs.Keys)
				{
					var job = _jobsModel.FindJob (dispatchID) as ShellBusJob;
					if(job != null)
					{
						job.OnJobStatusChanged -= job_OnJobStatusChanged;
						job.OnPassengerAdded -= PassengerAdded;
						job.OnBusJobDispatchIDChanged -= JobDispatchIDChanged;
					}
				}
			}

			if (_jobsModel == null)
			{
				if(OnModelUpdated!=null)
					OnModelUpdated (this);
				return;
			}
			// The jobs model is read here only when Run has found it.
			var currentJobs = _jobsModel.JobDispatchIDs;
			// The keys are copied because removing entries while enumerating the dictionary itself
			// would throw.
			var jobIds = new List<int>( _jobs.Keys );
			var routeIds = new List<int>( _routes.Keys );

			var db = Database.GetConnection ();
			foreach(var jobId in jobIds)
			{
				if (!currentJobs.Contains (jobId))
				{
					_jobs.Remove (jobId);
				}
			}
			foreach(var routeId in routeIds)
			{
				if(!currentJobs.Contains(routeId))
				{
					// The deletes are started but not awaited, so the in-memory removal finishes
					// before the database rows are gone.
					db.DeleteAsync (_routes [routeId]);
					foreach (var manual in _routes [routeId].ManualTickets)
					{
						db.DeleteAsync (manual);
					}

					_routes.Remove (routeId);
				}
			}

			if(OnModelUpdated!=null)
				OnModelUpdated (this);
		}

		public delegate void ModelUpdated(BusPrintModel model);
		/// <summary>
		/// Raised after a route is created, counted or pruned, so listeners can redraw from Routes.
		/// </summary>
		public event ModelUpdated OnModelUpdated;

		/// <summary>
		/// Only successful status changes from MccLoginProvider count: LoggedIn sets the driver,
		/// and any other status resets the model.
		/// </summary>
		private void OnLoginStatusChanged(string providerName, LoginResult result)
		{
			if(providerName.Equals("MccLoginProvider") && result.IsStatusChangeSuccessful)
			{
				if(result.Status == LoginStatus.LoggedIn)
				{
					UpdateDriver (result.User);
				}
				else
					ResetModel ();
			}
		}

		private void UpdateDriver(IUser user)
		{
			// The user name must hold a number; Convert.ToInt32 throws on non-numeric text, and a
			// null name gives 0, which blocks counting.
			_driverId = Convert.ToInt32(user.UserName);
			var data = user.AuthenticationCookie as LoginResponseData;
			if (data != null)
			{
				_driverName = data.DriverName;
			}
			else
			{
				_driverName = "Unknown";
			}
			if(_jobsModel != null)
			{
				// The forced call re-attaches handlers to jobs that ResetModel unhooked but kept
				// in _jobs.
				jobsModel_OnJobsChanged (_jobsModel, -1, true);
			}
		}

		/// <summary>
		/// Matches the jobs model's event signature and forwards to the overload without forcing
		/// handlers.
		/// </summary>
		private void jobsModel_OnJobsChanged(IJobsModel jobsModel, int dispatchId)
		{
			jobsModel_OnJobsChanged(jobsModel as JobsModel, dispatchId, false);
		}

		private void jobsModel_OnJobsChanged(JobsModel jobsModel, int dispatchId, bool forceAddEventHandler)
		{
			foreach (ShellJob job in jobsModel)
			{
				if (job.Job.JobType == JobTypes.Bus)
				{
					// A bus job not yet tracked is recorded, hooked and given a route if it has
					// none.
					if (_jobs.ContainsKey (job.Job.DispatchId)==false)
					{
						_jobs.Add (job.Job.DispatchId, job.Job.JobReference);

						job.OnJobStatusChanged += job_OnJobStatusChanged;
						var shellJob = job as ShellBusJob;
						shellJob.OnPassengerAdded += PassengerAdded;
						shellJob.OnBusJobDispatchIDChanged += JobDispatchIDChanged;

						CheckJobRoute (shellJob);
					}
					else if(forceAddEventHandler)
					{
						// Removing before adding leaves exactly one subscription, because removing
						// a handler that is not attached does nothing.
						job.OnJobStatusChanged -= job_OnJobStatusChanged;
						job.OnJobStatusChanged += job_OnJobStatusChanged;
						var shellJob = job as ShellBusJob;
						shellJob.OnPassengerAdded -= PassengerAdded;
						shellJob.OnPassengerAdded += PassengerAdded;
						shellJob.OnBusJobDispatchIDChanged -= JobDispatchIDChanged;
						shellJob.OnBusJobDispatchIDChanged += JobDispatchIDChanged;
					}
				}
			}
		}

		private void job_OnJobStatusChanged(ShellJob job)
		{
			// A job unloaded at system request is only unhooked; its entry in _jobs and its route
			// stay until ResetModel prunes them.
			if (job.Job.Status == JobStatus.CompletedUnloadingAtSystemRequest)
			{
				job.OnJobStatusChanged -= job_OnJobStatusChanged;
				var shellJob = job as ShellBusJob;
				shellJob.OnPassengerAdded -= PassengerAdded;
				shellJob.OnBusJobDispatchIDChanged -= JobDispatchIDChanged;
			}
		}

		/// <summary>
		/// Moves tracking from the old dispatch ID to the new one, keeping the same route object so
		/// its counts carry over.
		/// </summary>
		private void JobDispatchIDChanged(ShellBusJob oldjob, ShellBusJob newJob)
		{
			oldjob.OnJobStatusChanged -= job_OnJobStatusChanged;
			oldjob.OnPassengerAdded -= PassengerAdded;
			oldjob.OnBusJobDispatchIDChanged -= JobDispatchIDChanged;

			BusPrintRouteData routeData = null;

			if (_jobs.ContainsKey (oldjob.Job.DispatchId)) {
				_jobs.Remove (oldjob.Job.DispatchId);
			}
			if (_routes.ContainsKey (oldjob.Job.DispatchId)) {
				routeData = _routes [oldjob.Job.DispatchId];
				// The route and each of its tickets are given the new ID and saved with updates
				// that are not awaited.
				routeData.DispatchID = newJob.Job.DispatchId;
				var db = Database.GetConnection ();
				db.UpdateAsync (routeData);
				foreach (var manual in routeData.ManualTickets) {
					manual.DispatchID = routeData.DispatchID;
					db.UpdateAsync (manual);
				}

				_routes.Remove (oldjob.Job.DispatchId);
			}


			if (_jobs.ContainsKey (newJob.Job.DispatchId) == false) {
				_jobs.Add (newJob.Job.DispatchId, newJob.Job.JobReference);
			}
			if (routeData == null) {
				// When the old ID had no route, a new route is created for the new ID.
				CheckJobRoute (newJob);
			} else if (_routes.ContainsKey (newJob.Job.DispatchId) == false) {
				// If the new ID already has a route, that route is kept and the moved one is not
				// added.
				_routes.Add (newJob.Job.DispatchId, routeData);
			}

			// The new job is hooked only after its route is in place, so a passenger event finds
			// the route.
			newJob.OnJobStatusChanged += job_OnJobStatusChanged;
			newJob.OnPassengerAdded += PassengerAdded;
			newJob.OnBusJobDispatchIDChanged += JobDispatchIDChanged;
		}

		private void PassengerAdded(ShellBusJob job, TicketTypes ticketType, string ticketIdRef, float fare)
		{
			_log.Debug ("Bus Model add passenger");
			// Passengers are counted only while a driver with a positive ID is logged in and the
			// job has a route.
			if (_driverId > 0 && _routes.ContainsKey(job.Job.DispatchId))
			{
				_log.Debug ("Bus Model add passenger to route");
				var manual = _routes [job.Job.DispatchId].AddPassenger (ticketType, ticketIdRef, fare);
				_log.Debug ("update route to db");
				var db = Database.GetConnection ();
				db.UpdateAsync (_routes [job.Job.DispatchId]);
				// When AddPassenger returns a ticket record, that record is saved as well as the
				// route.
				if (manual != null)
				{
					db.UpdateAsync (manual);
				}
				if(OnModelUpdated!=null)
					OnModelUpdated (this);
			}
		}

		/// <summary>
		/// A new route takes its name and reference from the job, with one manual ticket per item
		/// in the job's ticket list, each tagged with the dispatch ID and profile.
		/// </summary>
		private void CheckJobRoute(ShellBusJob job)
		{
			if (!_routes.ContainsKey (job.Job.DispatchId))
			{
				var profileID = (ServicesList.Instance ["CurrentProfile"] as CurrentProfileService).CurrentProfileId;
				var route = new BusPrintRouteData {
					DispatchID = job.Job.DispatchId,
					Name = job.Job.Title,
					Ref = job.Job.JobReference,
					ProfileId = profileID,
					ManualTickets = job.TicketsList.ListItems.Select (item => new BusPrintManualTicket {
						Name = item.Name,
						Ref = item.ExternalRef,
						DispatchID =job.Job.DispatchId,
						ProfileId = profileID
					}).ToList()
				};

				// The route is added to the dictionary before the database inserts are started,
				// and those inserts are not awaited.
				_routes.Add (job.Job.DispatchId, route);

				var db = Database.GetConnection ();
				db.InsertAsync (route);
				db.InsertAllAsync (route.ManualTickets);

				if(OnModelUpdated!=null)
					OnModelUpdated (this);
			}
		}
	}
}
