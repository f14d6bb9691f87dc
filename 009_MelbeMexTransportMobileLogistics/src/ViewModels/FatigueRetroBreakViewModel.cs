/*
 * Lets the driver declare a past stationary period after the fact, as either work or a break. It
 * tracks the session's fatigue model like the other fatigue view models, storing it on Running and
 * clearing it on Terminated, but it subscribes to none of the model's events. A caller first sets
 * CurrentStationaryPeriod, CurrentStartTime and CurrentEndTime, then calls DeclareRetroWork or
 * DeclareRetroBreak. Both go through Declare, which hands the time window and type to the fatigue
 * model and marks the stationary period as sent, saving it once.
 */
using System;
using System.ComponentModel;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Fatigue;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class FatigueRetroBreakViewModel : ViewModelBase
    {
        private readonly LogisticsViewModel _logisticsViewModel;
        /// <summary>
        /// These private auto-properties back the public ones; writing them directly skips the
        /// change notification.
        /// </summary>
        private DateTime _currentStartTime { get; set; }
        private DateTime _currentEndTime { get; set; }
        public FatigueModel FatigueModel { get; private set; }

        /// <summary>
        /// This raises no change notification and must be set before a declaration, because Declare
        /// dereferences it.
        /// </summary>
        public FatigueStationaryPeriod CurrentStationaryPeriod { get; set; }

        public DateTime CurrentStartTime
        {
            get { return _currentStartTime; }
            set
            {
                _currentStartTime = value;
                // The notification is raised after the value is stored, so a listener reading
                // CurrentStartTime sees the new value.
                OnPropertyChanged("CurrentStartTime");
            }
        }
        public DateTime CurrentEndTime
        {
            get { return _currentEndTime; }
            set
            {
                _currentEndTime = value;
                OnPropertyChanged("CurrentEndTime");
            }
        }

        public FatigueRetroBreakViewModel()
        {
            _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            _logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;
            // initialise
            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                _log.Debug("initialise Fatigue model");
                InitialiseFatigueModel(_logisticsViewModel.Logistics.FatigueModel as FatigueModel);
            }
        }

        private static readonly ILog _log = LogManager.GetLogger(typeof(FatigueRetroBreakViewModel));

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
            // Only the reference is stored; after Terminated it is null, and a declaration made
            // then would fail in Declare.
            FatigueModel = model;
        }

        public void DeclareRetroWork()
        {
            Declare(BreakType.Work);
        }

        public void DeclareRetroBreak()
        {
            Declare(BreakType.Break);
        }

        private void Declare(BreakType type)
        {
            // The start and end times are passed on unchanged; nothing here checks that the start
            // precedes the end.
            FatigueModel.UpdateRetroBreakTimeOnInterface(CurrentStartTime, CurrentEndTime, type);
            // Each declaration reaches the model, but the period is marked and saved only once:
            // declaring work and then a break on one period saves it on the first call only.
            // Because the model call comes first, a throw there leaves the period unsent.
            if (!CurrentStationaryPeriod.Sent)
            {
                CurrentStationaryPeriod.Sent = true;
                CurrentStationaryPeriod.Save();
            }
        }
    }
}
