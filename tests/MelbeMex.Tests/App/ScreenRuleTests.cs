using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Android.Runtime;
using Android.Widget;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Fatigue;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.DefectReport;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.GenericProtocol.Logistics.Message;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Fragments;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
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
			// Each test needs a logged-in driver on the session the collection shares, so this
			// runs before every test.
			MccPeer.LoggedIn(_app);
			_peer = MccPeer.Get(_app);
		}

		[Theory]
		[InlineData(InspectionResults.N_A, true)]
		[InlineData(InspectionResults.None, false)]
		public void AnInspectionItemMarkedNotApplicableIsAnsweredAndOneLeftUnansweredIsNot(InspectionResults result, bool answered)
		{
			// N_A counts as an answer; None means the item was left unanswered.
			Assert.Equal(answered, new InspectionDisplayItem { InspectionResults = result }.Validate());
		}

		[Fact]
		public void ReplyingToAMessageSendsTheReplyForThatMessage()
		{
			var jobs = _app.Model<JobsModel>("Jobs");
			_peer.SendHandled(_app, new SendMessageToUnitSegment { MessageId = 9201, Message = "Where are you?", ReplyRequired = true, Name = "Base", Address = "", PhoneNumber = "", ExpiryDate = DateTime.MinValue }, MCCPacketType.Message_Received);
			// The model is checked straight after SendHandled, but the database row comes later,
			// hence the wait of up to 3 s.
			Assert.Contains(jobs.Messages, m => m.MessageId == 9201);
			Assert.True(SpinWait.SpinUntil(() => Database.GetConnection(CancellationToken.None).Table<DriverMessage>().Where(d => d.MessageId == 9201).CountAsync().Result == 1, 3000));

			var vm = ServiceContainer.Resolve<JobsViewModel>();
			// The expectation is set before the reply goes, so the segment cannot be missed;
			// sent() then yields it.
			var sent = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.MessageReply);
			// The reply carries the selected message's id, so the selection comes first.
			vm.SelectedMessage = jobs.Messages.Single(m => m.MessageId == 9201);
			vm.ReplyToMessage("At the depot");
			var reply = new MessageReplySegment(sent());
			Assert.Equal(9201, reply.MessageId);
			Assert.Equal("At the depot", reply.Message);
		}

		[Fact]
		public void AMessageThatArrivesWhileTheDriverReadsAnotherIsNotMarkedRead()
		{
			var jobs = _app.Model<JobsModel>("Jobs");
			_peer.SendHandled(_app, new SendMessageToUnitSegment { MessageId = 9211, Message = "Load at gate 2", Name = "Base", Address = "", PhoneNumber = "", ExpiryDate = DateTime.MinValue }, MCCPacketType.Message_Received);
			var main = TripQuestionTests.Main();
			TripQuestionTests.NoAlerts();
			Host.Send(() => main.ReplaceContentFragment(new MessagesFragment(), "Messages"));
			TripQuestionTests.Tap(DelayReasonTests.Find(main, v => v is TextView && ((TextView)v).Text == "Load at gate 2")); // the list stays below the message
			// Only a MessageRead for the newer message counts; after 3 s with none, read() yields
			// null.
			var read = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.MessageRead, s => new MessageReadSegment(s).MessageId == 9212, 3000);
			// This arrives while the driver has the older message open.
			_peer.SendHandled(_app, new SendMessageToUnitSegment { MessageId = 9212, Message = "Then gate 5", Name = "Base", Address = "", PhoneNumber = "", ExpiryDate = DateTime.MinValue }, MCCPacketType.Message_Received);
			// The screen must have dealt with the arrival before the read state is checked.
			Host.WaitIdle();
			Assert.Null(read());
			Assert.False(jobs.Messages.Single(m => m.MessageId == 9212).IsRead);
			TripQuestionTests.NoAlerts();
		}

		[Fact]
		public void StartingAndEndingABreakTellsTheModelAndTheMcc()
		{
			var vm = ServiceContainer.Resolve<FatigueBreakViewModel>();
			var fatigue = _app.Model<FatigueModel>("Fatigue");
			// The break type is set once, before the start and the end.
			vm.BreakType = BreakType.Break;
			// Start, then end; each round expects its own DriverOnBreak segment.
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
			// The stages are litres, price, total and odometer: 50 × 2.000 = 100.00, so "100.00"
			// adds up and "120.00" does not.
			foreach (string value in new[] { "50", "2.000", total, "123456" })
			{
				vm.CurrentStage.ValueAsString = value;
				// No Next after the odometer; the report is sent from that last stage.
				if (value != "123456") vm.WizardStageNext();
			}
			var sent = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.FuelReport);
			if (refusal != null)
			{
				// A refusal surfaces as an exception whose message starts with that text, and no
				// report is checked.
				Assert.StartsWith(refusal, Assert.ThrowsAny<Exception>(() => vm.SendFuelReport()).Message);
				return;
			}
			vm.SendFuelReport();
			var report = new FuelReportSegment(sent());
			Assert.Equal(50f, report.NumberOfLitres);
			Assert.Equal(123456, report.Odometer);
		}

		[Fact]
		public void OnACommaLocaleDeviceTheFuelScreenSendsTheFiguresTypedWithTheKeypadsPoint()
		{
			var vm = ServiceContainer.Resolve<FuelViewModel>();
			var main = TripQuestionTests.Main();
			TripQuestionTests.NoAlerts();
			// The thread's culture is kept so the finally block can restore it for later tests.
			var culture = Host.Send(() => Thread.CurrentThread.CurrentCulture);
			// de-DE writes decimals with a comma, while the keypad types a point.
			Host.Send(() => Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE"));
			try
			{
				vm.ReloadWizardStages();
				// QuestionType has no public setter, so reflection starts the wizard at the
				// declaration step.
				typeof(FuelViewModel).GetProperty("QuestionType").SetValue(vm, FuelViewModel.QuestionStep.FuelDeclare);
				Host.Send(() => main.ReplaceContentFragment(new FuelFragment(), "Fuel"));
				var sent = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.FuelReport);
				// ".5" × "2.000" = 1.00, so the figures add up and nothing is refused.
				foreach (string[] stage in new[] { new[] { ".5", "Next" }, new[] { "2.000", "Next" }, new[] { "1.00", "Next" }, new[] { "12345", "Submit" } })
				{
					foreach (char key in stage[0])
						TripQuestionTests.Tap(DelayReasonTests.Find(main, v => v is Button && ((Button)v).Text == key.ToString()));
					TripQuestionTests.Tap(DelayReasonTests.Find(main, v => v is TextView && ((TextView)v).Text == stage[1]));
				}
				var seg = sent();
				Assert.NotNull(seg); // not refused, nor lost to a key that threw
				var report = new FuelReportSegment(seg);
				// 0.5 litres shows the point was read as the decimal separator under de-DE.
				Assert.Equal(0.5f, report.NumberOfLitres);
				Assert.Equal(2f, report.PricePerLitre);
			}
			finally
			{
				// Restored on the host thread, where the culture was changed.
				Host.Send(() => Thread.CurrentThread.CurrentCulture = culture);
			}
		}

		[Theory]
		[InlineData(9322, 2, "Park the vehicle")]
		[InlineData(9321, 1, null)]
		public void ADefectWithAStopWorkSeverityStopsTheDriver(int type, int severity, string stopWork)
		{
			var lists = _app.Model<ListModel>("Lists");
			// The lists chain: template to type list 9302 and question list 9303, type list to
			// severity list 9304, and each type to a severity by its unique key.
			var severities = new List(ListTypes.DefectSeverity) { Id = new ListId(9304, 1) };
			severities.ListItems.Add(new DefectSeverityItem { ItemId = 1, UniqueKey = 9341, Name = "Minor" });
			severities.ListItems.Add(new DefectSeverityItem { ItemId = 2, UniqueKey = 9342, Name = "Critical", StopWork = true, Instructions = "Park the vehicle" });
			var types = new DefectTypeList { Id = new ListId(9302, 1), DefectSeverityListId = 9304 };
			types.ListItems.Add(new DefectTypeItem { ItemId = 9321, UniqueKey = 9331, Name = "Mirror", SeverityItemUniqueID = 9341 });
			// Brakes leads to key 9342, the Critical item 2 that stops work; Mirror leads to 9341,
			// the Minor item 1.
			types.ListItems.Add(new DefectTypeItem { ItemId = 9322, UniqueKey = 9332, Name = "Brakes", SeverityItemUniqueID = 9342 });
			var template = new List(ListTypes.DefectTemplate) { Id = new ListId(9301, 1) };
			template.ListItems.Add(new DefectTemplateItem { ItemId = 1, UniqueKey = 9311, Name = "Truck", DefectTypeListID = 9302, QuestionListId = 9303 });
			// The lists the template names go first; the template goes last, once they are there.
			foreach (IList list in new IList[] { severities, types, new QuestionList { Id = new ListId(9303, 1) } })
				_peer.Send(MccPeer.Logistics, new SendListSegment { List = list });
			_peer.SendHandled(_app, new SendListSegment { DefaultList = true, List = template }, MCCPacketType.List_Defect_Template); // handled in order
			Assert.Contains(lists.GetAllDefectTemplateListItems(), i => i.UniqueKey == 9311);
			_app.CurrentProfile.DefectTemplateUniqueKey = 9311; // as the login response names it

			var vm = ServiceContainer.Resolve<DefectReportViewModel>();
			var q = ServiceContainer.Resolve<QuestionsViewModel>();
			vm.QuestionType = DefectReportViewModel.DefectQuestions.DefectAsset;
			// The answers go to the asset, the defect type's item id and the comment, in that
			// order.
			foreach (string answer in new[] { "0", type.ToString(), "Worn out" })
			{
				// AskQuestion is not public; it is invoked to put each question up the way the
				// screen does.
				typeof(DefectReportViewModel).GetMethod("AskQuestion", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(vm, null);
				q.CurrentQuestionAnswered.Answer = new Answer(q.CurrentQuestionAnswered.Question.ItemId, answer);
				q.NextButtonPressed();
			}
			Assert.Equal(DefectReportViewModel.DefectQuestions.DefectQuestion, vm.QuestionType);
			var sent = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.UnitCreatedDefect);
			// With no question left, SetupQuestion returns false and sends the defect, so the
			// expectation is set first.
			Assert.False(vm.SetupQuestion());
			var defect = new UnitCreatedDefectSegment(sent()).Defect;
			Assert.Equal(type, defect.TypeListItemId);
			// The severity sent is the severity item's ItemId, not its unique key.
			Assert.Equal(severity, defect.DefaultSeverityListItemId);
			Assert.Equal("Worn out", defect.Comment);
			Assert.Equal(stopWork != null, vm.QuestionType == DefectReportViewModel.DefectQuestions.StopWork);
			if (stopWork != null)
				Assert.Equal(stopWork, vm.LastStopWork.Instructions);
		}

		[Fact]
		public void ADefectTheMccSendsWithoutItsRaisedLogShowsInTheDefectList()
		{
			var item = new DefectItem { DefectID = 12501, DefectTypeName = "Mirrors", Asset = "Prime mover", Description = "Mirror cracked" };
			item.Logs.Add(new DefectLog { EventType = EventType.DefectNote, TimeStamp = DateTime.UtcNow, User = "Workshop", Description = "Raised by phone" }); // no creation time
			_peer.SendHandled(_app, new DefectsSegment { DefectItems = { item } }, MCCPacketType.Defects);
			var vm = ServiceContainer.Resolve<DefectReportViewModel>();
			// The defect is stored after handling, so this waits up to 5 s.
			Assert.True(SpinWait.SpinUntil(() => vm.Defects?.Any(d => d.DefectId == 12501) == true, 5000), "defect not stored");
			TripQuestionTests.NoAlerts();
			var main = TripQuestionTests.Main();
			Android.Runtime.Host.Send(() => main.ReplaceContentFragment(new MelbeMex.Transport.Mobile.Logistics.Fragments.DefectReport.DefectReportListFragment(), "DefectReportList"));
			// A row reads " - " and the type name; it must show even without a raised log.
			Assert.NotNull(DelayReasonTests.Find(main, v => (v as Android.Widget.TextView)?.Text == " - Mirrors"));
		}

		[Fact]
		public void AnIncidentTemplateFromTheMccBecomesTheProfilesIncidentTemplate()
		{
			var template = new List(ListTypes.IncidentTemplate) { Id = new ListId(12201, 1) };
			template.ListItems.Add(new IncidentTemplateItem { ItemId = 1, UniqueKey = 12211, Name = "Collision", QuestionListId = 9 });
			_peer.SendHandled(_app, new SendListSegment { DefaultList = true, List = template }, MCCPacketType.List_Incident_Template);
			Assert.Equal(12201, _app.CurrentProfile.IncidentTemplateListId); // the incident screen's type list, before any restart
		}

		[Fact]
		public void TheChosenFuelTypeIsKeptByItsUniqueKey()
		{
			var fuel = ServiceContainer.Resolve<FuelViewModel>();
			var q = ServiceContainer.Resolve<QuestionsViewModel>();
			fuel.AvaliableFuleTypeList = new List(ListTypes.FuelTypes) { Id = new ListId(12301, 1) };
			// Item ids and unique keys differ so the test tells which one is kept: answer 2 must
			// become key 12312.
			fuel.AvaliableFuleTypeList.ListItems.Add(new ListItem(1, "Diesel", "D", 12311));
			fuel.AvaliableFuleTypeList.ListItems.Add(new ListItem(2, "AdBlue", "AB", 12312));
			typeof(FuelViewModel).GetProperty("QuestionType").SetValue(fuel, FuelViewModel.QuestionStep.FuelType);
			typeof(FuelViewModel).GetMethod("AskQuestion", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(fuel, null);
			q.CurrentQuestionAnswered.Answer = new Answer(q.CurrentQuestionAnswered.Question.ItemId, "2"); // the list answers the item's id
			q.NextButtonPressed();
			Assert.Equal(12312, fuel.SelectedFuelTypeUniqueKey); // what the fuel report sends
		}
	}
}
