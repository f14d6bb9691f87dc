/*
 * Tracks whether the screen is on by setting IPowerService.IsInteractive from screen on and off
 * broadcasts. It also restarts the background service each time the screen turns on.
 */
namespace MelbeMex.Transport.Mobile.Logistics.BroadcastReceivers
{
    using Android.Content;

    using MelbeMex.Transport.Mobile.Logistics.Services;
    using MelbeMex.Transport.Mobile.Logistics.Utilities;

    using log4net;

    /// <summary>
    /// Screen receiver.
    /// </summary>
    [BroadcastReceiver(Enabled = true)]
	public class ScreenReceiver : BroadcastReceiver
	{
		private ILog _log = LogManager.GetLogger(typeof(ScreenReceiver));

		public override void OnReceive(Context context, Intent intent)
		{
			if (intent.Action == Intent.ActionScreenOn)
			{
				_log.Info("Screen Turned on");
				Intent startServiceIntent = new Intent(context, ServiceContainer.ServiceType);
				// The ScreenOn extra marks this start, unlike the extra-less intent that the alarm
				// receiver sends.
				startServiceIntent.PutExtra("ScreenOn", true);
				context.StartService(startServiceIntent);
				ServiceContainer.Resolve<IPowerService>().IsInteractive = true;
			}
			else if (intent.Action == Intent.ActionScreenOff)
			{
				// Screen off only clears the flag and does not start the service.
				ServiceContainer.Resolve<IPowerService>().IsInteractive = false;
			}
		}
	}
}
