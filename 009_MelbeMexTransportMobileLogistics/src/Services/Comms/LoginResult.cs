/*
 * Holds the outcome of a login status change: the user involved, a LoginStatus and an optional
 * failure message. Success is not stored on its own but is worked out from whether a failure
 * message was supplied.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms
{
    public class LoginResult
    {
       IUser _user;
        string _failedMessage;
        LoginStatus _status;

        public LoginStatus Status
        {
            get { return _status; }
        }
        
        /// <summary>
        /// True only when the message is null, so passing an empty string to the second constructor
        /// still counts as a failure.
        /// </summary>
        public bool IsStatusChangeSuccessful
        {
            get
            {
                return(_failedMessage == null);
            }
        }

        public IUser User
        {
            get
            {
                return _user;
            }
        }

        public string FailedMessage
        {
            get
            {
                return _failedMessage;
            }
        }

        public LoginResult( IUser user, LoginStatus status )
        {
            _failedMessage = null;
            _user = user;
            _status = status;
        }

        public LoginResult( string failedMessage, IUser user, LoginStatus status)
        {
            _failedMessage = failedMessage;
            _user = user;
            _status = status;
        }

    }
}
