/*
 * Exposes the declarations and flags of the IAP model held by the running logistics session, for
 * binding. The constructor resolves the shared LogisticsViewModel and listens for its property
 * changes. If logistics is already Running, it also takes the model, current profile and status
 * model from it. Later changes to Running reload these, and a change to Stopped clears all three
 * to null. The read-only properties turn a missing model into an empty list, zero, false or an
 * empty string instead of failing.
 */
namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;

    using log4net;

    using Services;
    using Services.Models;
    using Services.Comms.NecProtocol;

    using Data;
    using Data.IAP;

    using GenericProtocol.Logistics.Lists;

    using Utilities;

    public class IAPDeclarationsViewModel : ViewModelBase
    {
        private readonly LogisticsViewModel _logisticsViewModel;
        private CurrentProfileService _currentProfile;
        private IAPModel _IAPModel;
        private IStatusModel _statusModel;

        #region Properties

        #region IAPModel specific properties

        public List<Declaration> Declarations
        {
            // With no model loaded, a fresh empty list is returned each time, so items added to it
            // are not kept.
            get { return _IAPModel != null ? _IAPModel.Declarations : new List<Declaration>(); }
        }

        public int DeclarationCount
        {
            get 
            {
                // A null model throws here and the catch turns that into 0. Any other exception
                // from reading Declarations is also reported as 0.
                try
                {
                    return _IAPModel.Declarations.Count;
                }
                catch 
                {
                    return 0;
                }
            }
        }

        public IAPModel IAPModel
        {
            get
            {
                return _IAPModel;
            }
        }

        public Boolean IsOBM
        {
            get
            {
                try
                {
                    return _IAPModel.IsOBM;
                }
                catch
                {
                    return false;
                }
            }
        }

        public String IAPSpecVersion
        {
            get
            {
                try
                {
                    return _IAPModel.IAPSpecVersion;
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        #endregion IAPModel specific properties

        #endregion Properties

        #region LOGGING

        private readonly ILog _log = LogManager.GetLogger(typeof(FuelViewModel));

        #endregion LOGGING

        public IAPDeclarationsViewModel()
            : base()
        {

            _log.DebugFormat("IAPDeclarationsViewModel constructor");

            _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            _logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;

            // sort out initial sources
            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                // The model is cast with as, so a model of another type leaves _IAPModel null,
                // just as if logistics were not running.
                InitialiseIAPModel(_logisticsViewModel.Logistics.IAPModel as IAPModel);
            }
        }

        private void InitialiseIAPModel(IAPModel model)
        {
            // Running takes the model and its companions from the logistics session. Any other
            // state resets them to null, so the getters fall back to their defaults.
            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                _currentProfile = _logisticsViewModel.Logistics.CurrentProfile;
                _statusModel = _logisticsViewModel.Logistics.StatusModel;
                _IAPModel = model;
            }
            else
            {
                _currentProfile = null;
                _statusModel = null;
                _IAPModel = null;
                return;
            }
        }

        private void LogisticsViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            _log.DebugFormat("LogisticsViewModelPropertyChanged {0}", args.PropertyName);

            switch (args.PropertyName)
            {
                case "CurrentLogisticsState":
                        // Only Running and Stopped lead to reinitialising; other states leave the
                        // fields as they were.
                        if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running
                            || _logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Stopped)
                        {
                            InitialiseIAPModel(_logisticsViewModel.Logistics.IAPModel as IAPModel);
                        }
                    break;
            }
        }
    }
}
