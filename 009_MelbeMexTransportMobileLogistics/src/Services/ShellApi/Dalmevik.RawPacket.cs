/*
 * Two ShellApi command packets built on SegmentLayer. Each one encodes its fields into Data in
 * GetBytes before the base class frames it. Each decodes Data back into fields after base.Decode,
 * or when built from an existing segment whose type must match. Start navigation carries latitude,
 * longitude and a null-terminated name, and start phone call carries a null-terminated number.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Services.ShellApi
{
    using System;
    using System.IO;
    using MelbeMex.Transport.GenericProtocol;

    /// <summary>
    /// Summary description for StartNavigationPacket.
    /// </summary>
    public class StartNavigationPacket : SegmentLayer
    {
        private float _latitude;
        private float _longitude;
        private string _name;
        public float Latitude
        {
            get { return _latitude; }
            set { _latitude = value; }
        }
        public float Longitude
        {
            get { return _longitude; }
            set { _longitude = value; }
        }
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public StartNavigationPacket()
        {
            Version = 1;
            Type = (byte) ShellApiCommandTypes.StartNavigation;
        }

        /// <summary>
        /// Takes the version and payload of an already-decoded generic segment and parses them at
        /// once. A different command type throws before anything is copied.
        /// </summary>
        public StartNavigationPacket(SegmentLayer segment)
        {
            if(segment.Type != (byte) ShellApiCommandTypes.StartNavigation)
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", ShellApiCommandTypes.StartNavigation, segment.Type));

            Version = segment.Version;
            Type = (byte) ShellApiCommandTypes.StartNavigation;
            Data = segment.Data;
            DecodeData();
        }

        #region BaseLayer overridden members

        /// <summary>
        /// The layout is a 4-byte latitude, a 4-byte longitude, then the null-terminated name.
        /// </summary>
        public override byte[] GetBytes()
        {
            MemoryStream str = new MemoryStream();

            Write4ByteUInteger(str, ConvLatLon(_latitude));

            Write4ByteUInteger(str, ConvLatLon(_longitude));

            WriteString(str, _name, StringType.StringNullTerminated);

            // Data must be filled before base.GetBytes, which serialises it.
            Data = str.ToArray();

            str.Close();

            return base.GetBytes();
        }

        public override int Decode(byte[] payload)
        {
            int res = base.Decode(payload);

            DecodeData();

            return res;
        }

        #endregion

        #region Private function

        /// <summary>
        /// Reads fields in the same order GetBytes writes them, with ptr moving past each one.
        /// </summary>
        private void DecodeData()
        {
            int ptr = 0;

            _latitude = ConvLatLon(Read4ByteUInteger(Data, ref ptr));
            _longitude = ConvLatLon(Read4ByteUInteger(Data, ref ptr));
            _name = ReadString(Data, ref ptr, StringType.StringNullTerminated);
        }

        /// <summary>
        /// The magnitude is in units of 1/600000 degree, and bit 0x10000000 marks a negative value.
        /// For example, 0x10000000 + 30,000,000 gives −50.0, since 30,000,000 / 600,000 = 50.
        /// </summary>
        protected float ConvLatLon(uint uiLatLon)
        {
            uint uiLatLonOut = 0;
            double dLatLong = 0.0;
            bool bNeg = false;

            if ((uiLatLon & 0x10000000) == 0x10000000)
            {
                uiLatLonOut = uiLatLon - 0x10000000;
                bNeg = true;
            }
            else
            {
                uiLatLonOut = uiLatLon;
            }
            dLatLong = (Convert.ToDouble(uiLatLonOut)) / 600000;

            if (bNeg)
                dLatLong *= (-1);

            return (float) dLatLong;
        }


        /// <summary>
        /// Positive values are scaled directly, for example 33.5 → 20,100,000. Negative values add
        /// the flag bit, so −33.5 → 20,100,000 + 268,435,456 = 288,535,456. Magnitudes must stay
        /// below 0x10000000 for the flag to decode correctly.
        /// </summary>
        protected uint ConvLatLon(float dLatLon)
        {
            uint iResult = 0;
            if (dLatLon < 0)
            {
                iResult = (Convert.ToUInt32((dLatLon*(-1))*600000));
                iResult += 0x10000000; // Negative numbers are flagged by this bit
            }
            else
            {
                iResult = (Convert.ToUInt32(dLatLon*600000));
            }
            return iResult;
        }
        #endregion
    }

    /// <summary>
    /// Summary description for StartPhoneCallPacket.
    /// </summary>
    public class StartPhoneCallPacket : SegmentLayer
    {
        private string _phoneNumber;
        public string PhoneNumber
        {
            get { return _phoneNumber; }
            set { _phoneNumber = value; }
        }
 
        public StartPhoneCallPacket()
        {
            Version = 1;
            Type = (byte) ShellApiCommandTypes.StartPhoneCall;
            // The empty default keeps GetBytes from writing a null number when none was set.
            _phoneNumber = string.Empty;
        }

        public StartPhoneCallPacket(SegmentLayer segment)
        {
            if(segment.Type != (byte) ShellApiCommandTypes.StartPhoneCall)
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", ShellApiCommandTypes.StartPhoneCall, segment.Type));

            Version = segment.Version;
            Type = (byte) ShellApiCommandTypes.StartPhoneCall;
            _phoneNumber = string.Empty;
            Data = segment.Data;
            DecodeData();
        }

        #region BaseLayer overridden members

        /// <summary>
        /// The payload is only the null-terminated phone number.
        /// </summary>
        public override byte[] GetBytes()
        {
            MemoryStream str = new MemoryStream();

            WriteString(str, _phoneNumber, StringType.StringNullTerminated);

            Data = str.ToArray();

            str.Close();

            return base.GetBytes();
        }

        public override int Decode(byte[] payload)
        {
            int res = base.Decode(payload);

            DecodeData();

            return res;
        }
        #endregion

        #region Private function

        /// <summary>
        /// Reads the number from the start of Data up to its terminator.
        /// </summary>
        private void DecodeData()
        {
            int ptr = 0;

            _phoneNumber = ReadString(Data, ref ptr, StringType.StringNullTerminated);
        }
        #endregion
    }
}
