/*
 * Turns battery-change broadcasts into a charge source and a percentage, and passes both to the
 * resolved IPowerService. Any exception, including a failed resolve, is logged and dropped inside
 * the receiver.
 */
namespace MelbeMex.Transport.Mobile.Logistics.BroadcastReceivers
{
    using System;

    using Android.Content;
    using Android.OS;

    using MelbeMex.Transport.Mobile.Logistics.Data;
    using MelbeMex.Transport.Mobile.Logistics.Services;
    using MelbeMex.Transport.Mobile.Logistics.Utilities;

    using log4net;

    /// <summary>
    /// Battery receiver.
    /// </summary>
    [BroadcastReceiver(Enabled = true)]
	public class BatteryReceiver : BroadcastReceiver
	{
		private ILog _log = LogManager.GetLogger(typeof(BatteryReceiver));

		public override void OnReceive(Context context, Intent intent)
		{
			try
			{
				Charging charging = Charging.None;
				int status = intent.GetIntExtra("status", -1);
				BatteryPlugged chargePlug = (BatteryPlugged)intent.GetIntExtra("plugged", -1);
				int levelPos = intent.GetIntExtra("level", -1);
				int scalePos = intent.GetIntExtra("scale", -1);

				// Scales the raw level to a percentage. For example, level 37 on scale 50 gives
				// 74.
				float level = (float)(levelPos * 100) / (float)scalePos;

				// Any other plug value, such as 0 when running on battery, leaves Charging.None.
				switch (chargePlug)
				{
					case BatteryPlugged.Usb:
						charging = Charging.ChargingUSB;
						break;

					case BatteryPlugged.Ac:
						charging = Charging.ChargingAC;
						break;

					case BatteryPlugged.Wireless:
						charging = Charging.ChargingWireless;
						break;
				}

				// The cast truncates, so 74.9 is reported as 74.
				ServiceContainer.Resolve<IPowerService>().UpdateBattery(charging, (int)level);
			}
			catch (Exception ex)
			{
				_log.Error("Error in BatteryReceiver", ex);
			}
		}
	}
}
