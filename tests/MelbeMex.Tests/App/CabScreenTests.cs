using System;
using System.IO;
using System.Reflection;
using Android.Content;
using Android.Runtime;
using Android.Widget;
using MelbeMex.Sys.IO.Nec;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Xunit;
using Id = MelbeMex.Transport.Mobile.Swift.Resource.Id;
using Layout = MelbeMex.Transport.Mobile.Swift.Resource.Layout;

namespace MelbeMex.Tests.App
{
	/// <summary>The app's screens in the host, with the session's alerts and the unit's status.</summary>
	[Collection("ServicesList")]
	public class CabScreenTests
	{
		readonly AppSession _app = AppSession.Get();

		public CabScreenTests()
		{
			// xUnit makes a new instance for each test, so every test starts on a freshly made
			// summary screen.
			TripQuestionTests.Main(); // the summary screen, made anew on the session's view models
		}

		[Fact]
		public void BackFromAnAlertScreenEndsTheAlert()
		{
			_app.AlertModel.AddAlert(new Alert { AlertType = Alert.AlertTypes.LoginFailed, MessageMain = "No connection", AlertData = -1,
				Buttons = { new Alert.Button(Alert.ButtonTypes.Ok) }, ActionFlags = Alert.AlertActionFlags.ShowMessage });
			Host.WaitIdle();
			var main = Assert.IsType<MainActivity>(Host.CurrentActivity);
			// Alerts are shown one at a time, so a queued alert from another test may be on
			// screen. The test steps past one such alert only; a second foreign alert makes the
			// assert below fail.
			if (Host.Send(() => main.CurrentFragmentName) != "AlertMessage")
			{
				_app.AlertModel.DisplayNextAlert(); // another test's alert came first
				Host.WaitIdle();
			}
			Assert.Equal("AlertMessage", Host.Send(() => main.CurrentFragmentName));
			// The shown alert is taken before Back so that its Id can be looked up once it has
			// ended.
			Alert shown = ServiceContainer.Resolve<AlertViewModel>().FirstDisplayAlert;

			Host.Send(() => main.OnBackPressed());
			Assert.Null(_app.AlertModel.FindAlertWithId(shown.Id));
		}

		[Fact]
		public void AnInspectionRowsAnswersSitFourLevelsUnderTheRowThatTheirTapRedraws()
		{
			var inflater = Host.CurrentActivity.LayoutInflater;
			var row = Host.Send(() => inflater.Inflate(Layout.TreeListItemLayout, null)); // as InspectionSummaryFragment builds a row
			Host.Send(() => row.FindViewById<FrameLayout>(Id.TreeviewListItemFrame).AddView(inflater.Inflate(Layout.InspectionItemLayout, null)));
			foreach (int answer in new[] { Id.layYes, Id.layNo, Id.layNA })
				Assert.Same(row, row.FindViewById(answer).Parent.Parent.Parent.Parent);
		}

		[Fact]
		public void AboutShowsTheUnitsIgnition()
		{
			var main = Host.CurrentActivity;
			Host.Send(() => main.StartActivity(new Intent(main, typeof(AboutActivity))));
			Host.WaitIdle();
			var about = Assert.IsType<AboutActivity>(Host.CurrentActivity);
			try
			{
				// Item1 is the IgnitionState sent in the packet, and Item2 is the text the About
				// screen should show for it.
				foreach (var ignition in new[] { Tuple.Create(1, "Off"), Tuple.Create(3, "On") }) // the unit is left with its ignition on
				{
					object nec = ServicesList.Instance["NEC"];
					// Calls the NEC service's private packet handler, as if the unit had sent an
					// operational-status packet.
					nec.GetType().GetMethod("NecPacketReceived", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(nec, new object[] {
						new NECPacket(MessageType.OtherMessage_NonCDMAInitiated_16, new CE_OpertionalStatus { IgnitionState = ignition.Item1 }.ToByte()), false });
					Host.WaitIdle();
					Assert.Equal("Ignition : Connected: " + ignition.Item2, Host.Send(() => about.FindViewById<TextView>(Id.aboutIgnition).Text));
				}
			}
			finally
			{
				// Finished in finally, so a failed assert does not leave About on top for later
				// tests.
				Host.Send(() => about.Finish());
			}
		}
	}
}
