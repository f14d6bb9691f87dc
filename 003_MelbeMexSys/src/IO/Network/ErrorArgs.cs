/*
 * Holds an error message together with the exception that caused it; both are set once in the
 * constructor and exposed through read-only properties.
 */
using System;

namespace MelbeMex.Sys.IO.Network
{
    public class ErrorArgs
    {
        Exception _cause;
        string _message;

        public ErrorArgs(string message, Exception cause)
        {
            _message = message;
            _cause = cause;
        }

        public string Message
        {
            get { return _message; }
        }

        public Exception Cause
        {
            get { return _cause; }
        }
    }
}
