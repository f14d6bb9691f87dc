using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.DefectReport;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Fragments;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Swift.Activities;
using Xunit;
using Id = MelbeMex.Transport.Mobile.Swift.Resource.Id;

namespace MelbeMex.Tests.App
{
	/// <summary>Trip checks, logout and the first-start question on the screens of the host, with the test's MCC end; a late defect-type list.</summary>
	[Collection("ServicesList")]
	public class TripQuestionTests
	{
		readonly AppSession _app = AppSession.Get();
		readonly MccPeer _peer;
		readonly LoginViewModel _login = ServiceContainer.Resolve<LoginViewModel>();
		readonly QuestionsViewModel _questions = ServiceContainer.Resolve<QuestionsViewModel>();

		public TripQuestionTests()
		{
			// No login here; each test logs in or out as it needs.
			_peer = MccPeer.Get(_app);
		}

		/// <summary>The summary screen, made anew on the session's view models (the host booted on its own).</summary>
		internal static MainActivity Main()
		{
			// ClearTop brings the summary to the front over any screen left open.
			Host.Send(() => Host.Application.StartActivity(new Intent(Host.Application, typeof(MainActivity)).AddFlags(ActivityFlags.ClearTop)));
			return Shown<MainActivity>();
		}

		/// <summary>The alerts the summary shows (another test's config update...) are dealt with first: a screen other than the summary closes while one waits.</summary>
		internal static void NoAlerts()
		{
			var alerts = ServiceContainer.Resolve<AlertViewModel>();
			// At most 50 alerts are cancelled, so an alert that keeps returning cannot hang the
			// test.
			for (int i = 0; i < 50 && alerts.FirstDisplayAlert != null; i++)
				alerts.FirstDisplayAlert.AlertCancelled(true);
		}

		static T Shown<T>() where T : Activity
		{
			// The host is let go idle on each try, for up to 10 s.
			Assert.True(SpinWait.SpinUntil(() => { Host.WaitIdle(); return Host.CurrentActivity is T; }, 10000), typeof(T).Name + " not shown, but " + Host.CurrentActivity);
			return (T)Host.CurrentActivity;
		}

		/// <summary>The control the question on screen is drawn with.</summary>
		internal static string Control(Activity a)
		{
			Host.WaitIdle();
			// Null when the content frame holds no question fragment.
			return Host.Send(() => (a.FragmentManager.FindFragmentById(Id.content_frame) as QuestionFragment)?.ChildFragmentManager.FindFragmentById(Id.questionAnchor)?.GetType().Name);
		}

		/// <summary>A finger on the view: a view that does not take it (an unclickable button, one with no handler) leaves it to its parent.</summary>
		internal static void Tap(View v)
		{
			// Buttons must be clickable; other views only need their Tap to be taken; otherwise
			// the parent is tried.
			Host.Send(() => { while (!((v.Clickable || !(v is Button)) && v.Tap())) v = (View)v.Parent; });
			Host.WaitIdle();
		}

		/// <summary>The button row's button of that text, at a finger's pace: the row takes one tap in 200 ms.</summary>
		static void Press(Activity a, string text)
		{
			Host.WaitIdle();
			// 250 ms is longer than the 200 ms the row allows between taps.
			Thread.Sleep(250);
			Tap(Host.Send(() => Views(a.FindViewById<View>(Id.frmButtons)).OfType<TextView>().First(t => t.Text == text)));
		}

		/// <summary>
		/// Depth first, each view before its children.
		/// </summary>
		internal static System.Collections.Generic.IEnumerable<View> Views(View v) =>
			new[] { v }.Concat((v as ViewGroup)?.Children.SelectMany(Views) ?? Enumerable.Empty<View>());

		/// <summary>
		/// Only lists sent as List_Generic go as non-default.
		/// </summary>
		void Send(IList list, MCCPacketType type) => _peer.SendHandled(_app, new SendListSegment { DefaultList = type != MCCPacketType.List_Generic, List = list }, type);

		/// <summary>A trip template over one question list (the lists only the unit knows: version 1).</summary>
		void SendTemplate(ListTypes type, int id, params QuestionItem[] questions)
		{
			// The question list's id is the template's id plus 1.
			var list = new QuestionList { Id = new ListId(id + 1, 1) };
			list.ListItems.AddRange(questions);
			Send(list, MCCPacketType.List_Generic);
			var template = new List(type) { Id = new ListId(id, 1) };
			template.ListItems.Add(new TripTemplateItem { ItemId = 1, Name = "Checks", TripTemplateType = TripTemplateTypes.Questions, ItemListId = list.Id });
			Send(template, type == ListTypes.PreTripTemplate ? MCCPacketType.List_PreTripTemplate : MCCPacketType.List_PostTripTemplate);
		}

		/// <summary>An empty check list of the kind replaces the template, as the other tests' logins and logouts expect none.</summary>
		void NoTrip(QuestionListTypes kind) =>
			Send(new QuestionList { Id = new ListId(9590 + (int)kind, 1), QuestionListType = kind }, kind == QuestionListTypes.PreTrip ? MCCPacketType.List_PreTrip : MCCPacketType.List_PostTrip);

		[Fact]
		public void APreTripTemplateAtLoginAsksEachQuestionTypeWithItsControl()
		{
			MccPeer.LoggedIn(_app);
			// Logged out, so the next login runs the pre-trip.
			_login.PerformLogout();
			var fuel = new List(ListTypes.Division) { Id = new ListId(9501, 1) };
			fuel.ListItems.Add(new ListItem { ItemId = 1, Name = "Empty" });
			fuel.ListItems.Add(new ListItem { ItemId = 2, Name = "Full" });
			Send(fuel, MCCPacketType.List_Generic);
			var asked = new[]
			{
				Tuple.Create(QuestionTypes.YesNo, "QuestionYesNoFragment", "Y"), Tuple.Create(QuestionTypes.List, "QuestionListFragment", "2"),
				Tuple.Create(QuestionTypes.Numeric, "QuestionNumericFragment", "35"), Tuple.Create(QuestionTypes.Text, "QuestionTextFragment", "XT-42"),
				Tuple.Create(QuestionTypes.DateTime, "QuestionTimeFragment", "2026-01-02 03:04:00"), Tuple.Create(QuestionTypes.BarCode, "QuestionBarCodeFragment", "9312345678907"),
				Tuple.Create(QuestionTypes.Quantity, "QuestionQuantityFragment", "3"), Tuple.Create(QuestionTypes.TimeLength, "QuestionTimeLengthFragment", "90"),
			};
			// Question ids run 1 to 8 in order, so the List question is id 2; every one reads list
			// 9501 and defaults to "0".
			SendTemplate(ListTypes.PreTripTemplate, 9502, asked.Select((q, i) => new QuestionItem(i + 1, q.Item1 + "?", q.Item1) { ListId = new ListId(9501, 1), DefaultValue = "0" }).ToArray());
			try
			{
				_login.Username = MccPeer.Driver.ToString();
				_login.Password = "1234";
				_login.ValidateLogin();
				Assert.True(_login.ShowPreTrip);
				var sent = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.TripTemplateAnswer);
				NoAlerts();
				var main = Main();
				Host.Send(() => main.Login()); // the Login tile while the pre-trip is under way
				var trip = Shown<TripActivity>();
				foreach (var q in asked)
				{
					Assert.Equal(q.Item2, Control(trip));
					if (q.Item1 == QuestionTypes.YesNo)
					{
						Press(trip, "Next");
						Assert.Contains("You have not answered", Host.Send(() => trip.Dialogs.Last(d => d.IsShowing).FindViewById<TextView>(Id.tvMessage).Text));
						Host.Back();
					}
					Host.Send(() => _questions.CurrentQuestionAnswered.Answer = new Answer(_questions.CurrentQuestionAnswered.Question.ItemId, q.Item3));
					Press(trip, "Next");
				}
				Press(trip, "Finished");
				var answers = new TripTemplateAnswerSegment(sent()).Answers.Single().QuestionAnswers;
				// The segment sends the answers as given; the list answer stays "2".
				Assert.Equal(asked.Select(q => q.Item3), answers.Answers.Select(a => a.QuestionAnswer));
				Assert.True(SpinWait.SpinUntil(() => _app.LoginService.AnyUserLoggedIn("MccLoginProvider"), 5000), "not logged in after the pre-trip");
				// under TripAnswer the list answer reads as the item it names
				var cached = ServiceContainer.Resolve<TripViewModel>().PreTrips.Last().Answers.Single().QuestionAnswers.Answers;
				// Item 2 of list 9501 is "Full".
				Assert.Equal("Full", cached.Single(a => a.QuestionId == 2).QuestionAnswer);
			}
			finally
			{
				// Empty pre-trip checks, so other tests' logins do not ask any.
				NoTrip(QuestionListTypes.PreTrip);
			}
		}

		[Fact]
		public void TheTripServicesStartAfterTheListsTheyReadTheirSavedTemplatesFrom()
		{
			// at a restart PreTripService.Run reads the cached template from the Lists model, which loads its cache in its own Run
			var order = global::MelbeMex.Sys.Services.ServicesList.Instance.Cast<global::MelbeMex.Sys.Services.IService>().Select(s => s.Name).ToList();
			Assert.True(order.IndexOf("Models") < order.IndexOf("PreTrip") && order.IndexOf("Models") < order.IndexOf("PostTrip"), string.Join(", ", order));
		}

		[Fact]
		public void LogoutIsConfirmedOnScreenThenThePostTripCheckRuns()
		{
			MccPeer.LoggedIn(_app);
			SendTemplate(ListTypes.PostTripTemplate, 9512, new QuestionItem(1, "Vehicle parked safely?", QuestionTypes.YesNo));
			try
			{
				var sent = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.TripTemplateAnswer);
				var main = Main();
				// The Logout tile first asks a yes/no question on the login screen; Yes leads to
				// the post-trip check.
				Host.Send(() => main.Logout()); // the Logout tile
				var login = Shown<LoginActivity>();
				Assert.Equal("QuestionYesNoFragment", Control(login));
				Tap(Host.Send(() => login.FindViewById<View>(Id.rbYes)));
				Press(login, "Next");
				var trip = Shown<TripActivity>();
				Assert.Equal("QuestionYesNoFragment", Control(trip));
				Tap(Host.Send(() => trip.FindViewById<View>(Id.rbNo)));
				Press(trip, "Next");
				Press(trip, "Finished");
				var post = new TripTemplateAnswerSegment(sent());
				Assert.False(post.PreTrip);
				// No is sent as "N".
				Assert.Equal("N", post.Answers.Single().QuestionAnswers.Answers.Single().QuestionAnswer);
				Shown<MainActivity>();
				Assert.False(_app.LoginService.AnyUserLoggedIn("MccLoginProvider"));
			}
			finally
			{
				NoTrip(QuestionListTypes.PostTrip);
			}
		}

		[Fact]
		public void ALogoutQuestionEndedByAForcedLogoutIsNotAskedAtTheNextLogin()
		{
			MccPeer.LoggedIn(_app);
			var main = Main();
			Host.Send(() => main.Logout());
			Assert.Equal("QuestionYesNoFragment", Control(Shown<LoginActivity>()));
			// The forced logout arrives while the logout question is on screen.
			_peer.SendHandled(_app, new SendForceLogoutSegment { DriverUserId = MccPeer.Driver, Message = "Logged out from base", FromBase = true }, MCCPacketType.Logout);
			main = Shown<MainActivity>();
			Host.Send(() => main.Login()); // the Login tile
			var login = Shown<LoginActivity>();
			// The next login must not show the question again.
			Assert.IsNotType<QuestionFragment>(Host.Send(() => login.FragmentManager.FindFragmentById(Id.content_frame)));
			Host.Back();
		}

		[Fact]
		public void CancellingTheUnknownSourcesQuestionGivesTheProfilesScreenBackItsButtons()
		{
			NoAlerts();
			// With unknown sources off, the profiles screen asks its question.
			HostSettings.SystemInts["install_non_market_apps"] = 0;
			try
			{
				Host.Send(() => Host.Application.StartActivity(new Intent(Host.Application, typeof(ProfilesActivity))));
				var profiles = Shown<ProfilesActivity>();
				Assert.Equal("QuestionYesNoFragment", Control(profiles));
				Press(profiles, "Cancel");
				// Views with empty text are left out.
				var buttons = Host.Send(() => Views(profiles.FindViewById<View>(Id.frmButtons)).OfType<TextView>().Select(t => t.Text).Where(t => t != "").ToList());
				Assert.Equal(new[] { "Refresh", "Keys" }, buttons);
			}
			finally
			{
				HostSettings.SystemInts["install_non_market_apps"] = 1; // before the screen below starts again
				Host.Back();
			}
		}

		[Fact]
		public void ADefectTypeListArrivingAfterTheTemplateStillStopsWork()
		{
			MccPeer.LoggedIn(_app);
			var lists = _app.Model<ListModel>("Lists");
			var severities = new List(ListTypes.DefectSeverity) { Id = new ListId(9524, 1) };
			severities.ListItems.Add(new DefectSeverityItem { ItemId = 2, UniqueKey = 9542, Name = "Critical", StopWork = true, Instructions = "Park the vehicle" });
			var template = new List(ListTypes.DefectTemplate) { Id = new ListId(9521, 1) };
			template.ListItems.Add(new DefectTemplateItem { ItemId = 1, UniqueKey = 9511, Name = "Truck", DefectTypeListID = 9522, QuestionListId = 9523 });
			// The severities and the question list go before the template; the type list 9522 does
			// not.
			Send(severities, MCCPacketType.List_Generic);
			Send(new QuestionList { Id = new ListId(9523, 1) }, MCCPacketType.List_Generic);
			Send(template, MCCPacketType.List_Defect_Template);
			Assert.Contains(lists.GetAllDefectTemplateListItems(), i => i.UniqueKey == 9511);
			_app.CurrentProfile.DefectTemplateUniqueKey = 9511;

			var vm = ServiceContainer.Resolve<DefectReportViewModel>();
			MethodInfo ask = typeof(DefectReportViewModel).GetMethod("AskQuestion", BindingFlags.NonPublic | BindingFlags.Instance);
			vm.QuestionType = DefectReportViewModel.DefectQuestions.DefectAsset;
			foreach (string answer in new[] { "0", "9532", "Brakes gone" })
			{
				ask.Invoke(vm, null);
				_questions.CurrentQuestionAnswered.Answer = new Answer(_questions.CurrentQuestionAnswered.Question.ItemId, answer);
				_questions.NextButtonPressed();
				if (answer == "0")
				{
					// the type list only now, in answer to the unit's request
					var types = new DefectTypeList { Id = new ListId(9522, 1), DefectSeverityListId = 9524 };
					types.ListItems.Add(new DefectTypeItem { ItemId = 9532, UniqueKey = 9533, Name = "Brakes", SeverityItemUniqueID = 9542 });
					Send(types, MCCPacketType.List_Generic);
				}
			}
			var sent = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.UnitCreatedDefect);
			Assert.False(vm.SetupQuestion());
			// The late type list leads to the Critical severity, item 2.
			Assert.Equal(2, new UnitCreatedDefectSegment(sent()).Defect.DefaultSeverityListItemId);
			Assert.Equal(DefectReportViewModel.DefectQuestions.StopWork, vm.QuestionType);
			Assert.Equal("Park the vehicle", vm.LastStopWork.Instructions);
		}
	}
}
