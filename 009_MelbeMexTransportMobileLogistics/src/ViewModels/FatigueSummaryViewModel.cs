/*
 * Holds the latest fatigue summary from the current logistics session's fatigue model and
 * republishes each new one through OnFatigueSummaryUpdated. The constructor and state handler
 * attach the model when logistics is Running and detach it on Terminated. Detaching leaves the
 * last FatigueSummary in place and raises no event. RefreshFatigueSummary asks the attached model
 * to refresh and stamps _lastRefreshTime, after which the summary arrives through the model's
 * event.
 */
using System;
using System.ComponentModel;
using MelbeMex.Transport.GenericProtocol.Fatigue;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Fatigue;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class FatigueSummaryViewModel : ViewModelBase
    {
        private readonly LogisticsViewModel _logisticsViewModel;
        /// <summary>
        /// Despite the underscore this is a public property; it holds DateTime.MinValue until the
        /// first refresh.
        /// </summary>
        public DateTime _lastRefreshTime { get; private set; }
        public FatigueModel FatigueModel { get; private set; }
        public FatigueSummary FatigueSummary { get; private set; }

        public FatigueSummaryViewModel()
        {
            _lastRefreshTime = DateTime.MinValue;

            _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            _logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;
            // initialise
            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                _log.Debug("initialise Fatigue model");
                InitialiseFatigueModel(_logisticsViewModel.Logistics.FatigueModel as FatigueModel);
            }
        }

        private static readonly ILog _log = LogManager.GetLogger(typeof(FatigueSummaryViewModel));

        public event FatigueModel.DriverFatigueSummaryUpdated OnFatigueSummaryUpdated;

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
                // Unsubscribing from the old model prevents a replaced model from overwriting the
                // summary, and prevents a duplicate handler when the same model is set again.
                FatigueModel.OnDriverFatigueSummaryUpdated -= FatigueModel_OnDriverFatigueSummaryUpdated;
            }
            FatigueModel = model;
            if (FatigueModel != null)
            {
                FatigueModel.OnDriverFatigueSummaryUpdated += FatigueModel_OnDriverFatigueSummaryUpdated;
                // Pushes whatever summary the model holds now, so the view model and its listeners
                // are current without waiting for an event.
                FatigueModel_OnDriverFatigueSummaryUpdated(FatigueModel.FatigueSummary);
            }
        }
        /// <summary>
        /// This needs an attached model, since FatigueModel is null before Running and after
        /// Terminated. The time is stamped only if the model call returns.
        /// </summary>
        internal void RefreshFatigueSummary()
        {
            FatigueModel.RefreshFatigueSummary();
            _lastRefreshTime = DateTime.Now;
        }
        private void FatigueModel_OnDriverFatigueSummaryUpdated(FatigueSummary fatigueSummary)
        {
            // Unlike the list-based fatigue views, this replaces the reference, and the event
            // passes the same object the model supplied.
            FatigueSummary = fatigueSummary;
            if (OnFatigueSummaryUpdated != null)
            {
                OnFatigueSummaryUpdated(fatigueSummary);
            }
        }
    }
}
