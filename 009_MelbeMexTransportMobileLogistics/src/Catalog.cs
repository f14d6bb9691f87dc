namespace MelbeMex.Transport.Mobile.Logistics
{
    using static Utilities.ServiceContainer;

    /// <summary>
    /// Maps a fixed set of key names to their display text.
    /// </summary>
    public class Catalog
    {
        #region Private constants

        // keys
        private const string UsernameValidation = "Please enter a username.";
        private const string PasswordValidation = "Please enter a password.";
        private const string ProfileValidation = "Please select a profile.";

        #endregion

        #region Public Methods

        /// <summary>
        /// Return the string for the given key and comment.
        /// </summary>
        /// <param name="key">The key used to find the string.</param>
        /// <param name="comment">The comment describing the string.</param>
        /// <returns>The string for the given key and comment.</returns>
        public static string GetString(string key, string comment = null)
        {
            // Keys are matched by exact, case-sensitive name; the comment argument is never used.
            switch (key)
            {
                case "UsernameValidation":
                    return UsernameValidation;

                case "PasswordValidation":
                    return PasswordValidation;

                case "ProfileValidation":
                    return ProfileValidation;

                // An unknown key returns an empty string rather than null, so callers can use the
                // result without a null check.
                default:
                    return string.Empty;
            }
        }

        #endregion
    }
}
