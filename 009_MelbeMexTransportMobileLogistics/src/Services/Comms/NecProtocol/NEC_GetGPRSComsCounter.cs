/*
 * Request packet whose only content is the header built by PrivatePacket.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol
{
  using MelbeMex.Sys.IO.Nec;

  public class NEC_GetGPRSComsCounter : PrivatePacket
  {
    public NEC_GetGPRSComsCounter()
      : base((byte)7)
    {

    }
  }
}
