/*
 * Defines packet type 0x50, a report that pairs an integer id with a one-byte sent flag. ToStream
 * writes the id with WriteBigEndian and then 0x01 or 0x00. Parse reads the id back with
 * ReadBigEndian and then the flag byte, in the same order.
 */
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO.Nec;
using System.IO;

namespace MelbeMex.Services.Phone.NecPhone
{
    public class CE_SMS_SENDING_REPORT : PrivatePacket
	{
	
		public CE_SMS_SENDING_REPORT()
            : base(0x50)
		{
        
		}

        private int _id;
        public int Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        private bool _sent;
        public bool Sent
        {
            get
            {
                return _sent;
            }
            set
            {
                _sent = value;
            }
        }

		public override void ToStream( Stream stream )
		{
				
			base.ToStream (stream);
			// The id must come before the flag, because Parse reads them in that order.
			WriteBigEndian( stream, _id );
            if (_sent)
            {
                stream.WriteByte(0x01);
            }
            else
            {
                stream.WriteByte(0x00);
            }
		}

		public override void Parse( byte[] data, ref int byteIndex )
		{
			base.Parse( data, ref byteIndex );
			ReadBigEndian( data, ref byteIndex, ref _id );
            // The flag is cleared first, so any byte other than exactly 0x01 (for example 0x02)
            // leaves Sent false.
            _sent = false;
            // Reads the flag and advances byteIndex past it, so the caller's index points at
            // the byte after the flag afterwards.
            if (data[byteIndex++] == 0x01)
            {
                _sent = true;
            }
		}

        public override string ToString()
        {
            return string.Format("SMS Sending report {0}, sent {1}", _id, _sent);
        }
	}

}
