namespace MelbeMex.Transport.Mobile.Logistics
{
    /// <summary>
    /// Logger class
    /// This logger is used for server messages
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Gets or sets the file name.
        /// </summary>
        /// <value>
        /// The file name.
        /// </value>
        public static string FileName
        {
            // These are static and shared by the whole process, so setting one from any caller
            // changes it for all.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the file name copy.
        /// </summary>
        /// <value>
        /// The file name copy.
        /// </value>
        public static string FileNameCopy
        {
            get;
            set;
        }
    }
}
