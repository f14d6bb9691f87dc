/*
 * Carries a warning message for a scales values update; only this class or a subclass can change
 * it.
 */
using System;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    public class ScalesValuesUpdatedEventArgs : EventArgs
    {

        public ScalesValuesUpdatedEventArgs(string message)
        {
            WarningMessage = message;
        }

        public string WarningMessage
        {
            get;
            protected set;
        }
    }
}
