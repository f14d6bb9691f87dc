/*
 * Mirrors the driver's upcoming breaks from the current logistics session's fatigue model into a
 * local list, and re-raises each change through its own event. The constructor resolves the shared
 * LogisticsViewModel and listens for CurrentLogisticsState changes. It attaches to the fatigue
 * model at once if logistics is already Running. Later, a move to Running re-attaches and a move
 * to Terminated detaches. InitialiseFatigueModel moves the OnDriverBreaksUpdated subscription from
 * the old model to the new one, then pushes the new model's breaks, or nothing, through the same
 * update handler.
 */
using System.Collections.Generic;
using System.ComponentModel;
using MelbeMex.Transport.GenericProtocol.Fatigue;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Fatigue;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class FatigueFutureBreaksViewModel : ViewModelBase
    {
        private readonly LogisticsViewModel _logisticsViewModel;
        public FatigueModel FatigueModel { get; private set; }
        /// <summary>
        /// This stays one list instance for the view model's lifetime; updates clear and refill it
        /// rather than replace it, so anyone holding the reference sees the new contents.
        /// </summary>
        public List<DriverBreak> FutureBreaks { get; private set; }

        public FatigueFutureBreaksViewModel()
        {
            this.FutureBreaks = new List<DriverBreak>();

            _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            _logisticsViewModel.PropertyChanged +=LogisticsViewModelPropertyChanged;
            // initialise
            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                _log.Debug("initialise Fatigue model");
                // The as cast yields null if the logistics FatigueModel is not this FatigueModel
                // type, and null takes the path that empties the list.
                InitialiseFatigueModel(_logisticsViewModel.Logistics.FatigueModel as FatigueModel);
            }
        }

        private static readonly ILog _log = LogManager.GetLogger(typeof(FatigueFutureBreaksViewModel));

        public event FatigueModel.DriverBreaksUpdated OnFatigueFutureBreaksUpdated;

        private void LogisticsViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            _log.DebugFormat("prop changed event {0}", args.PropertyName);
            // Only CurrentLogisticsState is acted on, and any state other than Running or
            // Terminated leaves the current model attached.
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
            // Detaching first stops a replaced model from still firing into this view model, and
            // avoids a double subscription when the same model is set again.
            if (FatigueModel != null)
            {
                FatigueModel.OnDriverBreaksUpdated -= FatigueModel_OnDriverBreaksUpdated;
            }
            FatigueModel = model;
            if (FatigueModel != null)
            {
                FatigueModel.OnDriverBreaksUpdated += FatigueModel_OnDriverBreaksUpdated;
                // Calling the handler directly fills the list from the breaks the model already
                // holds, without waiting for its next event.
                FatigueModel_OnDriverBreaksUpdated(FatigueModel.Breaks);
            }
            else
            {
                // Passing null empties FutureBreaks and still raises the event, so listeners see
                // an empty list after termination.
                FatigueModel_OnDriverBreaksUpdated(null);
            }
        }

        private void FatigueModel_OnDriverBreaksUpdated(List<DriverBreak> breaks)
        {
            FutureBreaks.Clear();
            // A null or empty input leaves the list empty; three incoming breaks give three
            // entries in the same order.
            if (breaks != null && breaks.Count > 0)
            {
                FutureBreaks.AddRange(breaks);
            }
            if (OnFatigueFutureBreaksUpdated != null)
            {
                // Subscribers receive this view model's FutureBreaks list, not the list the model
                // passed in.
                OnFatigueFutureBreaksUpdated(FutureBreaks);
            }
        }
    }
}
