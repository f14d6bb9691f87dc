using System.Linq;
using System.Reflection;
using System.Threading;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.GenericProtocol.Logistics.SafeJourney;
using MelbeMex.Transport.Mobile.Logistics.Fragments.SafeJourney;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Xunit;

namespace MelbeMex.Tests.App
{
	/// <summary>A safe journey plan from the MCC on its screen, and the base's events on it.</summary>
	[Collection("ServicesList")]
	public class SafeJourneyPlanTests
	{
		readonly AppSession _app = AppSession.Get();
		readonly MccPeer _peer;

		public SafeJourneyPlanTests()
		{
			// xUnit builds a new instance for each test, so every test starts with the peer's
			// driver logged in.
			MccPeer.LoggedIn(_app);
			_peer = MccPeer.Get(_app);
		}

		/// <summary>The buttons the plan screen offers for the selected plan (its buttons are named after their fields).</summary>
		static string[] Offered()
		{
			var screen = new SafeJourneyPlanFragment();
			// Each button field gets a button named after it, e.g. _declareButton becomes
			// "declare"; UpdateButtons then publishes only those the plan allows.
			foreach (FieldInfo f in typeof(SafeJourneyPlanFragment).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => f.FieldType == typeof(ButtonsViewModel.Button)))
				f.SetValue(screen, new ButtonsViewModel.Button(f.Name.Replace("Button", "").TrimStart('_'), 0, null));
			screen.UpdateButtons();
			return ServiceContainer.Resolve<ButtonsViewModel>().Buttons.Select(b => b.Text).ToArray();
		}

		[Fact]
		public void ANewPlanIsOfferedForDeclaringAndTheBasesAcceptanceOffersCompleting()
		{
			var model = _app.Model<SafeJourneyModel>("SafeJourney");
			_peer.Send(MccPeer.Logistics, new SafeJourneyPlanSegment { Id = 9301, EventId = 1, Status = SafeJourneyStatus.New, Drivers = { MccPeer.Driver } });
			Assert.True(SpinWait.SpinUntil(() => model.SafeJourneyPlans.Any(p => p?.SjpId == 9301), 5000), "plan not stored");
			ServiceContainer.Resolve<SafeJourneyViewModel>().SelectedSJP = model.SafeJourneyPlans.Single(p => p.SjpId == 9301);
			Assert.Equal(new[] { "declare", "reject", "message" }, Offered());

			_peer.SendHandled(_app, new SafeJourneyPlanSimpleEventBaseSegment { EventBaseId = 2, SjpId = 9301, EventType = SafeJourneyEventType.Accepted }, MCCPacketType.SafeJourneyPlanStatusChange);
			// The buttons change only after the event is handled, so poll until the list shrinks
			// to two.
			Assert.True(SpinWait.SpinUntil(() => Offered().Length == 2, 5000));
			Assert.Equal(new[] { "message", "complete" }, Offered());
		}

		[Fact]
		public void APlanDistanceTakenAsShownIsDeclaredUnamended()
		{
			var model = _app.Model<SafeJourneyModel>("SafeJourney");
			var start = new QuestionList { Id = new ListId(9303, 1) };
			start.ListItems.Add(new QuestionItem(1, "Ready?", QuestionTypes.Text));
			// The start list is sent before the plan that names it.
			_peer.Send(MccPeer.Logistics, new SendListSegment { List = start });
			_peer.Send(MccPeer.Logistics, new SafeJourneyPlanSegment { Id = 9302, EventId = 3, Status = SafeJourneyStatus.New, Drivers = { MccPeer.Driver },
				AmendFlag = SafeJourneyAmendFlag.TripEstimate, DistanceMetresEstimate = 420500, StartQuestionListId = start.Id });
			Assert.True(SpinWait.SpinUntil(() => model.SafeJourneyPlans.Any(p => p?.SjpId == 9302), 5000), "plan not stored");
			var vm = ServiceContainer.Resolve<SafeJourneyViewModel>();
			var q = ServiceContainer.Resolve<QuestionsViewModel>();
			vm.SelectedSJP = model.SafeJourneyPlans.Single(p => p.SjpId == 9302);
			vm.SJPDeclareStep = SafeJourneyViewModel.DeclareStep.AmendDistanceEst;
			// AskQuestion is private, so reflection shows the distance question for the step set
			// above.
			typeof(SafeJourneyViewModel).GetMethod("AskQuestion", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(vm, null);
			Assert.Equal("420", q.CurrentQuestionAnswered.Answer.QuestionAnswer); // the km shown
			q.NextButtonPressed();

			// Filters on this plan's id so a declaration for another plan is not taken.
			var sent = _peer.Expect(MccPeer.Logistics, (int)SafeJourneyDeclarationSegment.SegmentType, s => new SafeJourneyDeclarationSegment(s).SjpId == 9302);
			Assert.True(vm.SetupQuestion(SafeJourneyViewModel.SjpQuestions.StartQuestion), "start questions not shown");
			// Saving the start questions is what sends the declaration.
			q.SaveButtonPressed();
			var declared = new SafeJourneyDeclarationSegment(sent());
			// Taking the shown 420 keeps the full 420500 m estimate rather than 420000, and clears
			// the amend flag.
			Assert.Equal(420500, declared.DistanceMetres);
			Assert.Equal(SafeJourneyAmendFlag.None, declared.AmendFlag);
		}
	}
}
