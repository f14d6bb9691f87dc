/*
 * Exception type carrying an optional message; it is marked serializable so that it can be
 * serialized.
 */
using System;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    [Serializable()]
    public class SchemeNotFoundException : Exception
    {
        public SchemeNotFoundException() { }

        public SchemeNotFoundException(string message) : base(message) { }
    }
}
