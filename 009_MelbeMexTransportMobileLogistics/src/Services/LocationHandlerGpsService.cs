using System;
using Android.Locations;
using Android.OS;
using Location = MelbeMex.Transport.Mobile.Logistics.Data.GpsLocation;
using log4net;
using MelbeMex.Sys.Services;
using MelbeMex.Sys.Comms;
using MelbeMex.Sys.Config;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;

namespace MelbeMex.Transport.Mobile.Logistics.Services
{
	public class LocationHandlerGpsService : Java.Lang.Object, IService, IGpsService, ILocationListener
	{
		private ILog                 _log          = LogManager.GetLogger(typeof(LocationHandlerGpsService));
		private string               _name         = "GPS";
		private ProviderCollection	_providers     = new ProviderCollection();

		private Location             _position;

		/// <summary>
		/// Passed as the message code to mean "stop requesting updates"; the handler removes the
		/// listeners and requests nothing when it sees this value.
		/// </summary>
		public static readonly int			NoRequestPeriod      = int.MaxValue;
		/// <summary>
		/// Request periods are in milliseconds: 300000 (5 min) when logged out, 30000 when logged
		/// in, 10000 approaching and 2000 next to a checkpoint.
		/// </summary>
		private static readonly int			LogoutRequestPeriod  = 1000 * 60 * 5;
		private static readonly int			LoginRequestPeriod   = 1000 * 30;
		private static readonly int			ApproachingCheckPoint= 1000 * 10;
		/// <summary>
		/// Also the floor the handler applies, so no request period below 2000 ms is ever sent to
		/// the location manager.
		/// </summary>
		public static  readonly int			NextToCheckPoint     = 1000 * 2;
		private        LocationHandler      _locationHandler;

		private bool                        _isLoggedIn;
		private CheckWaypointRelativePosition _relativePosition;
		private int                         _updateRate;

		public Android.Locations.LocationManager Location { get; set; }
		/// <summary>
		/// Setting the handler also links it back to this service, so the handler must be assigned
		/// before Run, Dispose or any rate change posts messages to it.
		/// </summary>
		public LocationHandler LocationHandler { set { _locationHandler = value; _locationHandler.Gps = this; } }

		/// <summary>
		/// Gets the last GPS position
		/// </summary>
		public Location LastLocation { get { return _position; } }

		/// <summary>
		/// Occurs when new GPS data is received
		/// </summary>
		public event LocationUpdated LocationChanged;
		/// <summary>
		/// Occurs when the update rate is changed
		/// </summary>
		public event GpsUpdateRateChanged UpdateRateChanged;
		#region Implementation of IGpsService

		/// <summary>
		/// Gets the gps update rate in milliseconds.
		/// </summary>
		public int UpdateRate { get { return _updateRate; } }

		private bool _trackingRequired;

		/// <summary>
		/// Gets or sets the tracking required.
		/// </summary>
		/// <value>
		/// The tracking required.
		/// </value>
		public bool TrackingRequired
		{ 
			get
			{
				return _trackingRequired;
			}
			// Every assignment recomputes and reposts the request rate, even when the value is
			// unchanged.
			set
			{
				_trackingRequired = value;
				UpdateRequestRate();
			}
		}


		#endregion

		#region Implementation of IService

		/// <summary>
		/// Gets the name of the service
		/// </summary>
		public string Name { get { return _name; } }

		public void AddProvider(IProvider provider)
		{
			_providers.Add(provider);
		}

		#endregion

		#region Implementation of IConfigurableObject

		public void Initialise(string name, IConfigSection configSection)
		{
			_name = name;
		}

		#endregion

		#region Implementation of IVersion

		/// <summary>
		/// Gets the version number.
		/// </summary>
		/// <value>
		/// The version number.
		/// </value>
		public string VersionNumber
		{
			get { return string.Format("{0}.{1}", MajorNumber, MinorNumber); }
		}

		/// <summary>
		/// Gets the major number.
		/// </summary>
		/// <value>
		/// The major number.
		/// </value>
		public int MajorNumber
		{
			get { return GetType().Assembly.GetName().Version.Major; }
		}

		/// <summary>
		/// Gets the minor number.
		/// </summary>
		/// <value>
		/// The minor number.
		/// </value>
		public int MinorNumber
		{
			get { return GetType().Assembly.GetName().Version.Minor; }
		}

		/// <summary>
		/// Gets the date.
		/// </summary>
		/// <value>
		/// The date.
		/// </value>
		public DateTime Date
		{
			get
			{
				var fileInfo = new System.IO.FileInfo(GetType().Assembly.ManifestModule.FullyQualifiedName );
				return fileInfo.CreationTime;
			}
		}

		#endregion

		#region Implementation of IEnumerable

		public System.Collections.IEnumerator GetEnumerator()
		{
			return _providers.GetEnumerator();
		}

		#endregion

		#region Implementation of IDisposable

		public void Dispose()
		{
			// Posting NoRequestPeriod makes the handler remove this listener without registering
			// again.
			_locationHandler.SendEmptyMessage(NoRequestPeriod);

			// Dispose of sub objects
			if (_providers != null)
			{
				foreach (var provider in _providers)
				{
					if (provider != null)
						provider.Dispose();
				}
			}
			_providers = null;
		}

		#endregion

		#region Implementation of IRunnable

		public void Run()
		{
			// Starts at the logged-out period before the login and checkpoint handlers are
			// attached; the later UpdateRequestRate call may replace it.
			_locationHandler.SendEmptyMessage(LogoutRequestPeriod);
			_isLoggedIn       = false;
			_relativePosition = CheckWaypointRelativePosition.Normal;
			var loginService = (ServicesList.Instance["LoginService"] as LoginService);

			loginService.OnLoginStatusChanged += delegate (string providerName, LoginResult result)
				{
					switch(result.Status)
					{
						// Any of these three statuses counts as logged in; every other status
						// counts as logged out.
						case LoginStatus.LoggedIn:
						case LoginStatus.AwaitingPreTripAnswers:
						case LoginStatus.CachedLogin:
							_isLoggedIn = true;
							break;

						default:
							_isLoggedIn = false;
							break;
					}
				
					UpdateRequestRate();
				};

			// Set the rate when at a checkpoint
			var checkWaypointModel = ((ServicesList.Instance["Models"] as IModelList).GetModel("CheckWaypoint") as ICheckWaypointModel);
			checkWaypointModel.OnRelativePositionChanged += delegate (CheckWaypointRelativePosition position)
				{
					_relativePosition = position;
					UpdateRequestRate();
				};
			UpdateRequestRate();
		}

		#endregion

		#region Implementation of ILocationListener

		public void OnLocationChanged(Android.Locations.Location location)
		{
			var position = new Location();
			position.Latitude = location.Latitude;
			position.Longitude = location.Longitude;
			// Android gives the fix time in milliseconds since the Unix epoch; for example 60000
			// becomes 1970-01-01 00:01:00.
			position.Time = new DateTime(1970, 1, 1).AddMilliseconds(location.Time);
			position.Altitude = location.Altitude;
			position.Heading = location.Bearing;
			position.Speed = location.Speed;
			position.Accuracy = location.Accuracy;
			position.Provider = location.Provider;
			// A location is a fix; Android counts the satellites it used in its extras.
			position.Fix = true;
			position.SatelliteCount = location.Extras?.GetInt("satellites") ?? 0;

			_log.DebugFormat("Received new Location pos ({0}, {1}) at {2} from provider {3}", position.Latitude, position.Longitude, position.Time.ToString(), position.Provider);

			// Only fixes accepted by IsBetterLocation replace the stored position and raise
			// LocationChanged; rejected fixes are logged and dropped.
			if( IsBetterLocation(position) )
			{
				_position = position;
				_log.Debug("Setting position as last known GPS");
				if (LocationChanged != null)
				{
					LocationChanged(_position);
				}
			}
		}

		public void OnProviderDisabled(string provider)
		{
		}

		public void OnProviderEnabled(string provider)
		{
		}

		public void OnStatusChanged(string provider, Availability status, Android.OS.Bundle extras)
		{
		}

		/// <summary>
		/// Decides whether a new fix should replace the stored one. A fix 180 s or more newer
		/// always wins, and one 180 s or more older always loses. Otherwise a more accurate fix
		/// wins, a newer fix that is no less accurate wins, and a newer fix from the same provider
		/// wins if its accuracy value is at most 200 higher.
		/// </summary>
		private bool IsBetterLocation(Location location)
		{
			if(_position == null)
			{
				return true;
			}

			var timeDelta = location.Time - _position.Time;
			if(timeDelta.TotalSeconds >= 180)
			{
				return true;
			}

			if(timeDelta.TotalSeconds <= -180)
			{
				return false;
			}

			float accuracyDelta = location.Accuracy - _position.Accuracy;
			// Accuracy is a radius, so a larger value means a less accurate fix.
			bool isLessAccurate = accuracyDelta > 0;
			bool isMoreAccurate = accuracyDelta < 0;
			bool isSignificantlyLessAccurate = accuracyDelta > 200;
			bool isNewer = timeDelta.TotalMilliseconds > 0;

			bool isFromSameProvider = isSameProvider(location.Provider, _position.Provider);

			if (isMoreAccurate)
			{
				return true;
			}
			else if (isNewer && !isLessAccurate)
			{
				return true;
			}
			else if (isNewer && !isSignificantlyLessAccurate && isFromSameProvider)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Two null provider names count as the same provider.
		/// </summary>
		private bool isSameProvider(String provider1, String provider2)
		{
			if (provider1 == null)
			{
				return provider2 == null;
			}
			return provider1.Equals(provider2);
		}
		#endregion

		/// <summary>
		/// Updates the rate of gps updates
		/// </summary>
		private void UpdateRequestRate()
		{
			// Precedence, lowest to highest: logged out, logged in, approaching a checkpoint, next
			// to a checkpoint, then tracking, which forces 1000 ms. The handler then raises 1000
			// to its 2000 ms floor, while UpdateRate and UpdateRateChanged still report 1000.
			_updateRate = LogoutRequestPeriod;	// We are not loggedin.
			if (_relativePosition == CheckWaypointRelativePosition.NextTo)
			{
				_updateRate = NextToCheckPoint;
			}
			else if (_relativePosition == CheckWaypointRelativePosition.Approaching)
			{
				_updateRate = ApproachingCheckPoint;
			}
			else if (_isLoggedIn)
			{
				_updateRate = LoginRequestPeriod;
			}

			if(_trackingRequired)
			{
				_updateRate = 1000;
			}
			// The rate travels as the message code (Message.What), not in a payload.
			_locationHandler.SendEmptyMessage(_updateRate);

			if(UpdateRateChanged != null)
			{
				UpdateRateChanged(_updateRate);
			}
		}

		#region ICommsService implementation
		/// <summary>
		/// Returns true if the comms service has received data in the given period (Defined in config)
		/// </summary>
		public bool HasCommsReceivedData { get { return true; } }

		/// <summary>
		/// Returns if communications is interrupted
		/// </summary>
		public bool IsCommsInterrupted { get { return true; } }

		/// <summary>
		/// Gets the last time a packet was sent over comms
		/// </summary>
		public DateTime LastPacketSent { get { return DateTime.MinValue; } }

		/// <summary>
		/// Gets the last time a packet was received from comms
		/// </summary>
		public DateTime LastPacketReceived { get { return _position == null ? DateTime.MinValue : _position.Time; } }

		/// <summary>
		/// Fired whenever a packet is sent or received from the comms object
		/// </summary>
		public event CommsPacketSentOrReceived OnPacketSentOrRecieved;

		/// <summary>
		/// Announced when the comms connection is dropped due to lack of data, but the state has not changed.
		/// </summary>
		public event CommsDelegate OnCommsInterrupted;

		/// <summary>
		/// Announced when the comms connection is re-established after an interruption
		/// </summary>
		public event CommsDelegate OnCommsReconnected;
		#endregion
	}

	/// <summary>
	/// Applies request rates on the thread of its looper. Each message replaces any earlier
	/// registration for the listener.
	/// </summary>
	public class LocationHandler : Handler
	{
		private ILog _log          = LogManager.GetLogger(typeof(LocationHandler));

		private	bool		_isEmulator;

		public LocationHandlerGpsService Gps { get; set; }

		public LocationHandler()
		{
			// On these emulator product names only the "gps" provider is requested.
			if (Android.OS.Build.Product == "sdk_x86" || Android.OS.Build.Product == "sdk")
			{
				_isEmulator = true;
			}
		}

		public override void HandleMessage(Message msg)
		{
			// Removes the earlier registration first, so a rate change never leaves two requests
			// active for the same listener.
			Gps.Location.RemoveUpdates(Gps);

			var checkTime = msg.What;
			// Clamps to at least 2000 ms, for example a tracking rate of 1000 becomes 2000.
			if(checkTime < LocationHandlerGpsService.NextToCheckPoint)
			{
				checkTime = LocationHandlerGpsService.NextToCheckPoint;
			}

			if (checkTime != LocationHandlerGpsService.NoRequestPeriod)
			{
				_log.DebugFormat("Setting GPS request rate to {0}", checkTime);
				// A minimum distance of 0 means updates are limited by time only.
				Gps.Location.RequestLocationUpdates("gps", checkTime, 0, Gps);

				if (!_isEmulator)
				{
					Gps.Location.RequestLocationUpdates("network", checkTime, 0, Gps);
				}
			}
		}
	}
}
