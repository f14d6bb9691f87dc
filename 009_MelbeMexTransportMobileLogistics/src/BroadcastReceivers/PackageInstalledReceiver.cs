/*
 * Handles package added or replaced broadcasts by taking the package name from the intent data and
 * passing it to the resolved CheckForUpdatesViewModel. Other actions are ignored.
 */
namespace MelbeMex.Transport.Mobile.Logistics.BroadcastReceivers
{
    using Android.Content;

    using MelbeMex.Transport.Mobile.Logistics.Utilities;
    using MelbeMex.Transport.Mobile.Logistics.ViewModels;

    using log4net;

    /// <summary>
    /// Package installed receiver.
    /// </summary>
    [BroadcastReceiver(Enabled = true)]
	public class PackageInstalledReceiver : BroadcastReceiver
	{
		private ILog _log = LogManager.GetLogger(typeof(PackageInstalledReceiver));

		public override void OnReceive(Context context, Intent intent)
		{
            if (intent.Action == Intent.ActionPackageAdded || intent.Action == Intent.ActionPackageReplaced)
            {
                // The data has the form "package:name", and everything after the first colon is
                // kept. With no colon, IndexOf gives -1, so the whole string is kept.
                string packageName = intent.DataString.Substring(intent.DataString.IndexOf(":") + 1);

                _log.InfoFormat("Package {1} {0}", packageName, intent.Action);

                ServiceContainer.Resolve<CheckForUpdatesViewModel>().PackageInstalled(packageName);
            }
        }
	}
}
