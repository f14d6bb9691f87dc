/*
 * Tracks at most one running vehicle usage for the view. StartUsage records the usage and its
 * start time, reports the start to MCC and stores it in JobsModel.CurrentUsage. It then starts a
 * one-second timer that refreshes the elapsed text, and listens to GPS to toggle a speed warning.
 * EndUsage reverses each of these steps. Models are taken from the logistics view-model only while
 * logistics is Running, and InitialiseModel re-wires their handlers on every state change.
 * LoadCurrentUsage restores a usage that was still running in JobsModel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Timers;
using Android.Locations;
using Android.OS;
using log4net;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Fatigue;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    /// <summary>
    /// View-model for displaying vehicle usages
    /// </summary>
    public class VehicleUsageViewModel : ViewModelBase
    {
        private log4net.ILog _log = LogManager.GetLogger(typeof(VehicleUsageViewModel));

        /// <summary>
        /// Resolved once in the constructor; it is the source of every other model field.
        /// </summary>
        private readonly LogisticsViewModel _logisticsViewModel;
        /// <summary>
        /// Set by InitialiseModel only while logistics is Running, otherwise null.
        /// </summary>
        private JobsModel _jobsModel;
        private FatigueModel _fatigueModel;
        private IGpsService _gps;
        private LoginService _loginService;
        
        /// <summary>
        /// Speed in km/h at or above which the stop-vehicle warning shows.
        /// </summary>
        private const int SPEED_LIMIT = 20;
        /// <summary>
        /// Placeholders are the usage name and the elapsed time.
        /// </summary>
        private readonly string FINISH_TEXT = "{0} usage for {1}";
        private readonly string WARNING_TEXT = "Warning: Vehicle should be stopped when on {0}";
        /// <summary>
        /// Serialises StartUsage and EndUsage, so _currentUsage, _startTime and the timer change
        /// together.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Null when no usage is running; UsageStarted is derived from it.
        /// </summary>
        private IListItem _currentUsage;
        private DateTime _startTime;
        private Timer _timer;

        /// <summary>
        /// Null until a jobs model has been acquired.
        /// </summary>
        public List<IListItem> Usages
        {
            get
            {
                if (_jobsModel != null)
                {
                    return _jobsModel.VehicleUsages.ListItems;
                }
                return null;
            }
        }

        public bool UsageStarted
        {
            get
            {
                return (_currentUsage != null);
            }
        }

        public string CurrentUsageText { get; set; }

        public string WarningText { get; set; }

        public bool WarningTextVisible { get; set; }

        public bool IsOnBreak
        {
            get
            {
                if (_fatigueModel == null)
                {
                    return false;
                }
                return _fatigueModel.IsOnBreak;
            }
        }

        /// <summary>
        /// Null when no usage is running or the usage is not a VehicleUsageItem.
        /// </summary>
        public FatigueWorkType? FatigueWorkType =>
            ((_currentUsage as VehicleUsageItem)?.FatigueWorkType);

        public VehicleUsageViewModel()
        {
            _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            // Subscribing first ensures a later change to Running still initialises the models.
            _logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;
            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                InitialiseModel();
            }
        }

        /// <summary>
        /// Start usage timer.
        /// </summary>
        /// <param name="usage"></param>
        public void StartUsage(IListItem usage)
        {
            // While on a fatigue break, starting a usage is silently ignored.
            if(IsOnBreak)
            {
                return;
            }

            // Only driving, work and rest-break PND usages are refused while the ignition is on
            // and the vehicle is above the start-break speed; other types start regardless.
            var usageItem = usage as VehicleUsageItem;
            if (usageItem.FatigueWorkType == MelbeMex.Transport.GenericProtocol.FatigueWorkType.DrivingFatigueWorkType
                || usageItem.FatigueWorkType == MelbeMex.Transport.GenericProtocol.FatigueWorkType.WorkFatigueWorkType
                || usageItem.FatigueWorkType == MelbeMex.Transport.GenericProtocol.FatigueWorkType.RestBreakPndFatigueWorkType)
            {
                if (_fatigueModel.IgnitionOn && _fatigueModel.IsVehicleAboveStartBreakSpeedLimit)
                {
                    ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText("Cannot start vehicle usage. Please stop vehicle.", true);
                    return;
                }
            }
            lock (_lock)
            {
                _currentUsage = usage;
                _startTime = DateTime.Now;
                // The report carries the usage list version and the item id.
                _logisticsViewModel.Logistics.Mcc.DataHandler.SendVehicleUsageReport(true,
                                                                                     _jobsModel.VehicleUsages.Id.Version,
                                                                                     _currentUsage.ItemId);
                // Persisting the item key and start time lets LoadCurrentUsage restore this usage
                // later.
                _jobsModel.CurrentUsage = new VehicleUsageData
                    {
                        UsageItemUniqueKey = _currentUsage.UniqueKey,
                        UsageStartTime = _startTime
                    };

                SetupUsage();
                ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText("Vehicle Usage Started", true);
                OnPropertyChanged("UsageStarted");
            }
        }

        /// <summary>
        /// Stop the current timer
        /// </summary>
        public void EndUsage(bool forced)
        {
            lock (_lock)
            {
                // Listeners are notified before the end report is sent and the state is cleared.
                OnPropertyChanged("StoppingVehicleUsage");
                _logisticsViewModel.Logistics.Mcc.DataHandler.SendVehicleUsageReport(false,
                                                                                     _jobsModel.VehicleUsages.Id.Version,
                                                                                     _currentUsage.ItemId);

                // Each of StartUsage's steps is undone: the GPS handler is detached, the persisted
                // usage cleared, the warning hidden and the timer stopped and disposed.
                _gps.LocationChanged -= _gps_LocationChanged;
                _jobsModel.CurrentUsage = null;
                WarningTextVisible = false;
                _currentUsage = null;
                _timer.Stop();
                _timer.Dispose();
                ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText("Vehicle Usage End", true);
                OnPropertyChanged("UsageStarted");
            }
        }

        private void LogisticsViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            _log.DebugFormat("prop changed event {0}", args.PropertyName);
            // Both Running and Unknown call InitialiseModel; that method acquires models only when
            // Running, so Unknown ends up clearing them.
            if (args.PropertyName.Equals("CurrentLogisticsState"))
            {
                if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running
                    || _logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Unknown)
                {
                    InitialiseModel();
                }
            }
        }

        private void InitialiseModel()
        {
            // Handlers are detached from the previous models first, so repeated calls never
            // double-subscribe.
            if (_jobsModel != null)
            {
                _jobsModel.OnVehicleUsageChanged -= OnUsagesChanged;
                OnUsagesChanged(_jobsModel);
            }

            if (_fatigueModel != null)
            {
                _fatigueModel.PropertyChanged -= FatigueModel_PropertyChanged;
            }
            if (_loginService != null)
            {
                _loginService.OnLoginStatusChanged -= LoginService_OnLoginStatusChanged;
            }
            if (_gps != null)
            {
                _gps.LocationChanged -= _gps_LocationChanged;
            }

            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                _jobsModel = _logisticsViewModel.Logistics.JobsModel as JobsModel;                
                _gps = _logisticsViewModel.Logistics.Gps;
                _fatigueModel = _logisticsViewModel.Logistics.FatigueModel as FatigueModel;
                // Looked up by name; a lookup that is not a LoginService yields null, and then no
                // login handler is attached.
                _loginService = ServicesList.Instance["LoginService"] as LoginService;
            }
            else
            {
                _jobsModel = null;
                _gps = null;
                _fatigueModel = null;
                _loginService = null;
            }

            if (_jobsModel != null)
            {
                _jobsModel.OnVehicleUsageChanged += OnUsagesChanged;
                // The view is notified at once so it shows the new model's usages.
                OnUsagesChanged(_jobsModel);

                // Restores any usage that JobsModel still holds as running.
                LoadCurrentUsage();
            }

            if (_fatigueModel != null)
            {
                _fatigueModel.PropertyChanged += FatigueModel_PropertyChanged;
            }
            if (_loginService != null)
            {
                _loginService.OnLoginStatusChanged += LoginService_OnLoginStatusChanged;
            }
        }

        private void LoginService_OnLoginStatusChanged(string providerName, LoginResult result)
        {
			// Only a successful status change of the MCC provider to a state other than logged-in
			// ends a running usage.
			if (providerName.Equals ("MccLoginProvider") &&
					result.IsStatusChangeSuccessful && result.Status != LoginStatus.LoggedIn) {
				if (UsageStarted) {
					EndUsage (true);
				}
            }
        }

        /// <summary>
        /// Handle fatigue model property changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FatigueModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the break state is relayed to the view.
            if (e.PropertyName == "IsOnBreak")
            {
                OnPropertyChanged("IsOnBreak");
            }
        }

        /// <summary>
        /// Notify view of new usages
        /// </summary>
        /// <param name="jobsModel"></param>
        private void OnUsagesChanged(JobsModel jobsModel)
        {
            // Tells the view the usage list changed.
            OnPropertyChanged("VehicleUsages");
        }

        /// <summary>
        /// Handle location changes from the gps service
        /// </summary>
        /// <param name="location"></param>
        private void _gps_LocationChanged(GpsLocation location)
        {

            // Notifications fire only when the visibility flips. At 25 km/h the warning shows; it
            // stays shown until a reading drops below 20 km/h.
            if (location.SpeedAsKmh >= SPEED_LIMIT && !WarningTextVisible)
            {
                WarningTextVisible = true;
                OnPropertyChanged("WarningTextVisible");
            }
            else if (location.SpeedAsKmh < SPEED_LIMIT && WarningTextVisible)
            {
                WarningTextVisible = false;
                OnPropertyChanged("WarningTextVisible");
            }
        }

        /// <summary>
        /// Update the elapsed timer label
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpdateTimerLabel(object sender, ElapsedEventArgs e)
        {
            // Elapsed time is measured from _startTime, so a restored usage continues from its
            // original start.
            var elapsed = (DateTime.Now - _startTime).ToShortString();

            CurrentUsageText = string.Format(FINISH_TEXT, _currentUsage.Name, elapsed);
            OnPropertyChanged("CurrentUsageText");
        }

        /// <summary>
        /// This method initialise the View.
        /// </summary>
        private void SetupUsage()
        {
            WarningText = string.Format(WARNING_TEXT, _currentUsage.Name);
            // The warning text is prepared but stays hidden until GPS reports speed at the limit.
            WarningTextVisible = false;

            if (_gps != null)
            {
                _gps.LocationChanged += _gps_LocationChanged;
            }
            // Called once now so the label is filled before the first tick, one second later.
            UpdateTimerLabel(null, null);
            _timer = new Timer { Interval = 1000 };
            _timer.Elapsed += UpdateTimerLabel;
            _timer.Start();

        }

        private void LoadCurrentUsage()
        {
            // Any previous timer is disposed because SetupUsage creates a new one.
            _timer?.Dispose();
            if (_jobsModel.CurrentUsage == null)
            {
                _currentUsage = null;
                return;
            }

            // The stored usage is matched by UniqueKey. If the key is no longer in the list, no
            // usage resumes, even though JobsModel still holds it.
            _currentUsage =
                _jobsModel.VehicleUsages.ListItems.Find(
                    i => i.UniqueKey == _jobsModel.CurrentUsage.UsageItemUniqueKey);
            if (_currentUsage == null)
            {
                return;
            }
            _startTime = _jobsModel.CurrentUsage.UsageStartTime;
            SetupUsage();
        }
    }
}
