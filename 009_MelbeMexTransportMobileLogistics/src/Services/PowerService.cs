using MelbeMex.Transport.Mobile.Logistics.Data;

namespace MelbeMex.Transport.Mobile.Logistics.Services
{
	/// <summary>
	/// Contains information about the power state
	/// </summary>
	public class PowerService : IPowerService
	{
		private bool _isInteractive;
		private bool? _isPowerSaveMode;

		/// <summary>
		/// Gets the battery percentage  
		/// </summary>
		/// <value>
		/// The battery percentage.
		/// </value>
		public int BatteryPercentage { get; private set; }

		/// <summary>
		/// Gets a value indicating whether this instance is charging.
		/// </summary>
		/// <value>
		/// The charging.
		/// </value>
		public Charging IsCharging { get; private set; }

		/// <summary>
		/// Gets or sets a value indicating whether this instance is interactive.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is interactive; otherwise, <c>false</c>.
		/// </value>
		public bool IsInteractive {
			get { return _isInteractive; }
			set
			{
				// The event fires only when the value actually changes.
				if (_isInteractive != value)
				{
					_isInteractive = value;
					if (OnInteractiveChanged != null)
					{
						OnInteractiveChanged(this);
					}
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance is power save mode.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is power save mode; otherwise, <c>false</c>.
		/// </value>
		public bool? IsPowerSaveMode
		{
			get { return _isPowerSaveMode; }
			set
			{
				// Null means the power-save state is not yet known; a change between null and
				// false or true still raises the event.
				if (_isPowerSaveMode != value)
				{
					_isPowerSaveMode = value;
					if (OnPowerSaveModeChanged != null)
					{
						OnPowerSaveModeChanged(this);
					}
				}
			}
		}

		/// <summary>
		/// Occurs when interactive changed.
		/// </summary>
		public event PowerServiceEvent OnInteractiveChanged;

		/// <summary>
		/// Occurs when power save mode changed.
		/// </summary>
		public event PowerServiceEvent OnPowerSaveModeChanged;

		/// <summary>
		/// Occurs when charging changed.
		/// </summary>
		public event PowerServiceEvent OnChargingChanged;

		/// <summary>
		/// Occurs when battery level changed.
		/// </summary>
		public event PowerServiceEvent OnBatteryLevelChanged;

		/// <summary>
		/// Updates the battery status.
		/// </summary>
		/// <param name="charging">if set to <c>true</c> [charging].</param>
		/// <param name="batteryPercentage">The battery percentage.</param>
		public void UpdateBattery(Charging charging, int batteryPercentage)
		{
			if (IsCharging != charging)
			{
				IsCharging = charging;
				if (OnChargingChanged != null)
				{
					OnChargingChanged(this);
				}
			}

			if (BatteryPercentage != batteryPercentage)
			{
				// Integer division into 10 % bands, so moving from 47 to 49 updates the value
				// silently, while 49 to 50 raises OnBatteryLevelChanged.
				var previousBatteryPercentage = BatteryPercentage / 10;
				var newBatteryPercentage = batteryPercentage / 10;
				BatteryPercentage = batteryPercentage;
				if (OnBatteryLevelChanged != null &&
					previousBatteryPercentage != newBatteryPercentage)
				{
					OnBatteryLevelChanged(this);
				}
			}
		}
	}
}
