/*
 * Defines the PrivatePacket built with 22, whose only payload is a spec version string. ToStream
 * writes the base part and then the version padded with spaces to 5 bytes. Parse reads the base
 * part and then the version, advancing the shared byte index, and ToString shows just the version.
 */
using System.IO;
using MelbeMex.Sys.IO;
using MelbeMex.Sys.IO.Nec;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol
{
    public class NEC_IAP_SD_COMMENT_UPDATE_REQ : PrivatePacket
    {
        /// <summary>
        /// Leaves the version null until Parse or the property sets it.
        /// </summary>
        public NEC_IAP_SD_COMMENT_UPDATE_REQ() : base(22) { }

        public NEC_IAP_SD_COMMENT_UPDATE_REQ(string specVersion) 
            : base(22)
        {
            _IAPSpecVersion = specVersion;
        }

        private string _IAPSpecVersion;

        public string IAPSpecVersion
        {
            get { return _IAPSpecVersion; }
            set { _IAPSpecVersion = value; }
        }

        public override void ToStream(Stream stream)
        {
            base.ToStream(stream);

            WriteBigEndianFixedLengthString(stream, _IAPSpecVersion, 5, (byte)' ');
        }

        public override void Parse(byte[] data, ref int byteIndex)
        {
            base.Parse(data, ref byteIndex);

            ReadBigEndianFixedLengthString(data, ref byteIndex, ref _IAPSpecVersion, 4);
        }

        public override string ToString()
        {
            return string.Format(
                "IAPSpecVersion: {0}",
                new object[] 
                {
                    _IAPSpecVersion
                }
                );
        }
    }

}
