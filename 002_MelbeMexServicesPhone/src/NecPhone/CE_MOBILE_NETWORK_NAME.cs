/*
 * Defines packet type 0x51, which carries a single mobile network name string after the
 * PrivatePacket base fields. ToStream writes the string and Parse reads it, each passing 0x0a as
 * the terminator byte, so the two stay symmetric on the wire.
 */
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO.Nec;
using System.IO;

namespace MelbeMex.Services.Phone.NecPhone
{
    public class CE_MOBILE_NETWORK_NAME : PrivatePacket
	{
	
		public CE_MOBILE_NETWORK_NAME()
            : base(0x51)
		{
        
		}
        /// <summary>
        /// Holds the value that ToStream writes and Parse fills, so setting NetworkName changes the
        /// serialised packet.
        /// </summary>
        private string _networkName;
        public string NetworkName
        {
            get
            {
                return _networkName;
            }
            set
            {
                _networkName = value;
            }
        }

		public override void ToStream( Stream stream )
		{
				
			base.ToStream (stream);
			this.WriteBigEndianString( stream, _networkName, 0x0a );		
		}

		public override void Parse( byte[] data, ref int byteIndex )
		{
			base.Parse( data, ref byteIndex );
            this.ReadBigEndianString(data, ref byteIndex, ref _networkName, 0x0a);
		}

        public override string ToString()
        {
            return string.Format("Mobile Network Name {0}", _networkName);
        }
	}

}
