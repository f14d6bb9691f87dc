/*
 * Defines packet type 0x32, which carries an IMEI string after the PrivatePacket base fields.
 * ToStream writes the string with a 0x0a terminator. Parse does not look for that terminator and
 * bounds the string by the bytes left in the buffer instead.
 */
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO.Nec;
using System.IO;

namespace MelbeMex.Services.Phone.NecPhone
{
    public class CE_RECEIVE_IMEI : PrivatePacket
    {

		public CE_RECEIVE_IMEI()
            : base(0x32)
		{
		}
        private string _imeiNumber;
        public string ImeiNumber
        {
            get
            {
                return _imeiNumber;
            }
            set
            {
                _imeiNumber = value;
            }
        }

		public override void ToStream( Stream stream )
		{
				
			base.ToStream (stream);
			WriteBigEndianString( stream, _imeiNumber, 0x0a );		
		}

		public override void Parse( byte[] data, ref int byteIndex )
		{
			// The base fields must be consumed first so that byteIndex points at the first IMEI
			// byte when the remaining length is worked out.
			base.Parse( data, ref byteIndex ); 
            // Have to parse not delimited as new OS Adds Null to end of packet.
            ReadBigEndianNullMaxLengthString(data, ref byteIndex, ref _imeiNumber, data.Length - byteIndex);
		}

        public override string ToString()
        {
            return string.Format("IMEI number {0}", _imeiNumber);
        }
    }
	

}
