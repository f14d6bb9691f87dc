using System;
using System.IO;
using log4net;
using MelbeMex.Sys.IO.Nec;


namespace MelbeMex.Services.DownloadUpdates
{
    /// <summary>
    /// Carries a file to a module in numbered chunks. Each packet holds module id, packet number
    /// and count. Packet 1 also carries the checksum, activation word and version before its chunk.
    /// </summary>
    public class ID_CONFIG_SET : BasePacket
    {
        public enum ModuleID
        {
            AreaSettings = 0x01,
            MapSettings = 0x02,
            ChannelTable = 0x03,
            ChannelNames = 0x04,
            NetworkConfiguration = 0x05,
            ConditionSettings = 0x06,
            CompressionCodes = 0x07,
            AreaVectorFile = 0x08,
            FenceFile = 0x09,
            VehicleSettings = 0x0A,
            NEC_DSP = 0x0B,
            RemoteKeyPad = 0x0C,
            DriverTermsAndConditions = 0x0D,
            WinCE = 0x0E,
            QueryReasons = 0x0F,
            VoiceChannels = 0x10,
            MartinMeterFareTable = 0x11,
            FleetSettings = 0x12,
            PriceOnCompletionFile = 0x13,
            DriverInitiatedMessages = 0x14,
            MartinMeterFirmware = 0x15,
            GSMVoiceChannels = 0x16,
            CPLD = 0xca,
            Keypad = 0xCd,
        };


        public const int MultiPacketSize = 240;



        private static ILog _log = LogManager.GetLogger(typeof(ID_CONFIG_SET));



        byte[] _data;
        ModuleID _moduleID;
        ushort _packetCount;
        ushort _packetNumber;
        int _multiPacketSize;
        uint _activationDateTime;
        
        ushort _expectedCheckSum;
        ushort _version;



        public ID_CONFIG_SET()
            : this(MultiPacketSize)
        {
        }

        /// <summary>
        /// multiPacketSize sets the chunk size and must be above zero, because Data divides by it.
        /// </summary>
        public ID_CONFIG_SET(int multiPacketSize)
        {
          _multiPacketSize = multiPacketSize;
        }

        #region IPacket Members

        public override void ToStream(Stream stream)
        {
            WriteBigEndian(stream, (byte)_moduleID);
            WriteBigEndian(stream, _packetNumber);
            WriteBigEndian(stream, _packetCount);
            // Packet numbers are 1-based. Parse must read the same optional fields for packet 1,
            // or every later field shifts.
            if (_packetNumber == 1)
            {
                WriteBigEndian(stream, _expectedCheckSum);
                WriteBigEndian(stream, _activationDateTime);
                WriteBigEndian(stream, _version);

            }
        
            // For example, 500 bytes at 240 per packet gives packets 1 to 3 at offsets 0, 240 and
            // 480; the last holds only 20 bytes. Data must be set first.
            int offset = (_packetNumber-1) * _multiPacketSize;
            
            int length = Math.Min(_data.Length - offset, _multiPacketSize);
            
            _log.InfoFormat("Uploading data offset {0}, length {1}, endOffset{2}", offset, length, offset + length);
        
            WriteBigEndian(stream, _data, offset, length);

        }

        public override void Parse(byte[] data, ref int byteIndex)
        {
            _moduleID = (ModuleID)data[byteIndex++];
            ReadBigEndian(data, ref byteIndex, ref _packetNumber);
            ReadBigEndian(data, ref byteIndex, ref _packetCount);
            if (_packetNumber == 1)
            {
                ReadBigEndian(data, ref byteIndex, ref _expectedCheckSum);
                ReadBigEndian(data, ref byteIndex, ref _activationDateTime);
                ReadBigEndian(data, ref byteIndex, ref _version);
            }

            // Everything after the header is taken as this packet's chunk.
            _data = new byte[data.Length - byteIndex];
            ReadBigEndian(data, ref byteIndex, ref _data);
        }

        #endregion



        public byte[] Data
        {
            get { return _data; }
            set
            { _data = value;
              // The checksum is the byte sum kept to 16 bits, wrapping on overflow.
              _expectedCheckSum = 0;
              for (int i = 0; i < _data.Length; i++)
              {
                _expectedCheckSum += _data[i];
              }
              // Ceiling of length over chunk size, so 500 bytes at 240 gives 3. An empty array
              // still gives 1.
              _packetCount = (ushort)(1 + ((_data.Length - 1) / _multiPacketSize));
              _log.InfoFormat("data length {0}, packet size {1}, packetCount {2}", _data.Length, _multiPacketSize, _packetCount);               
            }
        }

        public ModuleID ModuleId
        {
            get { return _moduleID; }
            set { _moduleID = value; }
        }

        public ushort PacketNumber
        {
            get { return _packetNumber; }
            set { _packetNumber = value; }
        }

        public ushort PacketCount
        {
            get { return _packetCount; }
        }

        public ushort ExpectedCheckSum
        {
            get { return _expectedCheckSum; }
        }


        public ushort Version
        {
            get { return _version; }
            set { _version = value; }
        }

        public uint ActivationDateTime
        {
            get { return _activationDateTime; }
            set { _activationDateTime = value; }
        }
  }
}
