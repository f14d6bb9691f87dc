using System.Linq;
using System.Threading;
using Android.App;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Fragments;
using MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Xunit;
using Id = MelbeMex.Transport.Mobile.Swift.Resource.Id;

namespace MelbeMex.Tests.App
{
	/// <summary>A pallet delivery reached after its window asks its delay reason on the host's screens.</summary>
	[Collection("ServicesList")]
	public class DelayReasonTests
	{
		readonly AppSession _app = AppSession.Get();

		/// <summary>
		/// Finds the first visible view, in tree order, that matches. It throws if no such view
		/// exists, and it reads the views on the UI thread.
		/// </summary>
		internal static View Find(Activity a, System.Func<View, bool> which)
		{
			Host.WaitIdle();
			Thread.Sleep(250); // the button row takes one tap in 200 ms
			return Host.Send(() => TripQuestionTests.Views(a.Window.DecorView).First(v => v.Visibility == ViewStates.Visible && which(v)));
		}

		[Fact]
		public void TheDelayReasonIsPickedFromTheDelayReasonListAndAnsweredByItsNumber()
		{
			MccPeer.LoggedIn(_app);
			MccPeer peer = MccPeer.Get(_app);
			// The answers' QuestionListId below points at this list, so the delay reason screen
			// offers its items.
			var reasons = new List(ListTypes.DelayReasons) { Id = new ListId(11701, 1) };
			reasons.ListItems.Add(new ListItem(1, "Traffic"));
			reasons.ListItems.Add(new ListItem(2, "Breakdown"));
			peer.SendHandled(_app, new SendListSegment { DefaultList = true, List = reasons }, MCCPacketType.List_Delay_Reasons);
			IJob job = CreateJobSegment.CreateJob(JobTypes.Pallets);
			job.DispatchId = 11700;
			job.AddLeg(new PalletsDeliveryLeg { LegId = 11702, DispatchId = 11700, LegNumber = 1, Title = "Northside" });
			peer.SendHandled(_app, new CreateJobSegment { AllocationId = 11700, Job = job }, MCCPacketType.Job);
			var jobs = ServiceContainer.Resolve<JobsViewModel>();
			jobs.SelectedJob = _app.Model<JobsModel>("Jobs").FindJob(11700);
			jobs.SelectedLeg = jobs.SelectedJob.Job[0];
			// Set before the fragment is made, so the fragment answers into this object.
			var answers = ServiceContainer.Resolve<PalletItemsViewModel>().DelayReasonAnswers = new AnsweredQuestions { QuestionListId = reasons.Id };

			var main = TripQuestionTests.Main();
			Host.Send(() => main.ReplaceContentFragment(new PalletDelayReasonFragment(), "PalletDelayReasonFragment"));
			TripQuestionTests.Tap(Find(main, v => v.Id == Id.ivEdit));
			Assert.Equal("QuestionListFragment", TripQuestionTests.Control(main));
			TripQuestionTests.Tap(Find(main, v => v is RadioButton && ((RadioButton)v).Text.Trim() == "Breakdown"));
			TripQuestionTests.Tap(Find(main, v => v is TextView && ((TextView)v).Text == "Next"));
			// The answer is 2, the number of "Breakdown" in the list, not its text.
			Assert.Equal("2", answers.Answers.Single().QuestionAnswer); // CompleteDelayed reads the reason's number
		}
	}
}
