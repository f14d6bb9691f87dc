/*
 * Holds a single on/off flag that travels as one byte after the common header that BaseStructData
 * reads and writes. ToStream writes 1 or 0. Parse reads the byte back and logs the result at debug
 * level.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol
{
  using System;
  using System.IO;
  using log4net;

  public class CE_OBM_STATUS : BaseStructData
  {
    bool _enabled;
    public bool Enabled
    {
      get { return _enabled; }
      set { _enabled = value; }
    }
    readonly ILog _log = LogManager.GetLogger(typeof(CE_OBM_STATUS));

    public CE_OBM_STATUS() : base(CEPrivateMessageType.CE_OBM_STATUS)
    {
    }

    protected CE_OBM_STATUS(CEPrivateMessageType messageType)
      : base(messageType)
    {
    }

    public override void ToStream(Stream stream)
    {
      base.ToStream(stream);
      // Convert.ToByte turns true into 1 and false into 0.
      stream.WriteByte(Convert.ToByte(_enabled));
    }

    public override void Parse(byte[] data, ref int byteIndex)
    {
      base.Parse(data, ref byteIndex);

      var dataByte = data[byteIndex++];
      try
      {
        // Convert.ToBoolean on a byte is true for any nonzero value, so both 1 and 0xFF parse as
        // enabled.
        _enabled = Convert.ToBoolean(dataByte);
      }
      catch (Exception ex)
      {
        _log.Error("Parsing CE_OBM_STATUS " + ex.Message, ex);
      }

      _log.DebugFormat("Parsed {0}", ToString());
    }

    public override string ToString()
    {
      return string.Format("CE_OBM_STATUS Enabled: {0}", _enabled);
    }


  }
}
