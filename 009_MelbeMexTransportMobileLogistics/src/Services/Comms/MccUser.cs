/*
 * An IUser holding a name, a password and the MCC login response, which it returns as its
 * authentication cookie.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms
{
    public class MccUser : IUser
    {
        private LoginResponseData _loginData;
        private string _username;
        private string _password;

        public MccUser(string username, string password, LoginResponseData loginData)
        {
            _username = username;
            _loginData = loginData;
            _password = password;
        }

        public string UserName
        {
            get { return _username; }
        }

        public string Password
        {
            get { return _password; }
        }

        public object AuthenticationCookie
        {
            // Null when the user was created without MCC login data.
            get { return _loginData; }
        }
    }
}
