/*
 * Defines a request packet that passes 96 to the PrivatePacket constructor and adds no fields or
 * payload of its own.
 */
using MelbeMex.Sys.IO;
using MelbeMex.Sys.IO.Nec;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol
{
    /// <summary>
    /// Sent from MDT -> Truck
    /// </summary>
    public class NEC_VersionSerialNumberRequest : PrivatePacket
    {
        public NEC_VersionSerialNumberRequest()
            : base(96)
        {
        }
    }
}
