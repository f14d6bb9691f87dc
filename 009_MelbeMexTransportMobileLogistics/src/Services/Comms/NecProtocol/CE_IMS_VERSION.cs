namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol
{
  using System;
  using System.IO;

  /// <summary>
  /// CE_IMS_VERSION class - CE sends it to IMS as the first thing upon powering up giving
  /// the protocol major and minor version numbers.  An IMS supporting that protocol has to send a
  /// CE_IMS_VERSION also, but with the CE-type side of things removed, and just containing
  /// the protocol numbers it expects/supports.
  /// For communication to take place the IMS and CE protocols have to match exactly.
  /// Also the CE expects an ACK for CE_IMS_VERSION, similar to a CE-type command!
  /// </summary>
  public class CE_IMS_VERSION : BaseStructData, IEquatable<CE_IMS_VERSION>
  {
    byte _major;
    byte _minor;
    /// <summary>
    /// Protocol major number (version & 255)
    /// </summary>
    public byte Major
    {
      get { return _major; }
      set { _major = value; }
    }
    /// <summary>
    /// Protocol minor number (version >> 8)
    /// </summary>
    public byte Minor
    {
      get { return _minor; }
      set { _minor = value; }
    }

    public CE_IMS_VERSION() : base(CEPrivateMessageType.CE_IMS_VERSION)
    {
    }

    protected CE_IMS_VERSION(CEPrivateMessageType messageType)
      : base(messageType)
    {
    }

    /// <summary>
    /// Reads the two version bytes straight after the base header, major first and then minor. The
    /// order must match ToStream.
    /// </summary>
    public override void Parse(byte[] data, ref int byteIndex)
    {
      base.Parse(data, ref byteIndex);
      _major = data[byteIndex++];
      _minor = data[byteIndex++];
    }

    public override void ToStream(Stream stream)
    {
      // Writes the base header first, then major, then minor, so that Parse reads the bytes back
      // in the same order.
      base.ToStream(stream);
      stream.WriteByte(_major);
      stream.WriteByte(_minor);
    }

    #region IEquatable<CE_IMS_VERSION> Members

    /// <summary>
    /// Compares only the two protocol numbers. A null argument gives false, not an exception.
    /// </summary>
    public bool Equals(CE_IMS_VERSION other)
    {
      if (other != null &&
          other.Major == Major &&
          other.Minor == Minor)
      {
        return true;
      }

      return false;
    }
    #endregion

    public override string ToString()
    {
      return string.Format("CE_IMS_VERSION Major: {0} Minor: {1}", _major, _minor);
    }

  }
}
