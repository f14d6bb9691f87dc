using System;
using System.IO;
using System.Reflection;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Data;
using Xunit;
using Id = MelbeMex.Transport.Mobile.Swift.Resource.Id;

namespace MelbeMex.Tests.App
{
	[Collection("ServicesList")]
	public class HostBootTests
	{
		[Fact]
		public void AppBootsInTheHostToTheSummaryScreen()
		{
			string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "boot-" + Guid.NewGuid().ToString("N"))).FullName;
			if (!(bool)typeof(Database).GetField("initialized", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))
				AppSession.UseDatabase(Path.Combine(dir, "Database.db"));
			HostSettings.DataFolder = dir;
			HostSettings.SystemInts["install_non_market_apps"] = 1;
			Host.Start(typeof(MelbeMex.Transport.Mobile.Swift.Application).Assembly);
			Assert.Null(Host.CrashException);
			var main = Assert.IsType<MainActivity>(Host.CurrentActivity);
			var shown = Host.Send(() => Tuple.Create(main.FindViewById<View>(Id.frmStatusBar)?.Visibility, main.FindViewById<TextView>(Id.tvClock)?.Text,
				main.FindViewById<View>(Id.incLayout0)?.FindViewById<TextView>(Id.tvText)?.Text));
			Assert.Equal(ViewStates.Visible, shown.Item1);
			Assert.False(string.IsNullOrEmpty(shown.Item2));
			Assert.Equal("Login", shown.Item3);
		}
	}
}
