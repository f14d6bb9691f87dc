using System;
using System.Threading;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Fatigue;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Fatigue;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Xunit;

namespace MelbeMex.Tests.App
{
	[Collection("ServicesList")]
	public class LoginFatigueTests
	{
		readonly AppSession _app = AppSession.Get();

		[Theory]
		[InlineData(102, "9", "Invalid Pin")]
		[InlineData(MccPeer.Driver, "1234", null)]
		public void LoginGoesToTheMccAndFollowsItsAnswer(int driver, string pin, string refusal)
		{
			MccPeer peer = MccPeer.Get(_app);
			var login = ServiceContainer.Resolve<LoginViewModel>();
			// A driver left logged in by another test in the shared session would change the
			// outcome, so log out first.
			if (_app.LoginService.AnyUserLoggedIn("MccLoginProvider"))
				login.PerformLogout();
			// Registered before ValidateLogin so the login segment it sends is caught; sent()
			// returns it afterwards.
			var sent = peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.Login);
			login.Username = driver.ToString();
			login.Password = pin;

			if (refusal == null)
				login.ValidateLogin();
			else
				Assert.ThrowsAny<Exception>(() => login.ValidateLogin());
			// The login segment goes out even when the MCC refuses, so the driver id is checked in
			// both cases.
			Assert.Equal(driver, new LoginSegment(sent()).DriverId);
			Assert.Equal(refusal == null, _app.LoginService.IsLoggedIn("MccLoginProvider", driver.ToString()) != null);
			if (refusal != null)
				Assert.Equal(refusal, login.LoginErrorMessage);
		}

		[Fact]
		public void ALoginAnswerWhoseWebServiceAddressNamesNoUserLogsTheDriverIn()
		{
			MccPeer peer = MccPeer.Get(_app);
			if (_app.LoginService.AnyUserLoggedIn("MccLoginProvider"))
				ServiceContainer.Resolve<LoginViewModel>().PerformLogout();
			using (var answered = new ManualResetEventSlim())
			{
				// The login completes only when the MCC's answer packet is handled, so wait on
				// that packet rather than on the Login call.
				MccPacketDelegate seen = (t, p) => { if (p == MCCPacketType.Login) answered.Set(); };
				_app.Mcc.OnPacketReceived += seen;
				// An address with no user part; the driver must still be logged in.
				peer.WebServiceUrl = "127.0.0.1:8082";
				try
				{
					_app.LoginService.Login("MccLoginProvider", MccPeer.Driver.ToString(), "1234", 0);
					Assert.True(answered.Wait(5000), "the MCC's login answer was not handled");
				}
				finally
				{
					_app.Mcc.OnPacketReceived -= seen;
					// Restored so later tests in the shared session see the usual address.
					peer.WebServiceUrl = "101:1234@127.0.0.1";
				}
			}
			Assert.NotNull(_app.LoginService.IsLoggedIn("MccLoginProvider", MccPeer.Driver.ToString()));
			Assert.Equal("Dan", _app.Handler.LoginData.DriverName);
		}

		[Fact]
		public void AMilesOdometerGoesToTheMccInKilometresOnceWhenALoginIsTriedAgain()
		{
			MccPeer peer = MccPeer.Get(_app);
			var login = ServiceContainer.Resolve<LoginViewModel>();
			if (_app.LoginService.AnyUserLoggedIn("MccLoginProvider"))
				login.PerformLogout();
			_app.StatusModel.DistanceSetting = DistanceSpeed.Miles;
			try
			{
				login.Username = MccPeer.Driver.ToString();
				login.Odometer = 100;
				login.Password = "9";
				// A first try with a wrong pin is refused; the retry below must not convert the
				// odometer a second time.
				Assert.ThrowsAny<Exception>(() => login.ValidateLogin());
				// Registered after the refused try so only the retried login segment is caught.
				var sent = peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.Login);
				login.Password = "1234";
				login.ValidateLogin();
				// 100 mi × 1.609 ≈ 161 km; converting twice would give about 259.
				Assert.Equal(161, new LoginSegment(sent()).Odometer); // 100 mi, not converted twice
			}
			finally
			{
				// Restored so later tests see kilometres.
				_app.StatusModel.DistanceSetting = DistanceSpeed.Km;
			}
		}

		[Fact]
		public void FatigueRepliesReachTheModelForTheLoggedInDriverOnly()
		{
			MccPeer.LoggedIn(_app);
			MccPeer peer = MccPeer.Get(_app);
			var fatigue = _app.Model<FatigueModel>("Fatigue");
			DateTime due = DateTime.Now.AddHours(5);
			peer.Send(MccPeer.Fatigue, new SendDriverBreaksSegment { Driver = MccPeer.Driver, MinLength = 15, Breaks = { new DriverBreak(due, 30, true, 0) } });
			// Driver 999 is not logged in, so its 99-minute break must be dropped and only the
			// 30-minute one kept.
			peer.Send(MccPeer.Fatigue, new SendDriverBreaksSegment { Driver = 999, MinLength = 15, Breaks = { new DriverBreak(due, 99, true, 0) } });
			peer.Send(MccPeer.Fatigue, new SendDriverBreachesSegment { Driver = MccPeer.Driver, Breaches = { new DriverBreach(due.AddDays(-1), due.AddDays(-1).AddMinutes(5), "Late break") } });

			// Breaches are sent last; the breaks checks rely on the earlier segments having been
			// handled by the time they arrive.
			Assert.True(SpinWait.SpinUntil(() => fatigue.Breaches != null && fatigue.Breaches.Count == 1, 3000));
			Assert.Equal("Late break", fatigue.Breaches[0].Description);
			Assert.Equal(30, Assert.Single(fatigue.Breaks).BreakLength);
		}
	}
}
