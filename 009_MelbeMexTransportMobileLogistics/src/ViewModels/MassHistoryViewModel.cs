/*
 * Exposes the mass model's read-only vehicle mass history to a view and passes a chosen history
 * entry back to that model. The constructor resolves the LogisticsViewModel and listens for
 * CurrentLogisticsState changes. On Running it stores the MassModel, caches its History and
 * subscribes to OnHistoryChanged to keep that cache current. On Stopped it detaches and clears
 * both references.
 */
using System.Collections.ObjectModel;
using MelbeMex.Transport.Mobile.Logistics.Data.Mass;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class MassHistoryViewModel
    {
        #region Private Values

        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(MassManagementViewModel));
        private readonly LogisticsViewModel _logisticsViewModel;
        /// <summary>
        /// Set only between a Running and a Stopped state change, so SetCurrentVehicleFromHistory
        /// needs logistics to be running.
        /// </summary>
        private MassModel _massModel;
        private ReadOnlyCollection<HistoricVehicleMass> _history;

        #endregion

        #region Public Values

        /// <summary>
        /// Returns the cached collection, which is null whenever no model is subscribed.
        /// </summary>
        public ReadOnlyCollection<HistoricVehicleMass> History
        {
            get { return _history; }
        }
        #endregion

        #region Constructor

        public MassHistoryViewModel()
        {
            _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            _logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;
            // Logistics may already be running when this object is created, and then no state
            // change would arrive, so subscription happens here too.
            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                _log.Debug("subscribe to mass model");

                SubscribeToModel(_logisticsViewModel.Logistics.MassModel as MassModel);
            }
        }
        #endregion

        #region Public Methods

        public void SetCurrentVehicleFromHistory(VehicleMass historyMass) 
        {
            _massModel.SetCurrentVehicleFromHistory(historyMass);
        }
 
        #endregion

        #region Event Handlers

        private void LogisticsViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            _log.DebugFormat("prop changed event {0}", args.PropertyName);

            // Only Running and Stopped act; any other state keeps the current subscription as it
            // is.
            if (args.PropertyName.Equals("CurrentLogisticsState"))
            {
                if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
                {
                    _log.Debug("subscribe to mass model");

                    SubscribeToModel(_logisticsViewModel.Logistics.MassModel as MassModel);
                }
                else if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Stopped)
                {
                    _log.Debug("unsubscribe from mass model");

                    UnsubscribeFromModel();
                }
            }
        }

        private void SubscribeToModel(MassModel model)
        {
            _massModel = model;
            _history = model.History;

            _massModel.OnHistoryChanged += _massModel_OnHistoryChanged;
        }

        private void UnsubscribeFromModel()
        {
            if (_massModel != null)
            {
                _massModel.OnHistoryChanged -= _massModel_OnHistoryChanged;
            }
            _massModel = null;
            _history = null;
        }

        /// <summary>
        /// Rereads History from the stored model rather than from the argument.
        /// </summary>
        private void _massModel_OnHistoryChanged(MassModel model)
        {
            _history = _massModel.History;
        }
        #endregion
    }
}
