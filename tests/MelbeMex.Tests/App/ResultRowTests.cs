using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.GenericProtocol.Logistics.DefectReport;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Data.TripAnswers;
using MelbeMex.Transport.Mobile.Logistics.Fragments.Inspection;
using MelbeMex.Transport.Mobile.Logistics.Fragments.TripAnswers;
using MelbeMex.Sys.Comms;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Xunit;
using Id = MelbeMex.Transport.Mobile.Swift.Resource.Id;

namespace MelbeMex.Tests.App
{
	/// <summary>Rows that show a result on the host's screens: inspection items, a past trip's inspection, the About screen's packet times.</summary>
	[Collection("ServicesList")]
	public class ResultRowTests
	{
		readonly AppSession _app = AppSession.Get();

		static List<View> All(Activity a, int id)
		{
			Host.WaitIdle();
			return Host.Send(() => TripQuestionTests.Views(a.Window.DecorView).Where(v => v.Id == id).ToList());
		}

		[Fact]
		public void AFailedInspectionItemShowsItsDefectAreaAndAPassedOneHidesIt()
		{
			var types = new DefectTypeList { Id = new ListId(13001, 1), DefectSeverityListId = 13002 };
			types.ListItems.Add(new DefectTypeItem { ItemId = 1, UniqueKey = 13011, Name = "Mirrors", Inspectable = true });
			ServiceContainer.Resolve<InspectionViewModel>().StartInspection(new InspectionDisplay { DefectTemplateItem = new DefectTemplateItem(), DefectTypeList = types });
			TripQuestionTests.NoAlerts();
			var main = TripQuestionTests.Main();
			Host.Send(() => main.ReplaceContentFragment(new InspectionSummaryFragment(), "InspectionSummary"));
			foreach (var answer in new[] { Tuple.Create(Id.layNo, ViewStates.Visible), Tuple.Create(Id.layYes, ViewStates.Gone) })
			{
				TripQuestionTests.Tap(All(main, answer.Item1).Single());
				Assert.Equal(answer.Item2, All(main, Id.inspectionItemDefectLayout).Single().Visibility);
			}
		}

		[Fact]
		public void APastTripsDefectRowShowsItsCommentAndAnswersAndAnOkayRowNeither()
		{
			var answers = new CachedAnsweredQuestions { Answers = new List<CachedAnswer> { new CachedAnswer { QuestionId = 1, QuestionAnswer = "Yes" } } };
			ServiceContainer.Resolve<TripViewModel>().SelectedTripDisplayItem = new List<CachedTripAnswerDisplayItem>
			{
				new CachedTripAnswerDisplayItem { Type = DisplayType.Inspection, Question = "Tyres", InspectionResults = InspectionResults.Defect, Answer = "Tread worn", AdditionalAnswers = answers },
				new CachedTripAnswerDisplayItem { Type = DisplayType.Inspection, Question = "Lights", InspectionResults = InspectionResults.Okay },
			};
			TripQuestionTests.NoAlerts();
			var main = TripQuestionTests.Main();
			Host.Send(() => main.ReplaceContentFragment(new TripDetailFragment(), "TripDetail"));
			Assert.Equal(new[] { ViewStates.Visible, ViewStates.Gone }, All(main, Id.inspectionItemDefectLayout).Select(v => v.Visibility).ToArray());
			Assert.Equal("Tread worn", ((TextView)All(main, Id.tvDefect)[0]).Text);
			Assert.Equal(ViewStates.Visible, All(main, Id.ivDefectQuestions)[0].Visibility);
		}

		[Fact]
		public void AboutRefreshesTheIdpRowsWhenTheM16ReceivesAPacket()
		{
			TripQuestionTests.NoAlerts();
			var main = TripQuestionTests.Main();
			Host.Send(() => main.StartActivity(new Intent(main, typeof(AboutActivity))));
			Host.WaitIdle();
			var about = Assert.IsType<AboutActivity>(Host.CurrentActivity);
			object m16 = ServicesList.Instance["M16"];
			PropertyInfo received = m16.GetType().GetProperty("LastPacketReceived"); // the tests have no unit to answer the M16
			object before = received.GetValue(m16);
			try
			{
				received.SetValue(m16, new DateTime(2019, 6, 15, 12, 0, 0, DateTimeKind.Utc));
				((CommsPacketSentOrReceived)m16.GetType().GetField("OnPacketSentOrRecieved", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m16))(false);
				Host.WaitIdle();
				Assert.Contains("2019", Host.Send(() => about.FindViewById<TextView>(Id.aboutIdpPacketReceived).Text));
			}
			finally
			{
				received.SetValue(m16, before);
				Host.Send(() => about.Finish());
			}
		}
	}
}
