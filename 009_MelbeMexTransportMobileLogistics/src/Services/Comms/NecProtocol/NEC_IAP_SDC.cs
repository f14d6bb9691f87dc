/*
 * Carries a UTC date and time, an IAP specification version, a comment code and a comment text,
 * after the PrivatePacket header. ToStream packs the date and time as six single bytes, then the
 * fixed-length version string, the code byte and a comment of at most 41 characters. Parse reads
 * the same sequence back and rebuilds the DateTime.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol
{
  using System;
  using System.IO;
  using MelbeMex.Sys.IO.Nec;

  /// <summary>
  /// Sets the IAP start date and cancel time/comment
  /// SDC - Set Date Comment.
  /// </summary>
  public class NEC_IAP_SDC : PrivatePacket
  {
    DateTime _UTCDateTime;
    string _IAPSpecVersion;
    byte _commentCode;
    string _comment;

    public NEC_IAP_SDC()
      : base((byte)17)
    {
    }

    public NEC_IAP_SDC(DateTime utcDateTime, string specVersion, byte commentCode, string comment)
      : base((byte)17)
    {
      _UTCDateTime = utcDateTime;
      _IAPSpecVersion = specVersion;
      _commentCode = commentCode;
      _comment = comment;
    }

    public override void ToStream(Stream stream)
    {
      base.ToStream(stream);
      // The six bytes go out in day, month, year, hour, minute, second order. The year is stored
      // as an offset from 2000, so a year of 2000 + n is written as n. The mask keeps every value
      // within 0–255, which stops Convert.ToByte from overflowing.
      WriteBigEndian(stream, Convert.ToByte(_UTCDateTime.Day & 0xff));
      WriteBigEndian(stream, Convert.ToByte(_UTCDateTime.Month & 0xff));
      WriteBigEndian(stream, Convert.ToByte((_UTCDateTime.Year - 2000) & 0xff));
      WriteBigEndian(stream, Convert.ToByte(_UTCDateTime.Hour & 0xff));
      WriteBigEndian(stream, Convert.ToByte(_UTCDateTime.Minute & 0xff));
      WriteBigEndian(stream, Convert.ToByte(_UTCDateTime.Second & 0xff));
      // The version string is written as exactly 5 characters, filled with spaces where needed.
      WriteBigEndianFixedLengthString(stream, _IAPSpecVersion, 5, (byte)' ');
      WriteBigEndian(stream, Convert.ToByte(_commentCode & 0xff));

      // The comment is limited to 41 characters and passes byte 10 to the helper. Parse reads it
      // with the same limit and byte.
      WriteBigEndianMaxLengthString(stream, _comment, 41, (byte)10);
    }

    public override void Parse(byte[] data, ref int byteIndex)
    {
      base.Parse(data, ref byteIndex);

      byte d, m, y, h, mm, s;

      d = data[byteIndex++];
      m = data[byteIndex++];
      y = data[byteIndex++];
      h = data[byteIndex++];
      mm = data[byteIndex++];
      s = data[byteIndex++];
      // Adds 2000 back to the year byte. The DateTime constructor throws
      // ArgumentOutOfRangeException for impossible fields, such as a day or month of 0, so a
      // malformed packet fails here.
      _UTCDateTime = new DateTime(y + 2000, m, d, h, mm, s);
      ReadBigEndianFixedLengthString(data, ref byteIndex, ref _IAPSpecVersion, 4);
      ReadBigEndian(data, ref byteIndex, ref _commentCode);
      ReadBigEndianMaxLengthString(data, ref byteIndex, ref _comment, 41, (byte)10);
    }

    public DateTime UTCDateTime
    {
      get { return _UTCDateTime; }
      set { _UTCDateTime = value; }
    }

    public string IAPSpecVersion
    {
      get { return _IAPSpecVersion; }
      set { _IAPSpecVersion = value; }
    }

    public byte CommentCode
    {
      get { return _commentCode; }
      set { _commentCode = value; }
    }

    public string Comment
    {
      get { return _comment; }
      set { _comment = value; }
    }

    public override string ToString()
    {
      return string.Format("UTCDateTime: {0}, IAPSpecVersion: {1}, CommentCode: {2}, Comment: {3}",
                           _UTCDateTime, _IAPSpecVersion, _commentCode, _comment);
    }
  }
}
