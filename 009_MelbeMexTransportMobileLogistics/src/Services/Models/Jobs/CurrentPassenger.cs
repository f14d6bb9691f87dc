using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Passenger;
namespace MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs
{
    /// <summary>
    /// Action and ExternalRef are fixed at construction; only LegId can be reassigned, so a
    /// passenger can be moved to another leg without losing what was done at the stop.
    /// </summary>
    public class CurrentPassenger {
        /// <summary>
        /// The action for the current passenger.
        /// </summary>
        private PassengerStopCompletedLegAction _action;

        /// <summary>
        /// The leg id for the current passenger.
        /// </summary>
        private int _legId;

        /// <summary>
        /// The external reference for the current passenger.
        /// </summary>
        private string _ref;

        /// <summary>
        /// Gets the Passenger action.
        /// </summary>
        /// <value>The action.</value>
        public PassengerStopCompletedLegAction Action {
            get {
                return _action;
            }
        }

        /// <summary>
        /// Gets or sets the leg id.
        /// </summary>
        /// <value>The leg id.</value>
        public int LegId { 
            get { 
                return _legId; 
            } 
            // No validation is applied; any int, including zero or negative, is stored as given.
            set { 
                _legId = value; 
            } 
        }

        /// <summary>
        /// Gets the external ref.
        /// </summary>
        /// <value>The external ref.</value>
        public string ExternalRef {
            get {
                return _ref;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CurrentPassenger"/> class.
        /// </summary>
        /// <param name="legId">Leg identifier.</param>
        /// <param name="action">Action.</param>
        /// <param name="externalRef">External reference.</param>
        public CurrentPassenger( int legId, PassengerStopCompletedLegAction action, string externalRef)
        {
            _legId = legId;
            _action = action;
            // Stored as passed, so a null reference stays null and ExternalRef then returns null.
            _ref = externalRef;
        }
    }
}
