namespace MelbeMex.Transport.Mobile.Swift.BroadcastReceivers
{
    using Android.App;
    using Android.Content;

    /// <summary>
    /// This class allow us to start the application when the device is started.
    /// </summary>
    [BroadcastReceiver]
    [IntentFilter(new[] { Intent.ActionBootCompleted, Intent.ActionMain })]
    public class StartupServiceReceiver : BroadcastReceiver
    {
        #region Override Methods

        /// <summary>
        /// This method will start the service defined in the settings when the device is
        /// switched on.
        /// </summary>
        /// <param name="context">Settings context</param>
        /// <param name="intent">Settings intent</param>
        public override void OnReceive(Context context, Intent intent)
        {
            // The service type is read from the container at receive time, so whatever type is
            // registered there is the one started on boot or on a main intent.
            var i = new Intent(context, Logistics.Utilities.ServiceContainer.ServiceType);
               
            // StartService only delivers the intent; if the service is already running it is not
            // started a second time.
            context.StartService(i);
        }

        #endregion
    }
}
