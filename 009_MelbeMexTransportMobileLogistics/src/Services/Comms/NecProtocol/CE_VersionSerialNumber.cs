/*
 * Carries the unit's version numbers (protocol, NEC, CPLD, hardware and modem) and a serial number
 * string of up to 12 characters, following the PrivatePacket header. Each version number is stored
 * as an int but sent as a single byte, and the serial number goes through the null/max-length
 * string helpers. The copy constructor and IsSame let a caller keep a previously received set and
 * later test whether a newly received one matches it field for field.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol
{
  using System;
  using System.IO;
  using MelbeMex.Sys.IO.Nec;

  public class CE_VersionSerialNumber : PrivatePacket
  {
    /// <summary>
    /// The character limit passed to both string helpers, so writing and reading agree on the
    /// serial number's maximum size.
    /// </summary>
    static readonly int MAX_SERIAL_NUMBER_CHARS = 12;

    int _protocolVersion;

    public int ProtocolVersion
    {
      get { return _protocolVersion; }
      set { _protocolVersion = value; }
    }

    int _necVersionMajor;

    public int NecVersionMajor
    {
      get { return _necVersionMajor; }
      set { _necVersionMajor = value; }
    }

    int _necVersionMinor;

    public int NecVersionMinor
    {
      get { return _necVersionMinor; }
      set { _necVersionMinor = value; }
    }

    byte _compileDefines;

    public byte CompileDefines
    {
      get { return _compileDefines; }
      set { _compileDefines = value; }
    }

    int _cpldVersionMajor;

    public int CpldVersionMajor
    {
      get { return _cpldVersionMajor; }
      set { _cpldVersionMajor = value; }
    }

    int _cpldVersionMinor;

    public int CpldVersionMinor
    {
      get { return _cpldVersionMinor; }
      set { _cpldVersionMinor = value; }
    }

    int _hardwareVersionMajor;

    public int HardwareVersionMajor
    {
      get { return _hardwareVersionMajor; }
      set { _hardwareVersionMajor = value; }
    }

    int _hardwareVersionMinor;

    public int HardwareVersionMinor
    {
      get { return _hardwareVersionMinor; }
      set { _hardwareVersionMinor = value; }
    }

    int _modemVersionMajor;

    public int ModemVersionMajor
    {
      get { return _modemVersionMajor; }
      set { _modemVersionMajor = value; }
    }

    int _modemVersionMinor;

    public int ModemVersionMinor
    {
      get { return _modemVersionMinor; }
      set { _modemVersionMinor = value; }
    }

    string _serialNumber;

    public string SerialNumber
    {
      get { return _serialNumber; }
      set { _serialNumber = value; }
    }

    public CE_VersionSerialNumber() : base((byte)96)
    {
      // Starts as an empty string rather than null, so ToString, ToStream and IsSame have a string
      // to work with before any Parse.
      _serialNumber = String.Empty; 
    }

    /// <summary>
    /// Copies every field, including all ten version numbers and the serial number string. The copy
    /// is therefore a snapshot that IsSame can later compare against a new packet.
    /// </summary>
    public CE_VersionSerialNumber(CE_VersionSerialNumber copy)
      : base((byte)96)
    {
      _compileDefines = copy._compileDefines;
      _cpldVersionMajor = copy._cpldVersionMajor;
      _cpldVersionMinor = copy._cpldVersionMinor;
      _hardwareVersionMajor = copy._hardwareVersionMajor;
      _hardwareVersionMinor = copy._hardwareVersionMinor;
      _modemVersionMajor = copy._modemVersionMajor;
      _modemVersionMinor = copy._modemVersionMinor;
      _necVersionMajor = copy._necVersionMajor;
      _necVersionMinor = copy._necVersionMinor;
      _protocolVersion = copy._protocolVersion;
      _serialNumber = copy._serialNumber;
    }

    public override void ToStream(Stream stream)
    {
      base.ToStream(stream);

      // The byte order on the wire is not uniform. NEC, hardware and modem send minor before
      // major, while CPLD sends major before minor. Parse mirrors this order exactly. Each int is
      // cast to byte, so only its low 8 bits are sent.
      stream.WriteByte((byte)_protocolVersion);
      stream.WriteByte((byte)_necVersionMinor);
      stream.WriteByte((byte)_necVersionMajor);
      stream.WriteByte((byte)_compileDefines);
      stream.WriteByte((byte)_cpldVersionMajor);
      stream.WriteByte((byte)_cpldVersionMinor);
      stream.WriteByte((byte)_hardwareVersionMinor);
      stream.WriteByte((byte)_hardwareVersionMajor);
      stream.WriteByte((byte)_modemVersionMinor);
      stream.WriteByte((byte)_modemVersionMajor);
      // The serial number is written with the 12-character limit that Parse uses when reading it
      // back.
      WriteBigEndianNullMaxLengthString(stream, _serialNumber, MAX_SERIAL_NUMBER_CHARS);
    }

    public override void Parse(byte[] data, ref int byteIndex)
    {
      base.Parse(data, ref byteIndex);

      // Each byte is widened into an int field in the same mixed major/minor order that ToStream
      // writes.
      _protocolVersion = data[byteIndex++];
      _necVersionMinor = data[byteIndex++];
      _necVersionMajor = data[byteIndex++];
      _compileDefines = data[byteIndex++];
      _cpldVersionMajor = data[byteIndex++];
      _cpldVersionMinor = data[byteIndex++];
      _hardwareVersionMinor = data[byteIndex++];
      _hardwareVersionMajor = data[byteIndex++];
      _modemVersionMinor = data[byteIndex++];
      _modemVersionMajor = data[byteIndex++];
      ReadBigEndianNullMaxLengthString(data, ref byteIndex, ref _serialNumber, MAX_SERIAL_NUMBER_CHARS);

    }

    public override string ToString()
    {
      return string.Format("NEC Version numbers protocol:{0} nec:{1}.{2} compiledefines:{3} cpld:{4}.{5} hardware:{6}.{7} modem:{8}.{9} serial:{10}",
                           _protocolVersion,
                           _necVersionMajor,
                           _necVersionMinor,
                           _compileDefines,
                           _cpldVersionMajor,
                           _cpldVersionMinor,
                           _hardwareVersionMajor,
                           _hardwareVersionMinor,
                           _modemVersionMajor,
                           _modemVersionMinor,
                           _serialNumber);
    }

    /// <summary>
    /// This function is used to tell if the version numbers returned
    /// by number are the same as this, the version previously recorded.
    /// </summary>
    /// <param name="number"></param>
    /// <returns></returns>
    public bool IsSame(CE_VersionSerialNumber number)
    {
      // A match requires all ten numeric fields and the serial number string to be equal. A single
      // differing field, such as a new modem minor number, returns false.
      if (this._compileDefines == number._compileDefines &&
          this._cpldVersionMajor == number._cpldVersionMajor &&
          this._cpldVersionMinor == number._cpldVersionMinor &&
          this._hardwareVersionMajor == number._hardwareVersionMajor &&
          this._hardwareVersionMinor == number._hardwareVersionMinor &&
          this._modemVersionMajor == number._modemVersionMajor &&
          this._modemVersionMinor == number._modemVersionMinor &&
          this._necVersionMajor == number._necVersionMajor &&
          this._necVersionMinor == number._necVersionMinor &&
          this._protocolVersion == number._protocolVersion &&
          this._serialNumber.Equals(number._serialNumber))
      {
        return true;
      }
      return false;
    }

  }
}
