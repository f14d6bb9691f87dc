/*
 * Restarts the app's background service when an alarm broadcast arrives. It logs the event and
 * starts whatever service type ServiceContainer.ServiceType supplies, with no extras.
 */
namespace MelbeMex.Transport.Mobile.Logistics.BroadcastReceivers
{
    using Android.App;
    using Android.Content;

    using MelbeMex.Transport.Mobile.Logistics.Services;
    using MelbeMex.Transport.Mobile.Logistics.Utilities;

    using log4net;

    [BroadcastReceiver]
	public class AlarmReceiver : BroadcastReceiver
	{
		private ILog _log = LogManager.GetLogger(typeof(AlarmReceiver));

		public override void OnReceive(Context context, Intent intent)
		{
			_log.Info("Alarm triggered");
			Intent startServiceIntent = new Intent(context, ServiceContainer.ServiceType);
			context.StartService(startServiceIntent);
		}
	}
}
