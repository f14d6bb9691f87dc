/*
 * Defines a request packet that passes 97 to the PrivatePacket constructor and adds no fields or
 * payload of its own.
 */
using MelbeMex.Sys.IO;
using MelbeMex.Sys.IO.Nec;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol
{
    /// <summary>
    /// Sent from MDT -> Truck
    /// </summary>
    public class NEC_OperatingStatusRequest : PrivatePacket
    {
        public NEC_OperatingStatusRequest()
            : base(97)
        {
        }
    }
}
