/*
 * Mirrors the live state of the logistics services (MCC comms, GPS, tracking, profile, M16, phone,
 * NEC and status model) into bindable properties for an about/status screen. It resolves the
 * shared LogisticsViewModel and rebuilds its service links whenever that view model reports a
 * CurrentLogisticsState change. Each rebuild first detaches every handler from the previously
 * captured services, then captures the new ones or nulls them, re-attaches, and seeds the
 * properties by calling the handlers directly with current or default values. Some properties are
 * snapshots written by handlers; others read the captured service on every get, so their handlers
 * only raise PropertyChanged. Several notifications use group names that are not property names,
 * so listeners must watch for those names.
 */
using MelbeMex.Sys.Comms;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using System;
using System.Net;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
	public class AboutViewModel : ViewModelBase
	{
		#region Fields

		/// <summary>
		/// Source of every service reference below; its PropertyChanged event drives each rebuild
		/// of the service links.
		/// </summary>
		readonly LogisticsViewModel _logisticsViewModel;

		/// <summary>
		/// Captured by InitialiseLogsitics and kept so that handlers can later be detached from the
		/// same instances they were attached to; all are null while Logistics is null.
		/// </summary>
		Services.Comms.InterfaceCommsService _mcc;
		IGpsService _gps;
		TrackingModel _tracking;
		CurrentProfileService _currentProfile;
		IM16Service _m16;
		IPhoneModel _phoneModel;

		/// <summary>
		/// Taken from the "Phone" service's Provider, and only while a phone model is present;
		/// otherwise null.
		/// </summary>
		MelbeMex.Services.Phone.IPhoneProvider _phoneProvider;

		Sys.IO.Nec.INECComs _nec;
		StatusModel _statusModel;
		#endregion

		#region Properties
		/// <summary>
		/// False when no profile is captured, and also before the first initialisation.
		/// </summary>
		public bool IsIapEnabled
		{
			get
			{
				if (_currentProfile == null)
					return false;

				return _currentProfile.IsAppEnabled(AppNames.IAP);
			}
		}

		/// <summary>
		/// The four profile-backed getters fall back to "Unknown" and are re-read on the single
		/// "ProfileChanged" notification rather than on their own names.
		/// </summary>
		public string ConfigName
		{
			get
			{
				if (_currentProfile == null)
					return "Unknown";

				return _currentProfile.ConfigName;
			}
		}

		public string ConfigVersion
		{
			get
			{
				if (_currentProfile == null)
					return "Unknown";
				return _currentProfile.ConfigVersion;
			}
		}

		public string VehicleDisplayName
		{
			get
			{
				if (_currentProfile == null)
					return "Unknown";
				return _currentProfile.VehicleDisplayName;
			}
		}

		/// <summary>
		/// Snapshot counts written by the MCC queue handlers; they are reset to 0 whenever no MCC
		/// service is captured.
		/// </summary>
		public int MccMessageQueueCount { get; private set; }
		public int SatMccMessageQueueCount { get; private set; }
		public int IridiumMessageQueueCount { get; private set; }

		/// <summary>
		/// DateTime.MinValue stands for "no packet" after a rebuild without an MCC service.
		/// </summary>
		public DateTime LastMccPacketSent { get; private set; }
		public DateTime LastMccPacketReceived { get; private set; }
		public DateTime LastMccPacketAck { get; private set; }

		public int MccKeepAliveSeconds { get; private set; }
		/// <summary>
		/// Read live from the MCC service on each get; no handler here raises a notification for
		/// it.
		/// </summary>
		public bool IsSatelliteModemUsed
		{
			get
			{
				if (_mcc == null)
					return false;
				return _mcc.IsSatelliteModemUsed;
			}
		}
		/// <summary>
		/// Whole seconds, produced by integer division of the millisecond rate, so 1500 ms shows as
		/// 1 and 999 ms as 0.
		/// </summary>
		public int GpsRateSeconds { get; private set; }
		public DateTime GPSFixTime { get; private set; }

		/// <summary>
		/// Null whenever tracking is not currently active, even when a rate is known.
		/// </summary>
		public int? TrackingRateSeconds { get; private set; }
		/// <summary>
		/// Reports only whether a tracking model was captured, not whether tracking is running.
		/// </summary>
		public bool HasTracking
		{
			get
			{
				if (_tracking == null)
					return false;

				return true;
			}
		}

		/// <summary>
		/// Formatted "major.minor"; reset to "0.0" on every rebuild and updated only when M16
		/// raises a version event.
		/// </summary>
		public string M16VersionNumber { get; private set; }

		/// <summary>
		/// The four inputs are always assigned together and announced under the single name
		/// "InputsChanged".
		/// </summary>
		public bool Input1 { get; private set; }
		public bool Input2 { get; private set; }
		public bool Input3 { get; private set; }
		public bool Input4 { get; private set; }

		public SatelliteStatusData SatelliteStatus { get; private set; }

		/// <summary>
		/// These four and M16QueueSize are all set from one comms update and announced as
		/// "M16CommsUpdate"; Received holds the last non-ack packet time.
		/// </summary>
		public DateTime LastM16PacketSent { get; private set; }
		public DateTime LastM16PacketReceived { get; private set; }
		public DateTime LastM16PacketAck { get; private set; }
		public M16PacketType LastM16PacketType { get; private set; }

		/// <summary>
		/// Queue size carried by the comms update, which is separate from IdpMessageQueueCount that
		/// comes from the M16 queue-size event.
		/// </summary>
		public int M16QueueSize { get; private set; }

		public int M16KeepAliveSeconds { get; private set; }
		public IPEndPoint ListenerAddress { get; private set; }

		public bool HasPhoneModel
		{
			get
			{
				if (_phoneModel == null)
					return false;
				return true;
			}
		}

		public bool GprsActive
		{
			get
			{
				if (_phoneModel == null)
					return false;
				return _phoneModel.GprsStatus;
			}
		}
		/// <summary>
		/// Null both when no phone model exists and when the model reports no signal, so the UI
		/// cannot tell these cases apart.
		/// </summary>
		public int? SignalStrength
		{
			get
			{
				if (_phoneModel == null || _phoneModel.HasSignal == false)
					return null;
				return _phoneModel.SignalStrength;
			}
		}
		/// <summary>
		/// 0 means no phone model is captured.
		/// </summary>
		public int SimCardSlot
		{
			get
			{
				if (_phoneModel == null)
					return 0;
				return _phoneModel.SimCardSlot;
			}
		}
		public string PhoneNetwork
		{
			get
			{
				if (_phoneProvider == null)
					return string.Empty;
				return _phoneProvider.Network;
			}
		}
		/// <summary>
		/// Idle is reported when no provider is available.
		/// </summary>
		public MelbeMex.Services.Phone.PhoneStateEnum PhoneState
		{
			get
			{
				if (_phoneProvider == null)
					return MelbeMex.Services.Phone.PhoneStateEnum.Idle;
				return _phoneProvider.PhoneState;
			}
		}
		public string ImeiNumber
		{
			get
			{
				if (_phoneProvider == null)
					return string.Empty;
				return _phoneProvider.ImeiNumber;
			}
		}

		/// <summary>
		/// Last operational status parsed from an NEC packet; rebuilding the service links does not
		/// clear it.
		/// </summary>
		public CE_OpertionalStatus OpertionalStatus { get; private set; }

		/// <summary>
		/// Null when no status model was captured or when the logistics StatusModel is not the
		/// concrete StatusModel type; refreshed on "VersionNumbers".
		/// </summary>
		public CE_VersionSerialNumber VersionInfo
		{
			get
			{
				if (_statusModel == null)
					return null;
				return _statusModel.VersionSerialNumber;
			}
		}
		public CE_IMS_VERSION ImsVersion
		{
			get
			{
				if (_statusModel == null)
					return null;
				return _statusModel.ImsVersion;
			}
		}

		public int IdpMessageQueueCount { get; private set; }

		/// <summary>
		/// Read live from the M16 service, unlike the LastM16Packet snapshots; listeners are told
		/// to re-read on "M16PacketSentOrRecieved".
		/// </summary>
		public DateTime LastIdpPacketSent
		{
			get
			{
				if (_m16 == null)
					return DateTime.MinValue;
				return _m16.LastPacketSent;
			}
		}
		public DateTime LastIdpPacketReceived
		{
			get
			{
				if (_m16 == null)
					return DateTime.MinValue;
				return _m16.LastPacketReceived;
			}
		}

		/// <summary>
		/// The NEC object is cast to ICommsService to reach its packet times; refreshed on
		/// "NecPacketSentOrRecieved".
		/// </summary>
		public DateTime LastNecPacketSent
		{
			get
			{
				if (_nec == null)
					return DateTime.MinValue;
				return ((ICommsService)_nec).LastPacketSent;
			}
		}

		public DateTime LastNecPacketReceived
		{
			get
			{
				if (_nec == null)
					return DateTime.MinValue;
				return ((ICommsService)_nec).LastPacketReceived;
			}
		}

		#endregion

		#region Constructor
		/// <summary>
		/// Subscribes before checking the state so that a change arriving later is still seen; when
		/// logistics is not yet running, the first rebuild waits for that change.
		/// </summary>
		public AboutViewModel()
		{
			_logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
			_logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;

			if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
				InitialiseLogsitics();
		}

		#region Event Handlers

		/// <summary>
		/// Any change of CurrentLogisticsState, to whatever value, triggers a full rebuild; when
		/// Logistics is null the rebuild resets everything to defaults.
		/// </summary>
		private void LogisticsViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
		{
			if (args.PropertyName.Equals("CurrentLogisticsState"))
				InitialiseLogsitics();
		}

		/// <summary>
		/// Detaching must come before the fields are reassigned, otherwise the old services would
		/// keep calling into this view model, and recapturing the same instances would subscribe
		/// them twice.
		/// </summary>
		private void InitialiseLogsitics()
		{
			if (_mcc != null)
			{
				_mcc.OnQueueSizeChanged -= MessageQueueChanged;
				_mcc.OnQueueSatelliteSizeChanged -= SatMessageQueueChanged;
				_mcc.OnQueueSatelliteIridiumSizeChanged -= IridiumQueueChanged;
				_mcc.OnPacketSent -= MccPacketSent;
				_mcc.OnPacketReceived -= MccPacketReceived;
				_mcc.OnAckReceived -= MccPacketAck;
				_mcc.DataHandler.OnKeepAliveSecondsChanged -= MccKeepAliveChanged;
			}

			if (_gps != null)
			{
				_gps.UpdateRateChanged -= GpsRateChanged;
				_gps.LocationChanged -= Gps_LocationChanged;
			}

			if (_tracking != null)
			{
				_tracking.TrackingRateChanged -= TrackingChanged;
			}
			if (_currentProfile != null)
			{
				_currentProfile.OnProfileConfigChanged -= ProfileChanged;
			}

			if (_m16 != null)
			{
				_m16.OnListenerAddress -= M16_OnListenerAddress;
				_m16.OnM16CommsUpdate -= M16_OnM16CommsUpdate;
				_m16.OnKeepAliveChanged -= M16_OnKeepAliveChanged;
				_m16.OnM16VersionNumber -= M16_OnM16VersionNumber;
				_m16.OnInputStatusChanged -= M16_OnInputStatusChanged;
				_m16.OnPacketSentOrRecieved -= M16_OnPacketSentOrRecieved;
				_m16.OnQueueSizeChanged -= M16_OnQueueSizeChanged;
				_m16.OnSatellilteStateChange -= M16_OnSatellilteStateChange;
			}

			if (_phoneModel != null)
			{
				_phoneModel.OnSimCardChanged -= PhoneModel_OnSimCardChanged;
				_phoneModel.OnSignalStrengthChanged -= PhoneModel_OnSignalStrengthChanged;
				// Connection changes share the signal handler because SignalStrength depends on
				// HasSignal as well as on the strength value.
				_phoneModel.OnSignalConnectionChanged -= PhoneModel_OnSignalStrengthChanged;
				_phoneModel.OnGprsActiveChanged -= PhoneModel_OnGprsActiveChanged;
			}

			if (_phoneProvider != null)
			{
				_phoneProvider.NetworkChanged -= PhoneProvider_NetworkChanged;
				_phoneProvider.PhoneStateChanged -= PhoneProvider_PhoneStateChanged;
				_phoneProvider.ImeiNumberUpdated -= PhoneProvider_ImeiNumberUpdated;
			}

			if (_nec != null)
			{
				_nec.PacketReceived -= NEC_PacketReceived;
				((ICommsService)_nec).OnPacketSentOrRecieved -= Nec_OnPacketSentOrRecieved;
			}

			if (_statusModel != null)
			{
				_statusModel.OnVersionNumbersUpdated -= StatusModel_OnVersionNumbersUpdated;
			}

			if (_logisticsViewModel.Logistics != null)
			{
				_mcc = _logisticsViewModel.Logistics.Mcc;
				_gps = _logisticsViewModel.Logistics.Gps;
				_tracking = _logisticsViewModel.Logistics.Tracking;
				_currentProfile = _logisticsViewModel.Logistics.CurrentProfile;
				_m16 = _logisticsViewModel.Logistics.M16;
				_phoneModel = _logisticsViewModel.Logistics.PhoneModel;
				_nec = _logisticsViewModel.Logistics.NEC;
				// The as-cast leaves _statusModel null when the model is of another type, which
				// disables the version getters and their subscription.
				_statusModel = _logisticsViewModel.Logistics.StatusModel as StatusModel;
			}
			else
			{
				_mcc = null;
				_gps = null;
				_tracking = null;
				_currentProfile = null;
				_m16 = null;
				_phoneModel = null;
				_nec = null;
				_statusModel = null;
			}

			// Attach first, then seed by calling the handlers directly; the packet type is passed
			// as UnknownPacket because the handlers ignore it.
			if (_mcc != null)
			{
				_mcc.OnQueueSizeChanged += MessageQueueChanged;
				_mcc.OnQueueSatelliteSizeChanged += SatMessageQueueChanged;
				_mcc.OnQueueSatelliteIridiumSizeChanged += IridiumQueueChanged;
				_mcc.OnPacketSent += MccPacketSent;
				_mcc.OnPacketReceived += MccPacketReceived;
				_mcc.OnAckReceived += MccPacketAck;
				_mcc.DataHandler.OnKeepAliveSecondsChanged += MccKeepAliveChanged;

				MessageQueueChanged(_mcc.PacketCount);
				SatMessageQueueChanged(_mcc.SatPacketCount);
				IridiumQueueChanged(_mcc.IridiumCount);
				MccPacketSent(_mcc.LastPacketSent, MCCPacketType.UnknownPacket);
				MccPacketAck(_mcc.LastPacketAck);
				MccPacketReceived(_mcc.LastPacketReceived, MCCPacketType.UnknownPacket);
				MccKeepAliveChanged(_mcc.DataHandler.KeepAliveSeconds);
			}
			else
			{
				// Without MCC, the snapshots are forced to zero or MinValue so that values from an
				// earlier session are not shown.
				MessageQueueChanged(0);
				SatMessageQueueChanged(0);
				IridiumQueueChanged(0);
				MccPacketSent(DateTime.MinValue, MCCPacketType.UnknownPacket);
				MccPacketAck(DateTime.MinValue);
				MccPacketReceived(DateTime.MinValue, MCCPacketType.UnknownPacket);
				MccKeepAliveChanged(0);
			}

			if (_gps != null)
			{
				_gps.UpdateRateChanged += GpsRateChanged;
				_gps.LocationChanged += Gps_LocationChanged;

				// UpdateRate is passed in milliseconds; GpsRateChanged converts it to seconds.
				GpsRateChanged(_gps.UpdateRate);
				Gps_LocationChanged(_gps.LastLocation);

			}
			else
			{
				GpsRateChanged(0);
				Gps_LocationChanged(null);
			}

			if (_tracking != null)
			{
				_tracking.TrackingRateChanged += TrackingChanged;
				// TrackingChanged reads _tracking itself, so the field must already be assigned
				// before this seed call.
				TrackingChanged(_tracking.UpdateRate);
			}
			else
			{
				// With _tracking null, this call sets TrackingRateSeconds to null; the 0 is not
				// used.
				TrackingChanged(0);
			}

			// There is no else branch; the profile getters return "Unknown" on their own, and
			// "Initialised" below tells listeners to re-read.
			if (_currentProfile != null)
			{
				_currentProfile.OnProfileConfigChanged += ProfileChanged;
				ProfileChanged();
			}

			// M16 snapshots are reset unconditionally; afterwards only satellite status and queue
			// size are re-read from the service, so version, inputs, comms times, keep-alive and
			// listener address stay at their defaults until M16 raises events.
			M16_OnM16VersionNumber(0, 0);
			M16_OnInputStatusChanged(false, false, false, false);
			M16_OnM16CommsUpdate(DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, M16PacketType.NONE, 0);
			M16_OnKeepAliveChanged(0);
			M16_OnListenerAddress(null);
			M16_OnSatellilteStateChange(null);
			M16_OnQueueSizeChanged(0);

			if (_m16 != null)
			{
				_m16.OnListenerAddress += M16_OnListenerAddress;
				_m16.OnM16CommsUpdate += M16_OnM16CommsUpdate;
				_m16.OnKeepAliveChanged += M16_OnKeepAliveChanged;
				_m16.OnM16VersionNumber += M16_OnM16VersionNumber;
				_m16.OnInputStatusChanged += M16_OnInputStatusChanged;
				_m16.OnPacketSentOrRecieved += M16_OnPacketSentOrRecieved;
				_m16.OnQueueSizeChanged += M16_OnQueueSizeChanged;
				_m16.OnSatellilteStateChange += M16_OnSatellilteStateChange;

				M16_OnSatellilteStateChange(_m16.GetSatelliteStatusData);
				M16_OnQueueSizeChanged(_m16.CurrentQueueSize);
			}

			// The provider is cleared on every rebuild and is reacquired only when a phone model
			// exists and "Phone" resolves as an IPhoneService.
			_phoneProvider = null;

			if (_phoneModel != null)
			{
				_phoneModel.OnSimCardChanged += PhoneModel_OnSimCardChanged;
				_phoneModel.OnSignalStrengthChanged += PhoneModel_OnSignalStrengthChanged;
				_phoneModel.OnSignalConnectionChanged += PhoneModel_OnSignalStrengthChanged;
				_phoneModel.OnGprsActiveChanged += PhoneModel_OnGprsActiveChanged;

				var phone = Sys.Services.ServicesList.Instance["Phone"] as MelbeMex.Services.Phone.IPhoneService;
				if (phone != null)
				{
					_phoneProvider = phone.Provider;
					_phoneProvider.NetworkChanged += PhoneProvider_NetworkChanged;
					_phoneProvider.PhoneStateChanged += PhoneProvider_PhoneStateChanged;
					_phoneProvider.ImeiNumberUpdated += PhoneProvider_ImeiNumberUpdated;
				}
			}

			// These seed notifications fire even when the arguments are null, because the matching
			// getters handle null themselves.
			PhoneModel_OnSimCardChanged(_phoneModel);
			PhoneModel_OnSignalStrengthChanged(_phoneModel);
			PhoneModel_OnGprsActiveChanged(_phoneModel);

			PhoneProvider_NetworkChanged(_phoneProvider);
			PhoneProvider_PhoneStateChanged(_phoneProvider);
			PhoneProvider_ImeiNumberUpdated(_phoneProvider);

			// NEC has no seeding step, so OpertionalStatus stays as it was until the next
			// operational-status packet arrives.
			if (_nec != null)
			{
				_nec.PacketReceived += NEC_PacketReceived;
				((ICommsService)_nec).OnPacketSentOrRecieved += Nec_OnPacketSentOrRecieved;
			}

			if (_statusModel != null)
			{
				_statusModel.OnVersionNumbersUpdated += StatusModel_OnVersionNumbersUpdated;
			}

			// Signals that the whole set of service links was rebuilt, so a view can refresh every
			// property at once.
			OnPropertyChanged("Initialised");
		}

		private void MessageQueueChanged(int size)
		{
			MccMessageQueueCount = size;
			OnPropertyChanged("MccMessageQueueCount");
		}

		private void SatMessageQueueChanged(int size)
		{
			SatMccMessageQueueCount = size;
			OnPropertyChanged("SatMccMessageQueueCount");
		}

		private void IridiumQueueChanged(int size)
		{
			IridiumMessageQueueCount = size;
			OnPropertyChanged("IridiumMessageQueueCount");
		}

		private void MccPacketReceived(DateTime time, MCCPacketType packetType)
		{
			LastMccPacketReceived = time;
			OnPropertyChanged("LastMccPacketReceived");
		}

		private void MccPacketAck(DateTime time)
		{
			LastMccPacketAck = time;
			OnPropertyChanged("LastMccPacketAck");
		}

		private void MccPacketSent(DateTime time, MCCPacketType packetType)
		{
			LastMccPacketSent = time;
			OnPropertyChanged("LastMccPacketSent");
		}

		private void MccKeepAliveChanged(int seconds)
		{
			MccKeepAliveSeconds = seconds;
			OnPropertyChanged("MccKeepAliveSeconds");
		}

		private void GpsRateChanged(int rate)
		{
			// Integer division truncates toward zero, so 2500 ms becomes 2.
			GpsRateSeconds = rate / 1000;
			OnPropertyChanged("GpsRateSeconds");
		}

		private void Gps_LocationChanged(Data.GpsLocation location)
		{
			// MinValue marks "no fix" when no location is available.
			GPSFixTime = location != null ? location.Time : DateTime.MinValue;
			OnPropertyChanged("GPSFixTime");
		}

		private void TrackingChanged(int rate)
		{
			// The incoming rate is dropped whenever tracking is not active, so for example 5000 ms
			// gives null rather than 5.
			if (_tracking != null && _tracking.CurrentlyTracking)
				TrackingRateSeconds = rate / 1000;
			else
				TrackingRateSeconds = null;
			OnPropertyChanged("TrackingRateSeconds");
		}

		/// <summary>
		/// Raises one group notification for IsIapEnabled and the other profile getters, which read
		/// the profile live.
		/// </summary>
		private void ProfileChanged()
		{
			OnPropertyChanged("ProfileChanged");
		}

		private void M16_OnM16VersionNumber(int major, int minor)
		{
			M16VersionNumber = string.Format("{0}.{1}", major, minor);
			OnPropertyChanged("M16VersionNumber");
		}

		/// <summary>
		/// Inputs are set individually but reported once, so a view never sees a partial update.
		/// </summary>
		private void M16_OnInputStatusChanged(bool input1, bool input2, bool input3, bool input4)
		{
			Input1 = input1;
			Input2 = input2;
			Input3 = input3;
			Input4 = input4;
			OnPropertyChanged("InputsChanged");
		}

		private void M16_OnSatellilteStateChange(SatelliteStatusData status)
		{
			SatelliteStatus = status;
			OnPropertyChanged("SatelliteStatus");
		}

		/// <summary>
		/// The non-ack receipt time is stored as LastM16PacketReceived, while the ack time is kept
		/// separately in LastM16PacketAck.
		/// </summary>
		private void M16_OnM16CommsUpdate(DateTime lastPacketSent, DateTime lastAckReceived, DateTime lastNonAckReceived, M16PacketType lastPacketType, int queueSize)
		{
			LastM16PacketSent = lastPacketSent;
			LastM16PacketAck = lastAckReceived;
			LastM16PacketReceived = lastNonAckReceived;
			LastM16PacketType = lastPacketType;
			M16QueueSize = queueSize;
			OnPropertyChanged("M16CommsUpdate");
		}

		private void M16_OnKeepAliveChanged(int seconds)
		{
			M16KeepAliveSeconds = seconds;
			OnPropertyChanged("M16KeepAliveSeconds");
		}

		private void M16_OnListenerAddress(IPEndPoint address)
		{
			ListenerAddress = address;
			OnPropertyChanged("ListenerAddress");
		}

		/// <summary>
		/// The sent flag is ignored; the notification only prompts a re-read of the live Idp packet
		/// times.
		/// </summary>
		private void M16_OnPacketSentOrRecieved(bool sent)
		{
			OnPropertyChanged("M16PacketSentOrRecieved");
		}

		private void M16_OnQueueSizeChanged(int size)
		{
			IdpMessageQueueCount = size;
			OnPropertyChanged("IdpMessageQueueCount");
		}

		/// <summary>
		/// The phone-model and provider handlers only raise notifications, because the matching
		/// getters read the model or provider on each access.
		/// </summary>
		private void PhoneModel_OnGprsActiveChanged(IPhoneModel phoneModel)
		{
			OnPropertyChanged("GprsActive");
		}

		private void PhoneModel_OnSignalStrengthChanged(IPhoneModel phoneModel)
		{
			OnPropertyChanged("SignalStrength");
		}

		private void PhoneModel_OnSimCardChanged(IPhoneModel phoneModel)
		{
			OnPropertyChanged("SimCardSlot");
		}

		private void PhoneProvider_NetworkChanged(MelbeMex.Services.Phone.IPhoneProvider phone)
		{
			OnPropertyChanged("PhoneNetwork");
		}

		private void PhoneProvider_PhoneStateChanged(MelbeMex.Services.Phone.IPhoneProvider phone)
		{
			OnPropertyChanged("PhoneState");
		}

		private void PhoneProvider_ImeiNumberUpdated(MelbeMex.Services.Phone.IPhoneProvider phone)
		{
			OnPropertyChanged("ImeiNumber");
		}

		/// <summary>
		/// Only non-CDMA-initiated "other" messages are inspected; the first payload byte selects
		/// the type, and only operational status is parsed. Other packets are ignored and handled
		/// is left unchanged.
		/// </summary>
		private void NEC_PacketReceived(Sys.IO.Nec.NECPacket necPacket, ref bool handled)
		{
			if (necPacket.MessageType == Sys.IO.Nec.MessageType.OtherMessage_NonCDMAInitiated_16)
			{
				var asmType = necPacket.Payload[0];
				switch (asmType)
				{
					case (byte)NECPayloadTypes.FEC_OPERNATIONAL_STATUS:
						{
							var packet = new CE_OpertionalStatus();
							// Parse is given the whole payload, including the leading type byte.
							packet.Parse(necPacket.Payload);
							ProcessOperationalStatus(packet);
						}
						break;
				}
			}
		}

		private void ProcessOperationalStatus(CE_OpertionalStatus payload)
		{
			OpertionalStatus = payload;
			OnPropertyChanged("OpertionalStatus");
		}

		/// <summary>
		/// The direction flag is unused; listeners re-read both NEC packet times.
		/// </summary>
		private void Nec_OnPacketSentOrRecieved(bool sent)
		{
			OnPropertyChanged("NecPacketSentOrRecieved");
		}

		/// <summary>
		/// One notification covers both VersionInfo and ImsVersion.
		/// </summary>
		private void StatusModel_OnVersionNumbersUpdated(StatusModel model)
		{
			OnPropertyChanged("VersionNumbers");
		}

		#endregion

		#endregion
	}
}
