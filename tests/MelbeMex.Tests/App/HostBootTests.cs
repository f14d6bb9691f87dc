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
		/// <summary>
		/// These are static, so the host starts once per process however many tests call Boot.
		/// </summary>
		static bool _booted;
		static Exception _crash;
		static object _activity;
		static Tuple<ViewStates?, string, string> _shown;

		/// <summary>The host boots once, before any AppSession: its start replaces the session's services.</summary>
		public static void Boot()
		{
			if (_booted) return;
			_booted = true;
			string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "boot-" + Guid.NewGuid().ToString("N"))).FullName;
			// The database is pointed at the boot folder only if no database has been set up yet.
			if (!(bool)typeof(Database).GetField("initialized", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))
				AppSession.UseDatabase(Path.Combine(dir, "Database.db"));
			HostSettings.DataFolder = dir;
			Environment.CurrentDirectory = dir; // as the host: the app's relative paths (TransportShell's files/...) start there
			HostSettings.SystemInts["install_non_market_apps"] = 1;
			Host.Start(typeof(MelbeMex.Transport.Mobile.Swift.Application).Assembly);
			// The crash, the activity and the screen's texts are captured right after start,
			// because later tests change the current activity.
			_crash = Host.CrashException;
			_activity = Host.CurrentActivity;
			var main = _activity as MainActivity;
			if (main != null)
				_shown = Host.Send(() => Tuple.Create(main.FindViewById<View>(Id.frmStatusBar)?.Visibility, main.FindViewById<TextView>(Id.tvClock)?.Text,
					main.FindViewById<View>(Id.incLayout0)?.FindViewById<TextView>(Id.tvText)?.Text));
		}

		[Fact]
		public void AppBootsInTheHostToTheSummaryScreen()
		{
			// Boot does nothing if a session already booted the host; the test then reads the
			// state captured at that first boot.
			Boot(); // as the host started it, before any other test's session
			Assert.Null(_crash);
			Assert.IsType<MainActivity>(_activity);
			var shown = _shown;
			Assert.Equal(ViewStates.Visible, shown.Item1);
			Assert.False(string.IsNullOrEmpty(shown.Item2));
			Assert.Equal("Login", shown.Item3);
		}
	}
}
