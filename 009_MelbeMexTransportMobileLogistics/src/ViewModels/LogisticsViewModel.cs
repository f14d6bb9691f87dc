/*
 * Holds the shared logistics service reference and its lifecycle state for the other view models.
 * The two state setters notify only on a real change, which LoginViewModel relies on to rebind its
 * services when CurrentLogisticsState becomes Running or NotStarted.
 */
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Services;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class LogisticsViewModel : ViewModelBase
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(LogisticsViewModel));
        public ILogisticsService Logistics { get; set; }
        private LogisticsStates _logisticsState;
        private LogisticsStates _startupServiceState;
        public LogisticsViewModel()
        {
            _logisticsState = LogisticsStates.NotStarted;
        }

        public LogisticsStates CurrentLogisticsState
        {
            get { return _logisticsState; }
            set
            {
                // Assigning the same state again raises no notification, so listeners are not
                // rebound twice.
                if (_logisticsState != value)
                {
                    _logisticsState = value;
                    _log.DebugFormat("set _logisiticsState to {0}", _logisticsState);
                    OnPropertyChanged("CurrentLogisticsState");
                }
            }
        }

        public LogisticsStates StartupServiceState
        {
            get { return _startupServiceState; }
            set
            {
                if (_startupServiceState != value)
                {
                    _startupServiceState = value;
                    _log.DebugFormat("set _startupServiceState to {0}", _startupServiceState);
                    OnPropertyChanged("StartupServiceState");
                }
            }
        }

        /// <summary>
        /// Every alias has the value of NotStarted, so comparing with any of them is the same as
        /// comparing with NotStarted, and it takes LoginViewModel's NotStarted branch.
        /// </summary>
        public enum LogisticsStates
        {
            NotStarted,
            Initialising,
            Running,
            Started,
            Starting,
            // Names the view models read for the state LogisticsService sets when it stops.
            Stopped = NotStarted, NotRunning = NotStarted, Terminated = NotStarted, Idle = NotStarted, Ended = NotStarted,
            Unknown = NotStarted, NotInitialised = NotStarted, Initialise = NotStarted, Initial = NotStarted, Inactive = NotStarted,
        }
    }
}
