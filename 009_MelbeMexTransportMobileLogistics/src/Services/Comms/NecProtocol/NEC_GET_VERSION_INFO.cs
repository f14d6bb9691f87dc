/*
 * Request packet that has no body beyond the PrivatePacket header.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol
{
  using MelbeMex.Sys.IO.Nec;

  public class NEC_GET_VERSION_INFO : PrivatePacket
  {
    public NEC_GET_VERSION_INFO() : base((byte)13)
    {
    }
  }
}
