/*
 * Keeps a copy of the driver fatigue breaches from whichever fatigue model the shared logistics
 * view model exposes, and passes updates on to its own listeners. The constructor resolves that
 * view model from the service container and subscribes to its property changes. If logistics is
 * already running, it attaches to the current model at once. After that, a switch to Running
 * attaches the current model and a switch to Idle detaches it. Each attach loads the model's
 * current breaches immediately.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using log4net;
using MelbeMex.Transport.GenericProtocol.Fatigue;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Fatigue;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class FatigueBreachesViewModel : ViewModelBase
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(FatigueBreachesViewModel));

        private readonly LogisticsViewModel _logisticsViewModel;
        public FatigueModel FatigueModel { get; private set; }

        /// <summary>
        /// Raised after DriverBreaches is refilled, passing that same list instance.
        /// </summary>
        public event FatigueModel.DriverBreachesUpdated OnFatigueBreachesUpdated;

        /// <summary>
        /// Stays null until a model is first attached; after that, one list instance is reused and
        /// refilled on each update.
        /// </summary>
        public List<DriverBreach> DriverBreaches { get; private set; }

        public FatigueBreachesViewModel()
        {
            _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            _logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;
            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                _log.Debug("initialise Fatigue model");
                // The as cast yields null when the logistics fatigue model is not a FatigueModel,
                // which only detaches.
                InitialiseFatigueModel(_logisticsViewModel.Logistics.FatigueModel as FatigueModel);
            }
        }

        private void LogisticsViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            _log.DebugFormat("prop changed event {0}", args.PropertyName);
            if (args.PropertyName.Equals("CurrentLogisticsState"))
            {
                // States other than Running and Idle leave the attached model as it is.
                if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
                {
                    _log.Debug("initialise Fatigue model");
                    InitialiseFatigueModel(_logisticsViewModel.Logistics.FatigueModel as FatigueModel);
                }
                else if(_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Idle)
                {
                    _log.Debug("initialise Fatigue model to null");
                    InitialiseFatigueModel(null);
                }
            }
        }

        /// <summary>
        /// Clears and refills in place, so null or empty input leaves an empty list, not null.
        /// </summary>
        private void FatigueModel_OnDriverBreachesUpdated(List<DriverBreach> breaches)
        {
            if (DriverBreaches == null)
            {
                DriverBreaches = new List<DriverBreach>();
            }
            DriverBreaches.Clear();
            if (breaches != null && breaches.Count > 0)
            {
                DriverBreaches.AddRange(breaches);
            }
            //dispatch event
            if (OnFatigueBreachesUpdated != null)
            {
                OnFatigueBreachesUpdated(DriverBreaches);
            }
        }

        /// <summary>
        /// Unsubscribes from the previous model first so a replaced model no longer pushes updates
        /// here; passing null detaches but keeps the last DriverBreaches contents.
        /// </summary>
        private void InitialiseFatigueModel(FatigueModel model)
        {
            //cleanup old
            if (FatigueModel != null)
            {
                FatigueModel.OnDriverBreachesUpdated -= FatigueModel_OnDriverBreachesUpdated;
            }

            //assign
            FatigueModel = model;

            //new?
            if (FatigueModel != null)
            {
                //take ownership of some events
                FatigueModel.OnDriverBreachesUpdated += FatigueModel_OnDriverBreachesUpdated;

                //load initial
                FatigueModel_OnDriverBreachesUpdated(FatigueModel.Breaches);
            }
        }
    }
}
