using System;
using System.Linq;
using System.Threading;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Fatigue;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Message;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Fatigue;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Xunit;

namespace MelbeMex.Tests.App
{
	/// <summary>What the screens do through their view models, seen at the MCC end and in the models.</summary>
	[Collection("ServicesList")]
	public class ScreenRuleTests
	{
		readonly AppSession _app = AppSession.Get();
		readonly MccPeer _peer;

		public ScreenRuleTests()
		{
			MccPeer.LoggedIn(_app);
			_peer = MccPeer.Get(_app);
		}

		[Fact]
		public void CompletingALegTellsTheMcc()
		{
			var jobs = _app.Model<JobsModel>("Jobs");
			IJob job = CreateJobSegment.CreateJob(JobTypes.Simple);
			job.DispatchId = 9101;
			job.AddLeg(new Leg { LegId = 9102, DispatchId = 9101, LegNumber = 1, LegType = LegTypes.Delivery, Title = "Site" });
			_peer.Send(MccPeer.Logistics, new CreateJobSegment { AllocationId = 9100, Job = job });
			Assert.True(SpinWait.SpinUntil(() => jobs.FindJob(9101) != null, 3000));

			var vm = ServiceContainer.Resolve<JobsViewModel>();
			var sent = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.JobLegComplete);
			vm.SelectedJob = jobs.FindJob(9101);
			vm.SelectedLeg = vm.SelectedJob.Job.GetLegWithId(9102);
			vm.CompleteSelectedLeg();
			var done = new JobLegCompletedSegment(sent());
			Assert.Equal(9101, done.JobDispatchId);
			Assert.Equal(9102, done.LegId);
		}

		[Fact]
		public void ReplyingToAMessageSendsTheReplyForThatMessage()
		{
			var jobs = _app.Model<JobsModel>("Jobs");
			_peer.Send(MccPeer.Logistics, new SendMessageToUnitSegment { MessageId = 9201, Message = "Where are you?", ReplyRequired = true, Name = "Base", Address = "", PhoneNumber = "", ExpiryDate = DateTime.MinValue });
			Assert.True(SpinWait.SpinUntil(() => jobs.Messages.Any(m => m.MessageId == 9201), 3000));

			var vm = ServiceContainer.Resolve<JobsViewModel>();
			var sent = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.MessageReply);
			vm.SelectedMessage = jobs.Messages.Single(m => m.MessageId == 9201);
			vm.ReplyToMessage("At the depot");
			var reply = new MessageReplySegment(sent());
			Assert.Equal(9201, reply.MessageId);
			Assert.Equal("At the depot", reply.Message);
		}

		[Fact]
		public void StartingAndEndingABreakTellsTheModelAndTheMcc()
		{
			var vm = ServiceContainer.Resolve<FatigueBreakViewModel>();
			var fatigue = _app.Model<FatigueModel>("Fatigue");
			vm.BreakType = BreakType.Break;
			foreach (bool start in new[] { true, false })
			{
				var sent = _peer.Expect(MccPeer.Fatigue, (int)FatigueSegmentTypes.DriverOnBreak);
				if (start) vm.StartBreak(); else vm.EndBreak();
				Assert.Equal(start, fatigue.IsOnBreak);
				var seg = new DriverOnBreakSegment(sent());
				Assert.Equal(start, seg.OnBreak);
				Assert.Equal(MccPeer.Driver, seg.Driver);
			}
		}

		[Theory]
		[InlineData("100.00", null)]
		[InlineData("120.00", "Fuel Error, values don't add up")]
		public void AFuelReportIsSentOnlyWhenItsFiguresAddUp(string total, string refusal)
		{
			var vm = ServiceContainer.Resolve<FuelViewModel>();
			vm.ReloadWizardStages();
			foreach (string value in new[] { "50", "2.000", total, "123456" })
			{
				vm.CurrentStage.ValueAsString = value;
				if (value != "123456") vm.WizardStageNext();
			}
			var sent = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.FuelReport);
			if (refusal != null)
			{
				Assert.StartsWith(refusal, Assert.ThrowsAny<Exception>(() => vm.SendFuelReport()).Message);
				return;
			}
			vm.SendFuelReport();
			var report = new FuelReportSegment(sent());
			Assert.Equal(50f, report.NumberOfLitres);
			Assert.Equal(123456, report.Odometer);
		}
	}
}
