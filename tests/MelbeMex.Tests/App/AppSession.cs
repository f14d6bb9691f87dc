using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Services.Network;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Xunit;

namespace MelbeMex.Tests.App
{
	/// <summary>
	/// The app's logistics session as the head starts it (view models registered, the TransportShell
	/// services and models loaded), on a fresh database file. One per test process.
	/// </summary>
	public class AppSession : LogisticsService
	{
		/// <summary>
		/// One session per test process, shared by every test class that calls Get.
		/// </summary>
		static AppSession _session;

		/// <summary>
		/// The first call builds the session under the lock, and later calls return it. If the
		/// constructor's start-up assert throws, _session stays null and the next call builds the
		/// session again (Boot has already run by then).
		/// </summary>
		public static AppSession Get([CallerFilePath] string here = "")
		{
			lock (typeof(AppSession))
			{
				if (_session != null) return _session;
				// Boot has to come first: per its own comment, the host's start replaces the
				// session's services.
				HostBootTests.Boot();
				ServiceContainer.Hardware = Transport.GenericProtocol.HardwareType.SwiftPal;
				// Each process gets its own database file, so tests never read rows left by an
				// earlier run.
				UseDatabase(Path.Combine(Path.GetTempPath(), "app-" + Guid.NewGuid().ToString("N") + ".db"));
				// This is the parameterless generic Register overload. It is called through
				// reflection because the view model types are only found at run time.
				MethodInfo register = typeof(ServiceContainer).GetMethods().First(m => m.Name == "Register" && m.GetParameters().Length == 0);
				foreach (Type t in typeof(LogisticsViewModel).Assembly.GetTypes().Where(t => t.Namespace == typeof(LogisticsViewModel).Namespace && t.IsClass && !t.IsAbstract && !t.IsGenericType && t.GetConstructor(Type.EmptyTypes) != null))
					register.MakeGenericMethod(t).Invoke(null, null);
				ServiceContainer.Register<IProfileService>(() => new ProfileService());
				ServiceContainer.Register<IProfilesViewModel>(() => new ProfilesViewModel());
				ServiceContainer.Register<IReachabilityService>(() => new ReachabilityService());
				ServiceContainer.Register<IWifiService>(() => new WifiService());
				var profile = new Profile { Title = "Test fleet", MccAddress = "127.0.0.1", MccPort = 1, FleetId = 1, UnitId = 2 };
				// The override row below stores profile.Id, so the save is waited on before the
				// insert.
				new ProfileService().SaveProfileAsync(profile).Wait();
				// the MCC link is the device's own network (no phone unit reporting GPRS)
				Database.GetConnection(CancellationToken.None).InsertAsync(new Override { ProfileId = profile.Id, Name = "EthernetSolution", Value = "true" }).Wait();
				ServiceContainer.Resolve<IProfilesViewModel>().SelectedProfile = profile;
				// The path is relative to the directory of the file that calls Get (a compile-time
				// path). "../../../" from tests/MelbeMex.Tests/App reaches the folder that holds
				// 010_MelbeMexTransportMobileSwift.
				_session = new AppSession(Path.Combine(Path.GetDirectoryName(here), "../../../010_MelbeMexTransportMobileSwift/Resources/raw/TransportShell.xml"));
				return _session;
			}
		}

		/// <summary>
		/// Sets Database's private static Path and clears its initialized flag, so the database is
		/// set up again on the new file.
		/// </summary>
		public static void UseDatabase(string path)
		{
			typeof(Database).GetField("Path", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, path);
			typeof(Database).GetField("initialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
		}

		readonly string _shell;

		AppSession(string shell)
		{
			_shell = shell;
			LoadServices();
			// Waits up to 20 s for the services loaded by LoadServices to report Initialised.
			Assert.True(SpinWait.SpinUntil(() => Initialised, 20000), "session did not start");
		}

		/// <summary>
		/// The shell is read from the source tree instead of from the app's resources.
		/// </summary>
		public override Stream LoadTransportShellXml() { return File.OpenRead(_shell); }

		public override void InitialiseGpsService()
		{
			var gps = Gps as LocationHandlerGpsService;
			// Only a LocationHandlerGpsService gets a location source here; any other GPS service
			// is left as it is.
			if (gps != null) { gps.Location = new Android.Locations.LocationManager(); gps.LocationHandler = new LocationHandler(); }
		}

		public LogisticsDataHandler Handler { get { return (LogisticsDataHandler)Mcc.DataHandler; } }

		/// <summary>
		/// Gives null when no model has that name or the model is not a T.
		/// </summary>
		public T Model<T>(string name) where T : class { return ((IModelList)ServicesList.Instance["Models"]).GetModel(name) as T; }
	}
}
