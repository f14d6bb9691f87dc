/*
 * Presents the driver's points: the live score, today's deductions, the rules and a per-day
 * deductions history that can be moved back and forward by one day at a time. It attaches to the
 * DriverPointsModel of the running logistics service and follows LogisticsViewModel state changes
 * to swap or drop it. The model's events are mapped to named property-change notices:
 * "CurrentScore", "RuleBroken", "RulesChanged" and "HistoryChanged". The history date starts at
 * today whenever a model attaches or the driver changes.
 */
using System;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Data.DriverPoints;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class DriverPointsViewModel : ViewModelBase
    {
        private readonly LogisticsViewModel _logisticsViewModel;
        private DriverPointsModel _driverPointsModel;

        private DateTime _currentHistoryDate;
        private DriverDeductions _currentHistoryDeductions;

        public int CurrentScore
        {
            get
            {
                if (_driverPointsModel != null)
                {
                    return _driverPointsModel.CurrentScore;
                }
                return 0;
            }
        }

        /// <summary>
        /// Returns a new empty list when no model is attached, so callers can iterate without a
        /// null check.
        /// </summary>
        public System.Collections.Generic.List<RuleBreakData> CurrentDeductions
        {
            get
            {
                if (_driverPointsModel != null)
                {
                    return _driverPointsModel.CurrentDriver.CurrentDeductions.Deductions;
                }

                return new System.Collections.Generic.List<RuleBreakData>();
            }
        }

        public Rules CurrentRules
        {
            get
            {
                if (_driverPointsModel != null)
                {
                    return _driverPointsModel.CurrentRules;
                }
                return null;
            }
        }

        public DriverDeductions CurrentHistory
        {
            get { return _currentHistoryDeductions; }
        }

        public DateTime CurrentHistoryDate
        {
            get { return _currentHistoryDate; }
        }

        /// <summary>
        /// No lower limit; each call moves back one more day.
        /// </summary>
        public void PreviousDaysHistory()
        {
            _currentHistoryDate = _currentHistoryDate.AddDays(-1);
            UpdateCurrentHistoryDeductions();
        }

        /// <summary>
        /// Moving past today is refused with a status bar message, and the date stays where it was.
        /// </summary>
        public void NextDaysHistory()
        {
            var newDate = _currentHistoryDate.AddDays(1);
            if (newDate > DateTime.Today)
            {
                ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText("Can't search in the future", true);
                return;
            }
            _currentHistoryDate = newDate;
            UpdateCurrentHistoryDeductions();
        }

        public void TodaysHistory()
        {
            _currentHistoryDate = DateTime.Today;
            UpdateCurrentHistoryDeductions();
        }

        public DriverPointsViewModel()
        {
            _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            _logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;

            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                InitialiseDriverPointsModel(_logisticsViewModel.Logistics.DriverPoints as DriverPointsModel);
            }
        }

        /// <summary>
        /// Logs each property-change name received from LogisticsViewModel at debug level.
        /// </summary>
        private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(DriverPointsViewModel));

        void LogisticsViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            _log.DebugFormat("prop changed event {0}", args.PropertyName);
            if (args.PropertyName.Equals("CurrentLogisticsState"))
            {
                if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
                {
                    InitialiseDriverPointsModel(_logisticsViewModel.Logistics.DriverPoints as DriverPointsModel);
                }
                else if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.NotStarted)
                {
                    InitialiseDriverPointsModel(null);
                }
            }
        }

        /// <summary>
        /// Unsubscribes the old model's five handlers before swapping, so a replaced model's events
        /// stop reaching this view model. The history resets to today and is refilled only when a
        /// model is attached; with null the history stays null.
        /// </summary>
        private void InitialiseDriverPointsModel(DriverPointsModel model)
        {
            if (_driverPointsModel != null)
            {
                _driverPointsModel.OnDriverPointsChanged -= DpPointsChanged;
                _driverPointsModel.OnRuleBroken -= _driverPointsModel_OnRuleBroken;
                _driverPointsModel.OnDriverChanged -= _driverPointsModel_OnDriverChanged;
                _driverPointsModel.OnRulesChanged -= _driverPointsModel_OnRulesChanged;
                _driverPointsModel.OnHistoryUpdated -= _driverPointsModel_OnHistoryUpdated;
            }

            _driverPointsModel = model;
            _currentHistoryDate = DateTime.Today;
            _currentHistoryDeductions = null;

            if (_driverPointsModel != null)
            {
                _driverPointsModel.OnDriverPointsChanged += DpPointsChanged;
                _driverPointsModel.OnRuleBroken += _driverPointsModel_OnRuleBroken;
                _driverPointsModel.OnDriverChanged += _driverPointsModel_OnDriverChanged;
                _driverPointsModel.OnRulesChanged += _driverPointsModel_OnRulesChanged;
                _driverPointsModel.OnHistoryUpdated += _driverPointsModel_OnHistoryUpdated;

                UpdateCurrentHistoryDeductions();
            }
        }

        void _driverPointsModel_OnRuleBroken(DriverPointsHistory driver)
        {
            OnPropertyChanged("RuleBroken");

            // A new rule break only changes today's deductions, so a past day being viewed is left
            // as it is. The date is always today moved by whole days, so this equality check holds
            // on the current day.
            if (_currentHistoryDate == DateTime.Today)
            {
                UpdateCurrentHistoryDeductions();
            }
        }

        void DpPointsChanged(IDriverPoints model)
        {
            OnPropertyChanged("CurrentScore");
        }

        void _driverPointsModel_OnRulesChanged(Rules rules)
        {
            OnPropertyChanged("RulesChanged");
        }

        /// <summary>
        /// A different driver's history is unrelated, so the view jumps back to today before
        /// reloading.
        /// </summary>
        void _driverPointsModel_OnDriverChanged(DriverPointsHistory driver)
        {
            OnPropertyChanged("RuleBroken");
            _currentHistoryDate = DateTime.Today;
            UpdateCurrentHistoryDeductions();
        }

        void _driverPointsModel_OnHistoryUpdated(DriverPointsHistory driver)
        {
            UpdateCurrentHistoryDeductions();
        }

        /// <summary>
        /// Does nothing without a model; today reads live deductions, other days read the stored history.
        /// </summary>
        private void UpdateCurrentHistoryDeductions()
        {
            if (_driverPointsModel == null)
            {
                return;
            }

            if (_currentHistoryDate == DateTime.Today)
            {
                _currentHistoryDeductions = _driverPointsModel.CurrentDriver.CurrentDeductions;
            }
            else
            {
                _currentHistoryDeductions = _driverPointsModel.CurrentDriver.GetHistory(_currentHistoryDate);
            }

            // Raised on every refresh, even when the same deductions object is assigned again.
            OnPropertyChanged("HistoryChanged");
        }
    }
}
