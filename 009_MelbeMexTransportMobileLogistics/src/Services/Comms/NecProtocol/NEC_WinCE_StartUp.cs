/*
 * Defines a packet that passes 3 to the PrivatePacket constructor and adds no fields or behaviour.
 */
using MelbeMex.Sys.IO;
using MelbeMex.Sys.IO.Nec;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol
{
    /// <summary>
    /// Startup Msg Cd 
    /// </summary>
    public class NEC_WinCE_StartUp : PrivatePacket
    {
        public NEC_WinCE_StartUp() : base(3) {}

    }
}
