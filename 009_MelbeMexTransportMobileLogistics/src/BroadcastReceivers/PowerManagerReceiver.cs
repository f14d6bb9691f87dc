/*
 * Copies the system power-save flag into the resolved IPowerService each time this receiver fires.
 */
namespace MelbeMex.Transport.Mobile.Logistics.BroadcastReceivers
{
    using Android.Content;
    using Android.OS;

    using MelbeMex.Transport.Mobile.Logistics.Services;
    using MelbeMex.Transport.Mobile.Logistics.Utilities;

    using log4net;

    [BroadcastReceiver(Enabled = true)]
	public class PowerManagerReceiver : BroadcastReceiver
	{
		private ILog _log = LogManager.GetLogger(typeof(PowerManagerReceiver));

		public override void OnReceive(Context context, Intent intent)
		{
			PowerManager powerManager = (PowerManager)context.GetSystemService(Context.PowerService);
			// PowerManager.IsPowerSaveMode exists only from API 21, so older devices leave the
			// flag untouched.
			if (global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
			{
				// Any failure here is swallowed, including resolving the service, and the previous
				// flag stays.
				try
				{
					ServiceContainer.Resolve<IPowerService>().IsPowerSaveMode = powerManager.IsPowerSaveMode;
				}
				catch { }
			}
		}
	}
}
