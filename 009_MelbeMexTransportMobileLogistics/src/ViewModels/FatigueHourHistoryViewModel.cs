/*
 * Keeps a newest-first copy of the fatigue hours reported by the current logistics session's
 * fatigue model, and re-raises each change through OnFatigueHoursUpdated. It follows the same
 * lifecycle as the other fatigue view models: it attaches when logistics is Running at
 * construction or later becomes Running, and detaches on Terminated. On detach the hours list is
 * neither cleared nor re-announced, so the last hours stay until a new model reports.
 * RefreshFatigueHour asks the model to recompute its hours and records when that request was made.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MelbeMex.Transport.GenericProtocol.Fatigue;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Fatigue;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class FatigueHourHistoryViewModel : ViewModelBase
    {
        private readonly LogisticsViewModel _logisticsViewModel;
        /// <summary>
        /// Holds DateTime.MinValue until the first RefreshFatigueHour call, so a caller can tell a
        /// refresh has never been requested.
        /// </summary>
        public DateTime LastRefreshTime { get; private set; }
        public FatigueModel FatigueModel { get; private set; }
        public List<FatigueHour> FatigueHours { get; private set; }

        public FatigueHourHistoryViewModel()
        {
            LastRefreshTime = DateTime.MinValue;
            this.FatigueHours = new List<FatigueHour>();

            _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            _logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;
            // initialise
            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                _log.Debug("initialise Fatigue model");
                InitialiseFatigueModel(_logisticsViewModel.Logistics.FatigueModel as FatigueModel);
            }
        }

        private static readonly ILog _log = LogManager.GetLogger(typeof(FatigueHourHistoryViewModel));

        public event FatigueModel.DriverFatigueHourUpdated OnFatigueHoursUpdated;

        private void LogisticsViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            _log.DebugFormat("prop changed event {0}", args.PropertyName);
            if (args.PropertyName.Equals("CurrentLogisticsState"))
            {
                // new state for current logistics
                if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
                {
                    _log.Debug("initialise Fatigue model");
                    InitialiseFatigueModel(_logisticsViewModel.Logistics.FatigueModel as FatigueModel);
                }
                else if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Terminated)
                {
                    _log.Debug("initialise Fatigue model to null");
                    InitialiseFatigueModel(null);
                }
            }
        }

        private void InitialiseFatigueModel(FatigueModel model)
        {
            if (FatigueModel != null)
            {
                // Unsubscribing from the outgoing model keeps a replaced or terminated model from
                // updating this list.
                FatigueModel.OnDriverFatigueHourUpdated -= FatigueModel_OnFatigueHoursUpdated;
            }
            FatigueModel = model;
            if (FatigueModel != null)
            {
                FatigueModel.OnDriverFatigueHourUpdated += FatigueModel_OnFatigueHoursUpdated;
                // Seeds the list from hours the model already holds, so listeners get data before
                // the model's next event.
                FatigueModel_OnFatigueHoursUpdated(FatigueModel.FatigueHours);
            }
        }
        /// <summary>
        /// This call needs an attached model: FatigueModel is null before logistics reaches Running
        /// and after Terminated, and it is dereferenced here.
        /// </summary>
        internal void RefreshFatigueHour()
        {
            FatigueModel.RefreshFatigueHour();
            // The stamp is set only after the model call returns, so a throwing refresh leaves the
            // previous time in place; the value is local time.
            LastRefreshTime = DateTime.Now;
        }

        private void FatigueModel_OnFatigueHoursUpdated(List<FatigueHour> fatigueHours)
        {
            FatigueHours.Clear();
            if (fatigueHours != null && fatigueHours.Count > 0)
            {
                // The list is sorted by StartTime, newest first: hours starting 08:00, 10:00 and
                // 09:00 are stored as 10:00, 09:00, 08:00, and equal start times keep their
                // incoming order.
                FatigueHours.AddRange(fatigueHours.OrderByDescending(n => n.StartTime));
            }
            if (OnFatigueHoursUpdated != null)
            {
                // Listeners get the sorted local list rather than the model's unsorted one.
                OnFatigueHoursUpdated(FatigueHours);
            }
        }
    }
}
