using System.Linq;
using System.Reflection;
using System.Threading;
using Android.Runtime;
using Android.Widget;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.DefectReport;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.DefectReport;
using MelbeMex.Transport.Mobile.Logistics.Fragments.DefectReport;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Xunit;
using Id = MelbeMex.Transport.Mobile.Swift.Resource.Id;

namespace MelbeMex.Tests.App
{
	/// <summary>New defects as the defect screen reports them: asset, type and comment, then the template's questions.</summary>
	[Collection("ServicesList")]
	public class DefectReportViewModelTests
	{
		readonly AppSession _app = AppSession.Get();
		readonly MccPeer _peer;
		readonly DefectReportViewModel _vm = ServiceContainer.Resolve<DefectReportViewModel>();
		readonly QuestionsViewModel _questions = ServiceContainer.Resolve<QuestionsViewModel>();

		public DefectReportViewModelTests()
		{
			MccPeer.LoggedIn(_app);
			_peer = MccPeer.Get(_app);
		}

		/// <summary>Sends defect template `key` (its type list key + 1 with type `key`, its question list key + 2 only if given) and makes it the vehicle's.</summary>
		void Template(int key, QuestionList questions)
		{
			var types = new DefectTypeList { Id = new ListId(key + 1, 1) };
			types.ListItems.Add(new DefectTypeItem { ItemId = key, UniqueKey = key, Name = "Mirror" });
			var template = new List(ListTypes.DefectTemplate) { Id = new ListId(key, 1) };
			template.ListItems.Add(new DefectTemplateItem { ItemId = 1, UniqueKey = key, Name = "Truck", DefectTypeListID = key + 1, QuestionListId = key + 2 });
			_peer.SendHandled(_app, new SendListSegment { List = types }, MCCPacketType.List_Generic);
			if (questions != null)
				_peer.SendHandled(_app, new SendListSegment { List = questions }, MCCPacketType.List_Generic);
			_peer.SendHandled(_app, new SendListSegment { DefaultList = true, List = template }, MCCPacketType.List_Defect_Template);
			_app.CurrentProfile.DefectTemplateUniqueKey = key;
		}

		/// <summary>Reports a defect of type `type` on the asset (its row Id; 0: the prime mover); returns what the base got, or null.</summary>
		UnitCreatedDefect Report(string asset, int type, string comment)
		{
			Answer(asset, type, comment);
			var sent = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.UnitCreatedDefect, s => new UnitCreatedDefectSegment(s).Defect.Comment == comment, 5000);
			Assert.False(_vm.SetupQuestion());
			var got = sent();
			return got == null ? null : new UnitCreatedDefectSegment(got).Defect;
		}

		/// <summary>Answers the defect screen's asset, type and comment questions, as the driver does.</summary>
		void Answer(string asset, int type, string comment)
		{
			_vm.QuestionType = DefectReportViewModel.DefectQuestions.DefectAsset;
			foreach (string answer in new[] { asset, type.ToString(), comment })
			{
				typeof(DefectReportViewModel).GetMethod("AskQuestion", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_vm, null);
				_questions.CurrentQuestionAnswered.Answer = new Answer(_questions.CurrentQuestionAnswered.Question.ItemId, answer);
				_questions.NextButtonPressed();
			}
		}

		[Fact]
		public void ADefectWhoseTemplateQuestionsHaveNotArrivedIsSentWithoutThem()
		{
			Template(9611, null); // the base never answers for question list 9613
			Assert.NotNull(Report("0", 9611, "Mirror cracked 9611"));
		}

		[Fact]
		public void ADefectWithNoQuestionsToAskIsListedOnTheDefectScreenOnceItsCommentIsGiven()
		{
			Template(9641, new QuestionList { Id = new ListId(9643, 1) });
			Answer("0", 9641, "Mirror cracked 9641");
			TripQuestionTests.NoAlerts();
			var main = TripQuestionTests.Main();
			Host.Send(() => main.ReplaceContentFragment(new DefectReportListFragment(), "DefectReportList"));
			Host.WaitIdle();
			Assert.Equal("DefectReportList", Host.Send(() => main.CurrentFragmentName));
			var rows = (ArrayAdapter<Defect>)((ListView)DelayReasonTests.Find(main, v => v.Id == Id.listView)).Adapter;
			Assert.Contains(Enumerable.Range(0, rows.Count), i => rows.GetItem(i).Description == "Mirror cracked 9641");
		}

		[Fact]
		public void APrimeMoverDefectAfterATrailerDefectIsNotListedOnTheTrailer()
		{
			Template(9621, new QuestionList { Id = new ListId(9623, 1) });
			var trailer = new AssetOnBoard { AssetUniqueId = 9651, Name = "Trailer 9651", DefectTemplateUniqueKey = 9621, SlaveFleetId = 1, SlaveVehicleId = 9651 };
			_app.TrackableAssetsModel.StartAssociation(trailer, false).Wait();
			try
			{
				Assert.NotNull(Report(trailer.Id.ToString(), 9621, "Lamp out 9651"));
				Assert.NotNull(Report("0", 9621, "Mirror cracked 9621"));
				Assert.True(string.IsNullOrEmpty(_vm.Defects.Single(d => d.Description == "Mirror cracked 9621").Asset));
			}
			finally { _app.TrackableAssetsModel.EndAssociation(trailer, false).Wait(); }
		}

		[Fact]
		public void ASelectedDefectAwaitingItsAckStaysSelectedWhenTheDefectListChanges()
		{
			Template(9631, new QuestionList { Id = new ListId(9633, 1) });
			Report("0", 9631, "Mirror cracked 9631");
			Report("0", 9631, "Wiper torn 9631");
			_vm.SelectedDefect = _vm.Defects.Single(d => d.Description == "Wiper torn 9631");
			using (var listed = new ManualResetEventSlim())
			{
				System.ComponentModel.PropertyChangedEventHandler changed = (s, e) => { if (e.PropertyName == "Defects") listed.Set(); };
				_vm.PropertyChanged += changed;
				_peer.SendHandled(_app, new DefectsSegment { DefectItems = { new DefectItem { DefectID = 9731, DefectTypeName = "Tyres", Description = "Worn tyre" } } }, MCCPacketType.Defects);
				Assert.True(listed.Wait(5000), "the defect list did not change");
				_vm.PropertyChanged -= changed;
			}
			Assert.Equal("Wiper torn 9631", _vm.SelectedDefect.Description);
		}
	}
}
