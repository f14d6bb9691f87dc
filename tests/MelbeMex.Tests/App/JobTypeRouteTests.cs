using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.Runtime;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bus;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Common;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Container;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Passenger;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Xunit;
using Id = MelbeMex.Transport.Mobile.Swift.Resource.Id;

namespace MelbeMex.Tests.App
{
	/// <summary>Jobs of each type from the MCC, worked through the view models the job screens use.</summary>
	[Collection("ServicesList")]
	public class JobTypeRouteTests
	{
		readonly AppSession _app = AppSession.Get();
		readonly MccPeer _peer;
		readonly JobsModel _jobs;
		readonly JobsViewModel _vm = ServiceContainer.Resolve<JobsViewModel>();

		public JobTypeRouteTests()
		{
			MccPeer.LoggedIn(_app);
			_peer = MccPeer.Get(_app);
			_jobs = _app.Model<JobsModel>("Jobs");
		}

		ShellJob Send(IJob job, int id, params ILeg[] legs)
		{
			job.DispatchId = id;
			foreach (ILeg leg in legs)
				job.AddLeg(leg);
			_peer.SendHandled(_app, new CreateJobSegment { AllocationId = id, Job = job }, MCCPacketType.Job);
			return _jobs.FindJob(id);
		}

		static ILeg Leg(ILeg leg, int id, int number, params LegActionTypes[] actions)
		{
			leg.LegId = id;
			leg.DispatchId = id / 100 * 100;
			leg.LegNumber = number;
			leg.Location.Latitude = leg.Location.Longitude = 10; // away from where the unit is
			foreach (LegActionTypes type in actions)
			{
				ILegAction action = UnitCreateLegActionSegment.CreateLegAction(type);
				action.LegId = id;
				action.LegActionId = id * 10 + leg.ActionsCount;
				leg.AddLegAction(action);
			}
			return leg;
		}

		/// <summary>The job as it loads from storage after a restart.</summary>
		ShellJob Stored(ShellJob shell)
		{
			ShellJob loaded = null;
			Assert.True(SpinWait.SpinUntil(() => Database.GetConnection(CancellationToken.None).Table<JobData>().ToListAsync().Result.Where(r => r.JobTypeInt == (int)shell.Job.JobType).Any(row =>
			{
				loaded = (ShellJob)typeof(JobsModel).GetMethod("CreateShellJob", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_jobs, new object[] { shell.Job.JobType, null });
				loaded.LoadJob(row);
				loaded.RemoveLegsFromWaypointsModel();
				loaded.RemoveListModelEvents();
				loaded.RemoveJobEvents();
				return loaded.Job.DispatchId == shell.Job.DispatchId && loaded.Job.Sum(l => l.ActionsCount) == shell.Job.Sum(l => l.ActionsCount);
			}), 5000), "stored job not loaded");
			return loaded;
		}

		[Theory]
		[InlineData(JobTypes.PointToPoint, typeof(ShellDeliveryJob), LegActionTypes.Deliver)]
		[InlineData(JobTypes.Products, typeof(ShellConcreteJob), LegActionTypes.Load)]
		[InlineData(JobTypes.Pallet, typeof(ShellPalletJob), LegActionTypes.Questions)]
		[InlineData(JobTypes.BusJob, typeof(ShellBusJob), LegActionTypes.Ticket)]
		[InlineData(JobTypes.BusJobPassenger, typeof(ShellPassengerJob), LegActionTypes.Passenger)]
		[InlineData(JobTypes.MultiWindowPickupContainer, typeof(ShellContainerJob), LegActionTypes.Container)]
		public void AJobOfEachTypeTheScreensRouteIsMadeIntoTheirModelAndLoadsAgain(JobTypes type, Type shell, LegActionTypes action)
		{
			int id = 20000 + (int)type * 100;
			IJob job = CreateJobSegment.CreateJob(type);
			if (job is ContainerJob)
				((ContainerJob)job).ContainerInfo = new Container();
			if (job is BusJob)
			{
				((BusJob)job).TicketListId = new ListId(id, 1);
				_peer.Send(MccPeer.Logistics, new SendListSegment { List = new List(ListTypes.Unknown) { Id = new ListId(id, 1) } });
			}
			var leg = job is BusJob ? new StopLeg() : job is PassengerJob ? new PassengerStopLeg() : (ILeg)new Leg();
			var made = Send(job, id, Leg(leg, id + 1, 1, action));
			Assert.IsType(shell, made);
			Assert.Equal(type, made.Job.JobType);
			Assert.IsType(shell, Stored(made));
		}

		[Fact]
		public void ASimpleJobAsksItsLegQuestionsSendsItsPhotoAndCompletes()
		{
			var made = Send(CreateJobSegment.CreateJob(JobTypes.Simple), 9600, Leg(new Leg(), 9601, 1, LegActionTypes.Questions, LegActionTypes.Photo));
			Stored(made); // kept as it came
			_vm.SelectedJob = made;
			Assert.Equal(9601, _vm.SelectedLeg.LegId);
			Assert.IsType<QuestionCompletedAction>(_vm.SelectedLeg.GetCompletedLegActionWithId(96010));
			made.AddPhotoImage(9601, new byte[] { 1, 2, 3 });
			var sent = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.JobLegComplete, s => new JobLegCompletedSegment(s).LegId == 9601);
			_vm.CompleteSelectedLeg();
			var done = new JobLegCompletedSegment(sent());
			Assert.Equal(9600, done.JobDispatchId);
			Assert.Contains(done.CompletedActions, a => a is QuestionCompletedAction);
			Assert.Contains(done.CompletedActions, a => (a as PhotoCompletedLegAction)?.Image?.Length == 3);
			Assert.True(SpinWait.SpinUntil(() => made.Job.Status == JobStatus.Complete, 3000), "job not complete");
		}

		[Fact]
		public void DelayRejectStartAndFinishReachTheMccWithTheirAnswers()
		{
			var list = new QuestionList { Id = new ListId(9701, 1) };
			list.ListItems.Add(new QuestionItem(1, "Reason", QuestionTypes.Text));
			_peer.Send(MccPeer.Logistics, new SendListSegment { List = list });
			IJob job = CreateJobSegment.CreateJob(JobTypes.Delivery);
			foreach (JobActionTypes type in new[] { JobActionTypes.Start, JobActionTypes.Finish })
				job.AddJobAction(new QuestionsJobAction(type) { DispatchId = 9700, JobActionId = 9710 + (int)type, QuestionListId = list.Id });
			_vm.SelectedJob = Send(job, 9700, Leg(new Leg(), 9701, 1));
			var q = ServiceContainer.Resolve<QuestionsViewModel>();
			foreach (JobActionTypes type in new[] { JobActionTypes.Delayed, JobActionTypes.Rejected, JobActionTypes.StartingJob, JobActionTypes.FinishingJob })
			{
				bool created = type == JobActionTypes.Delayed || type == JobActionTypes.Rejected;
				var sent = _peer.Expect(MccPeer.Logistics, (int)(created ? LogisticsSegmentTypes.UnitCreateJobAction : LogisticsSegmentTypes.JobActionComplete),
					s => (created ? new UnitCreateJobActionSegment(s).JobAction.DispatchId : new JobActionCompletedSegment(s).JobDispatchId) == 9700);
				_vm.StartJobActionQuestions(type, list);
				q.Answers.Answers.Add(new Answer(1, "Traffic"));
				q.SaveButtonPressed();
				var answered = created ? new UnitCreateJobActionSegment(sent()).CompletedJobAction : new JobActionCompletedSegment(sent()).CompletedAction;
				Assert.Equal(type, answered.JobActionType);
				Assert.Equal("Traffic", ((QuestionsCompletedJobAction)answered).AnsweredQuestions.Answers.Single().QuestionAnswer);
			}
			Assert.True(SpinWait.SpinUntil(() => _jobs.FindJob(9700) == null, 3000), "finish did not complete the job");
		}

		[Fact]
		public void APalletPickupIsFoundOnItsLegAndLoadsTheTruck()
		{
			var leg = Leg(new PalletsPickupLeg(), 9801, 1, LegActionTypes.PalletPickup);
			((PalletsPickupAction)leg[0]).Pallets.Add(new PalletLoad(4, 3, new ListId(9801, 1)));
			var made = (ShellPalletJob)Send(CreateJobSegment.CreateJob(JobTypes.Pallets), 9800, leg, Leg(new PalletsDeliveryLeg(), 9802, 2, LegActionTypes.PalletDelivery));
			var items = ServiceContainer.Resolve<PalletItemsViewModel>();
			_vm.SelectedJob = made;
			_vm.SelectedLeg = made.Job[0];
			Assert.Single(items.Orders);
			var sent = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.JobLegComplete, s => new JobLegCompletedSegment(s).LegId == 9801);
			_vm.CompleteSelectedLeg();
			Assert.Equal(3, ((PalletsPickupCompletedAction)new JobLegCompletedSegment(sent()).CompletedActions.Single()).Pallets.Single().Count);
			Assert.Equal(3, made.ItemsLoadedOnTruck.Values.Single().Count);
		}

		[Fact]
		public void ACompletedPassengerStopReachesTheMcc()
		{
			var made = (ShellPassengerJob)Send(CreateJobSegment.CreateJob(JobTypes.Passenger), 9850, Leg(new PassengerStopLeg(), 9851, 1), Leg(new PassengerStopLeg(), 9852, 2));
			var sent = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.JobLegComplete, s => new JobLegCompletedSegment(s).LegId == 9851);
			made.CompleteCurrentStop();
			Assert.NotNull(sent());
			Assert.Equal(9852, made.CurrentStop.LegId);
		}

		[Fact]
		public void ALegsAlertActionReachesTheMccOnceItsTimeLimitPassesAfterItsTriggerStatus()
		{
			var leg = Leg(new Leg(), 14601, 1, LegActionTypes.Alert);
			var alert = (AlertLegAction)leg[0];
			alert.TriggerStatus = LegStatus.Started;
			alert.StopStatus = LegStatus.Complete;
			alert.TimeLimit = 300;
			var made = Send(CreateJobSegment.CreateJob(JobTypes.Simple), 14600, leg);
			var sent = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.JobLegActionStatusChanged, s => new ActionStatusChangedSegment(s).LegId == 14601, 5000);
			made.Job[0].Status = LegStatus.Started; // the leg screen's Start
			Assert.Equal(LegActionStatus.Alert, new ActionStatusChangedSegment(sent()).ActionStatus);
		}

		[Fact]
		public void APassengerNotYetMarkedShowsNoTickOnItsStop()
		{
			var stop = Leg(new PassengerStopLeg(), 14701, 1, LegActionTypes.PassengerStop, LegActionTypes.PassengerStop);
			stop[0].Title = "Jo Park";
			stop[1].Title = "Sam Lee";
			stop[1].Status = LegActionStatus.Completed;
			var made = Send(CreateJobSegment.CreateJob(JobTypes.Passenger), 14700, stop, Leg(new PassengerStopLeg(), 14702, 2));
			TripQuestionTests.NoAlerts();
			var main = TripQuestionTests.Main();
			Host.Send(() => main.ShowJob(made));
			Func<string, Android.Views.ViewStates> tick = name =>
			{
				var row = (Android.Views.View)DelayReasonTests.Find(main, v => (v as Android.Widget.TextView)?.Text == name).Parent;
				return Host.Send(() => row.FindViewById(Id.ivComplete).Visibility);
			};
			Assert.Equal(Android.Views.ViewStates.Invisible, tick("Jo Park"));
			Assert.Equal(Android.Views.ViewStates.Visible, tick("Sam Lee"));
		}

		[Fact]
		public void AnAssetActionOnALegShowsTheAssetsRow()
		{
			_vm.SelectedJob = Send(CreateJobSegment.CreateJob(JobTypes.Delivery), 9900, Leg(new Leg(), 9901, 1, LegActionTypes.AddAsset, LegActionTypes.DropAsset));
			_vm.SelectedLeg = _vm.SelectedJob.Job[0];
			Assert.Equal(2, _vm.AssetActions.Count);
			Assert.True(_vm.AssetsRequired);
		}

		[Fact]
		public void ADeliveryJobFromATemplateTakesTheLegTheDriverAddsAndSendsIt()
		{
			var customers = new List(ListTypes.Customers) { Id = new ListId(12001, 1) };
			customers.ListItems.Add(new AddressItem(1, "Depot", "12 Dock Road", "", 10, 10, 100));
			_peer.SendHandled(_app, new SendListSegment { List = customers }, MCCPacketType.List_Generic);
			var created = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.UnitCreateJob);
			var template = new JobTemplateItem(1, "Delivery run", 12000, JobTypes.Delivery) { ListIds = { customers.Id }, JobFieldIds = { 2 } }; // its pickup customers
			_jobs.SendCreateNewJob(template, "", 0, "", "Run", null, new[] { new ListId(-1, -1) }, new List<int>(), -1, new ListId(-1, -1));
			var made = _jobs.FindJob(new UnitCreateJobSegment(created()).DispatchId);
			_vm.SelectedJob = made;
			var create = ServiceContainer.Resolve<CreateNewJobViewModel>();
			var q = ServiceContainer.Resolve<QuestionsViewModel>();
			var sent = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.UnitCreateLeg, s => new UnitCreateLegSegment(s).Leg.DispatchId == made.Job.DispatchId);
			foreach (var step in new[] { Tuple.Create(CreateNewJobViewModel.CreateNewJobQuestions.ChooseLegType, "1"), Tuple.Create(CreateNewJobViewModel.CreateNewJobQuestions.LegCustomer, "1") })
			{
				create.AskSingleQuestion(step.Item1); // Add Leg: a pickup at the first customer
				q.CurrentQuestionAnswered.Answer = new Answer(q.CurrentQuestionAnswered.Question.ItemId, step.Item2);
				q.NextButtonPressed();
			}
			Assert.Equal("Depot", new UnitCreateLegSegment(sent()).Leg.Title);
			Assert.Equal(1, made.Job.LegsCount);
		}

		[Fact]
		public void TappingAMultiWindowContainerJobsLegOpensTheContainerLegScreen()
		{
			var job = (ContainerJob)CreateJobSegment.CreateJob(JobTypes.MultiWindowPickupContainer);
			job.ContainerInfo = new Container();
			var made = Send(job, 12100, Leg(new Leg(), 12101, 1, LegActionTypes.Container));
			TripQuestionTests.NoAlerts();
			var main = TripQuestionTests.Main();
			Host.Send(() => main.ShowJob(made));
			Host.WaitIdle();
			Host.Send(() => main.FindViewById<Android.Widget.ListView>(Id.legsListView).TapRow(1)); // the row under the job's header
			Host.WaitIdle();
			Assert.IsType<ContainerLegDetailsFragment>(Host.Send(() => main.FragmentManager.FindFragmentById(Id.content_frame)));
		}

		[Fact]
		public void AcceptingAContainerJobSendsItsDriverReadyActionsCompletion()
		{
			var job = (ContainerJob)CreateJobSegment.CreateJob(JobTypes.MultiWindowPickupContainer);
			job.ContainerInfo = new Container();
			job.AddJobAction(new JobAction { JobActionType = JobActionTypes.DriverReady, DispatchId = 12400, JobActionId = 12410 });
			_vm.SelectedJob = Send(job, 12400, Leg(new Leg(), 12401, 1, LegActionTypes.Container));
			var sent = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.JobActionComplete, s => new JobActionCompletedSegment(s).JobDispatchId == 12400);
			_vm.AcceptContainerJob(); // Yes to "Comfirm Accept Status?"
			var done = new JobActionCompletedSegment(sent()).CompletedAction;
			Assert.Equal(JobActionTypes.DriverReady, done.JobActionType);
			Assert.Equal(12410, done.JobActionId);
		}

		[Fact]
		public void APalletJobMadeFromATemplateTakesTheMccsIdsForItselfAndItsLeg()
		{
			var templates = new List(ListTypes.JobTemplates) { Id = new ListId(9961, 1) };
			templates.ListItems.Add(new JobTemplateItem(1, "Pallet run", 3, JobTypes.Pallets) { ListIds = { new ListId(9962, 1), new ListId(9963, 1) }, JobFieldIds = { 1, 2 }, PalletJobTemplateInfo = new PalletJobTemplateInfo() }); // pallet types, customer sites
			_peer.SendHandled(_app, new SendListSegment { DefaultList = true, List = templates }, MCCPacketType.List_Job_Templates);
			var created = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.UnitCreateJob);
			var legMade = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.UnitCreateLeg);
			var none = new ListId(-1, -1);
			_jobs.SendCreateNewJob((JobTemplateItem)_jobs.JobTemplates.ListItems.Single(), "", 0, "", "Unit run", new AddressItem(1, "Depot", "12 Dock Road", "", 10, 10, 100),
				new[] { new ListId(9963, 1), none, none, none }, new List<int>(), -1, none, new List<PalletLoad> { new PalletLoad(1, 2, new ListId(9962, 1)) }, new ListId(9962, 1));
			int unitId = new UnitCreateJobSegment(created()).DispatchId;
			ILeg leg = new UnitCreateLegSegment(legMade()).Leg;
			Assert.True(unitId < 0 && leg.LegId < 0);

			_peer.SendHandled(_app, new CreateJobSegment { AllocationId = 9960, OriginalDispatchId = unitId, Job = new PalletsJob { DispatchId = 9960, Title = "Unit run" } }, MCCPacketType.Job);
			var legIds = new SendCreatedLegIdSegment { JobDispatchId = unitId, OriginalLegId = leg.LegId, LegId = 9961 };
			foreach (ILegAction action in leg)
				legIds.LegActionIds[action.LegActionId] = 99610 + legIds.LegActionIds.Count;
			_peer.SendHandled(_app, legIds, MCCPacketType.Leg_New_Ids);
			IJob job = _jobs.FindJob(unitId).Job;
			Assert.Equal(9960, job.DispatchId);
			Assert.Equal(new[] { 9961 }, job.Select(l => l.LegId));
			Assert.Equal(new[] { 99610, 99611 }, job[0].Select(a => a.LegActionId));
		}

		[Fact]
		public void APalletTemplateSentWithoutPalletInfoKeepsItsOwnAndTheNextTemplatesFields()
		{
			var templates = new List(ListTypes.JobTemplates) { Id = new ListId(9971, 1) };
			templates.ListItems.Add(new JobTemplateItem(1, "Pallet run", 3, JobTypes.Pallets) { GenericInfo = { DocketNumberRequired = RefRequiredEnum.Required } });
			templates.ListItems.Add(new JobTemplateItem(2, "Delivery run", 4, JobTypes.Delivery));
			_peer.SendHandled(_app, new SendListSegment { DefaultList = true, List = templates }, MCCPacketType.List_Job_Templates);
			var got = _jobs.JobTemplates.ListItems.Cast<JobTemplateItem>().ToList();
			Assert.Equal(new[] { "Pallet run", "Delivery run" }, got.Select(t => t.Name));
			Assert.Equal(RefRequiredEnum.Required, got[0].GenericInfo.DocketNumberRequired);
			Assert.Equal(JobTypes.Delivery, got[1].JobType);
		}

		[Fact]
		public void StartingAJobAndCompletingAllItsLegsShowAtOnceOnTheLegsScreen()
		{
			var list = new QuestionList { Id = new ListId(11001, 1) };
			list.ListItems.Add(new QuestionItem(1, "Ready?", QuestionTypes.Text));
			_peer.Send(MccPeer.Logistics, new SendListSegment { List = list });
			IJob job = CreateJobSegment.CreateJob(JobTypes.Delivery);
			foreach (JobActionTypes type in new[] { JobActionTypes.Start, JobActionTypes.Finish })
				job.AddJobAction(new QuestionsJobAction(type) { DispatchId = 11000, JobActionId = 11010 + (int)type, QuestionListId = list.Id });
			var made = Send(job, 11000, Leg(new Leg(), 11001, 1), Leg(new Leg(), 11002, 2));
			_vm.SelectedJob = made;
			var shown = new List<string>();
			System.ComponentModel.PropertyChangedEventHandler screen = (s, e) =>
			{
				if (e.PropertyName == "JobStarted") lock (shown) shown.Add("start shown " + made.JobNotStarted);
				if (e.PropertyName == "AllLegsCompleted") lock (shown) shown.Add("finish shown " + (made.Job.Status == JobStatus.Finished));
			};
			_vm.PropertyChanged += screen;
			_vm.StartJobActionQuestions(JobActionTypes.Start, list);
			var q = ServiceContainer.Resolve<QuestionsViewModel>();
			q.Answers.Answers.Add(new Answer(1, "Yes"));
			q.SaveButtonPressed();
			foreach (ILeg leg in made.Job.ToList())
			{
				_vm.SelectedLeg = leg;
				_vm.CompleteSelectedLeg();
			}
			Assert.True(SpinWait.SpinUntil(() => { lock (shown) return shown.Count == 2; }, 5000), string.Join(", ", shown));
			_vm.PropertyChanged -= screen;
			Assert.Equal(new[] { "start shown False", "finish shown True" }, shown);
		}

		[Fact]
		public void ArrivingAtAPassengerStopShowsItAsTheCurrentStop()
		{
			_jobs.CurrentJob = null;
			var made = (ShellPassengerJob)Send(CreateJobSegment.CreateJob(JobTypes.Passenger), 11100, Leg(new PassengerStopLeg(), 11101, 1), Leg(new PassengerStopLeg(), 11102, 2));
			int shown = 0;
			made.OnCurrentStopChanged += j => shown++;
			made.ArrivedAtLeg(made.CurrentStop, ArriveTypes.Arrive);
			Assert.Equal(1, shown);
			Assert.Same(made, _jobs.CurrentJob);
		}

		[Fact]
		public void ABusStopSellsTicketsFromTheTicketListSentBeforeItsJobAndCompletesOnlyWhenCompleted()
		{
			var tickets = new List(ListTypes.Unknown) { Id = new ListId(11201, 1) };
			tickets.ListItems.Add(new ListItem(1, "Adult", "AD"));
			_peer.Send(MccPeer.Logistics, new SendListSegment { List = tickets });
			_jobs.CurrentJob = null;
			var job = (BusJob)CreateJobSegment.CreateJob(JobTypes.Bus);
			job.TicketListId = tickets.Id;
			var made = (ShellBusJob)Send(job, 11200, Leg(new StopLeg(), 11201, 1), Leg(new StopLeg(), 11202, 2));
			var early = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.JobLegComplete, s => new JobLegCompletedSegment(s).LegId == 11202, 2000);
			made.Job[1].Status = LegStatus.Arrived; // a stop the driver picks for a boarding passenger
			Assert.Null(early());

			var bus = ServiceContainer.Resolve<BusJobViewModel>();
			made.ArrivedAtLeg(made.Job[0], ArriveTypes.Arrive);
			Assert.Same(made, bus.BusJob);
			Assert.Equal(11201, made.CurrentStop.LegId);
			var sold = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.UnitCreateLegAction, s => new UnitCreateLegActionSegment(s).DispatchId == 11200);
			bus.Tickets.Add(new Ticket(1, 2.5m, "Adult")); // the ticket type and fare answered
			bus.TransactionComplete();
			Assert.Equal(2.5f, ((TicketCompletedLegAction)new UnitCreateLegActionSegment(sold()).CompletedLegAction).Fare);
			Assert.Equal(1, _app.BusPrintModel.Routes[11200].ManualTickets.Single(t => t.Ref == "AD").Count);
		}

		/// <summary>A fix from the host's GPS, handled before the test goes on.</summary>
		void Fix(double latitude, double longitude)
		{
			Android.Locations.LocationManager.Deliver(new Android.Locations.Location(Android.Locations.LocationManager.GpsProvider) { Latitude = latitude, Longitude = longitude });
			Assert.True(SpinWait.SpinUntil(() => _app.Gps.LastLocation != null && _app.Gps.LastLocation.Latitude == latitude, 3000));
			Host.WaitIdle();
		}

		[Fact]
		public void ABusStopPickedFromTheStopsIsArrivedAtWithArrive()
		{
			Fix(-30, 140); // the unit away from the stops (a manual arrival reads its position)
			_jobs.CurrentJob = null;
			_peer.Send(MccPeer.Logistics, new SendListSegment { List = new List(ListTypes.Unknown) { Id = new ListId(12200, 1) } }); // its tickets
			var job = (BusJob)CreateJobSegment.CreateJob(JobTypes.Bus);
			job.TicketListId = new ListId(12200, 1);
			var made = (ShellBusJob)Send(job, 12200, Leg(new StopLeg(), 12201, 1), Leg(new StopLeg(), 12202, 2));
			made.ArrivedAtLeg(made.Job[0], ArriveTypes.Arrive);
			var bus = ServiceContainer.Resolve<BusJobViewModel>();
			var arrived = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.JobArriveSite, s => new JobArriveSiteSegment(s).LegId == 12202);
			bus.ShowLeg(made.Job[1]); // the stop picked from Stops
			Assert.True(bus.Arrived());
			Assert.Equal(ArriveTypes.ManualArrive, new JobArriveSiteSegment(arrived()).ArriveType);
			Assert.Equal(12202, made.CurrentStop.LegId);
		}

		[Fact]
		public void ABusStopTheDriverMakesForAPassengerSendsItsArrival()
		{
			Fix(-31, 141); // the unit away from the stops
			_peer.Send(MccPeer.Logistics, new SendListSegment { List = new List(ListTypes.Unknown) { Id = new ListId(12300, 1) } }); // its tickets
			var job = (BusJob)CreateJobSegment.CreateJob(JobTypes.Bus);
			job.TicketListId = new ListId(12300, 1);
			job.CreateManualStops = true;
			job.MinDistanceBetweenStops = job.DefaultRadiusForStop = 100;
			_jobs.CurrentJob = Send(job, 12300, Leg(new StopLeg(), 12301, 1));
			var arrived = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.JobArriveSite, s => new JobArriveSiteSegment(s).JobDispatchId == 12300 && new JobArriveSiteSegment(s).LegId < 0, 3000);
			ServiceContainer.Resolve<BusJobViewModel>().StartAddPassenger(); // Add Passenger: a new stop here
			Assert.NotNull(arrived());
		}

		[Fact]
		public void ALegCompletedInsideItsGeofenceSendsItsDepartOnceTheUnitLeaves()
		{
			var leg = Leg(new Leg(), 12601, 1);
			leg.Location.Latitude = -32;
			leg.Location.Longitude = 142;
			leg.Location.Radius = 100;
			var made = Send(CreateJobSegment.CreateJob(JobTypes.Simple), 12600, leg);
			Fix(-32, 142); // at the leg: arrived
			_vm.SelectedJob = made;
			var completed = new ManualResetEventSlim();
			made.OnJobStatusChanged += j => { if (j.Job.Status == JobStatus.Complete) completed.Set(); };
			_vm.CompleteSelectedLeg();
			Assert.True(completed.Wait(3000), "job not complete");
			var departed = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.JobArriveSite, s => new JobArriveSiteSegment(s).LegId == 12601 && new JobArriveSiteSegment(s).ArriveType == ArriveTypes.Depot_Other, 3000);
			Fix(-32.1, 142.1); // driven away
			Assert.NotNull(departed());
		}

		[Fact]
		public void AStartedDeliveryLegTakesItsActualItems()
		{
			var made = Send(CreateJobSegment.CreateJob(JobTypes.Delivery), 11300, Leg(new Leg(), 11301, 1, LegActionTypes.Deliver));
			_vm.SelectedJob = made;
			_vm.SelectedLeg = made.Job[0];
			var items = ServiceContainer.Resolve<DeliveryItemsViewModel>();
			items.Intialise((ItemsLegAction)made.Job[0][0], (ItemsCompletedLegAction)made.Job[0].CompletedActions.Single());
			made.Job[0].Status = LegStatus.EnRoute; // the delivery screen's Start
			Assert.Equal(ShowActualsEnum.Yes, items.ShowActuals);
		}

		[Fact]
		public void ALegTheMccAddsToAJobNotYetStartedIsArrivedAtOnceTheJobIsStarted()
		{
			var list = new QuestionList { Id = new ListId(12901, 1) };
			list.ListItems.Add(new QuestionItem(1, "Ready?", QuestionTypes.Text));
			_peer.Send(MccPeer.Logistics, new SendListSegment { List = list });
			IJob job = CreateJobSegment.CreateJob(JobTypes.Delivery);
			job.AddJobAction(new QuestionsJobAction(JobActionTypes.Start) { DispatchId = 12900, JobActionId = 12910, QuestionListId = list.Id });
			var made = Send(job, 12900, Leg(new Leg(), 12901, 1));
			var added = Leg(new Leg(), 12902, 2);
			added.Location.Latitude = -34;
			added.Location.Longitude = 144;
			added.Location.Radius = 100;
			var early = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.JobArriveSite, s => new JobArriveSiteSegment(s).LegId == 12902, 3000);
			_peer.SendHandled(_app, new AddLegsSegment { AllocationId = 12902, Legs = { added } }, MCCPacketType.Job_Add_Leg);
			Fix(-34, 144); // the unit at the added leg
			Assert.Null(early());
			var arrived = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.JobArriveSite, s => new JobArriveSiteSegment(s).LegId == 12902, 3000);
			_vm.SelectedJob = made;
			_vm.StartJobActionQuestions(JobActionTypes.Start, list);
			var q = ServiceContainer.Resolve<QuestionsViewModel>();
			q.Answers.Answers.Add(new Answer(1, "Yes"));
			q.SaveButtonPressed();
			Fix(-34.0001, 144.0001);
			Assert.NotNull(arrived());
		}

		[Fact]
		public void AProductsLoadLegCompletesWhenItsPourLegListsMoreProducts()
		{
			var load = Leg(new Leg(), 13001, 1, LegActionTypes.Load);
			((ProductLegAction)load[0]).Products.Add(new Product { ProductId = 1, ProductListId = 13001, ProductListVersion = 1, Count = 6 });
			var pour = Leg(new Leg(), 13002, 2, LegActionTypes.Pour);
			((ProductLegAction)pour[0]).Products.Add(new Product { ProductId = 1, ProductListId = 13001, ProductListVersion = 1, Count = 4 });
			((ProductLegAction)pour[0]).Products.Add(new Product { ProductId = 2, ProductListId = 13001, ProductListVersion = 1, Count = 2 });
			_vm.SelectedJob = Send(CreateJobSegment.CreateJob(JobTypes.Products), 13000, load, pour);
			_vm.SelectedLeg = _vm.SelectedJob.Job[0];
			var sent = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.JobLegComplete, s => new JobLegCompletedSegment(s).LegId == 13001);
			_vm.CompleteSelectedLeg();
			Assert.NotNull(sent());
		}

		[Fact]
		public void AnAutoCompletedPalletDeliverySendsItsDeliveryOnce()
		{
			var pickup = (PalletsPickupLeg)Leg(new PalletsPickupLeg(), 13101, 1, LegActionTypes.PalletPickup);
			pickup.AutoComplete = true;
			((PalletsPickupAction)pickup[0]).Pallets.Add(new PalletLoad(4, 3, new ListId(13101, 1)));
			var delivery = (PalletsDeliveryLeg)Leg(new PalletsDeliveryLeg(), 13102, 2, LegActionTypes.PalletDelivery);
			delivery.AutoComplete = true;
			((PalletsDeliveryAction)delivery[0]).Pallets.Add(new PalletLoad(4, 3, new ListId(13101, 1)));
			var sent = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.JobLegComplete, s => new JobLegCompletedSegment(s).LegId == 13102);
			Send(CreateJobSegment.CreateJob(JobTypes.Pallets), 13100, pickup, delivery);
			Assert.Single(new JobLegCompletedSegment(sent()).CompletedActions, a => a is PalletsDeliveryCompletedAction);
		}

		[Fact]
		public void AnAssetOnAStartedLegIsPickedUpOnItsScreenAndInspected()
		{
			var assets = new TrackableAssetList { Id = new ListId(11401, 1) };
			assets.ListItems.Add(new TrackableAssetListItem { ItemId = 1, UniqueKey = 11402, Name = "Trailer T-9" });
			_peer.SendHandled(_app, new DefaultMultiListSegment { DefaultMultiList = new ListDefaultList(ListFleetDefaultsMultiTypes.TrackableAsset) { Lists = { assets.Id } } }, MCCPacketType.MultiList);
			_peer.Send(MccPeer.Logistics, new SendListSegment { List = assets });
			var leg = Leg(new Leg(), 11401, 1, LegActionTypes.Pickup, LegActionTypes.AddAsset);
			var pickup = (TrackableAssetLegAction)leg[1];
			pickup.TrackableAssetListId = 11401;
			pickup.TrackableAssetUniqueKey = 11402;
			pickup.InspectionRequired = true;
			_vm.SelectedJob = Send(CreateJobSegment.CreateJob(JobTypes.Delivery), 11400, leg);
			_vm.SelectedLeg = _vm.SelectedJob.Job[0];
			var legAssets = ServiceContainer.Resolve<LegAssetsViewModel>();
			legAssets.InititialiseAssets();
			var item = legAssets.AssetItems.Single();
			_vm.SelectedLeg.Status = LegStatus.EnRoute; // the delivery screen's Start
			var main = TripQuestionTests.Main();
			Host.Send(() => main.ReplaceContentFragment(new LegAssetsFragment(), "LegAssets"));
			TripQuestionTests.Tap(DelayReasonTests.Find(main, v => v.Id == Id.layYes));
			Assert.True(item.ActionCompleted);
			legAssets.StartInspection(item);
			legAssets.InspectionComplete();
			Assert.True(legAssets.AssetsComplete());
		}

		[Fact]
		public void AManifestWithAPassengerAtTwoStopsIsCompleteOnceAllIsMarked()
		{
			var people = new List(ListTypes.Person) { Id = new ListId(11501, 1) };
			people.ListItems.Add(new PersonItem { ItemId = 1, Name = "Sam Lee" });
			_peer.Send(MccPeer.Logistics, new SendListSegment { List = people });
			var job = (PassengerJob)CreateJobSegment.CreateJob(JobTypes.Passenger);
			job.PassengerManifestJob = true;
			Func<int, int, ILeg> stop = (id, number) =>
			{
				var l = Leg(new PassengerStopLeg(), id, number, LegActionTypes.PassengerStop);
				((PassengerStopLegAction)l[0]).PassengerId = 1;
				((PassengerStopLegAction)l[0]).PassengerListId = people.Id;
				return l;
			};
			var made = (ShellPassengerJob)Send(job, 11500, stop(11501, 1), stop(11502, 2));
			var passengers = ServiceContainer.Resolve<PassengerJobViewModel>();
			passengers.PassengerJob = made;
			Assert.Equal(2, passengers.ManifestPassengers.Count);
			passengers.ManifestSelectAll();
			Assert.True(passengers.ManifestComplete());
		}

		[Fact]
		public void AManifestStopStaysOpenUntilEachPassengerIsMarkedAndGoesOutWithThemBeforeItsJob()
		{
			var people = new List(ListTypes.Person) { Id = new ListId(11801, 1) };
			var stop = Leg(new PassengerStopLeg(), 11801, 1, LegActionTypes.PassengerStop, LegActionTypes.PassengerStop, LegActionTypes.PassengerStop);
			for (int p = 1; p <= 3; p++)
			{
				people.ListItems.Add(new PersonItem { ItemId = p, Name = "Passenger " + p });
				((PassengerStopLegAction)stop[p - 1]).PassengerId = p;
				((PassengerStopLegAction)stop[p - 1]).PassengerListId = people.Id;
			}
			_peer.Send(MccPeer.Logistics, new SendListSegment { List = people });
			var job = (PassengerJob)CreateJobSegment.CreateJob(JobTypes.Passenger);
			job.PassengerManifestJob = true;
			var made = (ShellPassengerJob)Send(job, 11800, stop);
			var passengers = ServiceContainer.Resolve<PassengerJobViewModel>();
			passengers.PassengerJob = made;
			var leg = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.JobLegComplete, s => new JobLegCompletedSegment(s).LegId == 11801);
			var done = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.JobStatusChanged, s => new JobStatusChangedSegment(s).JobDispatchId == 11800);
			passengers.ManifestPassengers[0].ActionCompleted = PassengerStopAction.Board;
			Assert.False(made.Job[0].IsLegComplete);
			passengers.ManifestSelectAll();
			Assert.Equal(new[] { 1, 2, 3 }, new JobLegCompletedSegment(leg()).CompletedActions.Cast<PassengerStopCompletedLegAction>().Select(a => a.PassengerId).OrderBy(p => p));
			Assert.True(_peer.Position(leg()) < _peer.Position(done()), "the job's completion went out before its leg's");
		}

		[Fact]
		public void APalletDeliveryArrivedAfterItsWindowAsksADelayReasonAndTheCompletedJobReachesTheMcc()
		{
			var delivery = Leg(new PalletsDeliveryLeg(), 11602, 2, LegActionTypes.PalletDelivery, LegActionTypes.PalletQuestions);
			delivery.Time.DeliveryWindowEnd = 0; // closed at midnight
			var made = (ShellPalletJob)Send(CreateJobSegment.CreateJob(JobTypes.Pallets), 11600, Leg(new PalletsPickupLeg(), 11601, 1, LegActionTypes.PalletPickup), delivery);
			_vm.SelectedJob = made;
			_vm.SelectedLeg = made.Job[0];
			_vm.CompleteSelectedLeg();
			_vm.SelectedLeg = made.Job[1];
			made.ArrivedAtLeg(made.Job[1], ArriveTypes.Manual);
			Assert.True(_vm.RequiresDelayReason);
			made.CompleteDelayed(new ListId(11603, 1), made.Job[1], new AnsweredQuestions { Answers = { new Answer(1, "2") } });
			Assert.False(_vm.RequiresDelayReason);
			var done = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.JobStatusChanged, s => new JobStatusChangedSegment(s).JobDispatchId == 11600);
			_vm.CompleteSelectedLeg();
			Assert.True(SpinWait.SpinUntil(() => made.Job.Status == JobStatus.AllLegsCompleted, 3000), "legs not complete"); // the job hears its legs last
			_vm.CompleteJob();
			Assert.NotNull(done());
		}

		[Theory]
		[InlineData(JobTypes.Passenger, 15100)]
		[InlineData(JobTypes.Bus, 15200)]
		public void AStopTheDriverMakesIsStoredOnceUnderTheMccsIdHoweverOftenItsJobIsSavedOrLoaded(JobTypes type, int id)
		{
			IJob job = CreateJobSegment.CreateJob(type);
			var here = new GpsLocation { Latitude = -34, Longitude = 144 };
			ShellJob made;
			if (job is BusJob)
			{
				((BusJob)job).TicketListId = new ListId(id, 1);
				_peer.Send(MccPeer.Logistics, new SendListSegment { List = new List(ListTypes.Unknown) { Id = new ListId(id, 1) } });
				made = Send(job, id, Leg(new StopLeg(), id + 1, 1));
				((ShellBusJob)made).CreateNewStop(here);
			}
			else
			{
				made = Send(job, id, Leg(new PassengerStopLeg(), id + 1, 1), Leg(new PassengerStopLeg(), id + 3, 2)); // the trip goes on after the stop made
				((ShellPassengerJob)made).CreateNewStop(here);
			}
			int unitLegId = made.Job.Single(l => l.LegId < 0).LegId, mccLegId = id + 2;
			_peer.SendHandled(_app, new SendCreatedLegIdSegment { JobDispatchId = id, OriginalLegId = unitLegId, LegId = mccLegId }, MCCPacketType.Leg_New_Ids);
			made.SaveJob();
			Func<int[]> rows = () => Database.GetConnection(CancellationToken.None).Table<UserCreatedLegsData>()
				.Where(r => r.UserCreatedLegId == unitLegId || r.UserCreatedLegId == mccLegId).ToListAsync().Result.Select(r => r.UserCreatedLegId).ToArray();
			Assert.True(SpinWait.SpinUntil(() => rows().Contains(mccLegId), 5000), "the MCC's leg id not stored");
			SpinWait.SpinUntil(() => rows().Length > 1, 1000); // a row too many shows within a second
			Assert.Equal(new[] { mccLegId }, rows());
			Stored(made).SaveJob(); // after a restart
			SpinWait.SpinUntil(() => rows().Length > 1, 1000);
			Assert.Equal(new[] { mccLegId }, rows());
		}
	}
}
