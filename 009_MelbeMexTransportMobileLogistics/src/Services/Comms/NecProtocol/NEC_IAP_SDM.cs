/*
 * Carries a UTC time, a spec version string, a vehicle category, an axle count, a mass status and
 * an optional TCM number as a PrivatePacket built with 16. ToStream writes the base part and then
 * these fields in a fixed order. Parse reads them back in the same order from a byte array,
 * advancing the shared index past each one. The TCM property hides the stored value when the mass
 * status is NoLoad, but ToStream and ToString use the stored value directly.
 */
using System;
using System.IO;
using MelbeMex.Sys.IO;
using MelbeMex.Sys.IO.Nec;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol
{
    public class NEC_IAP_SDM : PrivatePacket
    {
        public NEC_IAP_SDM() : base(16) { }

        /// <summary>
        /// tcm may be null, in which case ToStream writes 0 for it.
        /// </summary>
        public NEC_IAP_SDM(DateTime utcDateTime, string specVersion, ushort vehicleCategory, byte noOfAxles, IAPMassStatus massStatus, float? tcm )
            : base(16)
        {
            _UTCDateTime = utcDateTime;
            _IAPSpecVersion = specVersion;
            _vehicleCategory = vehicleCategory;
            _noOfAxles = noOfAxles;
            _massStatus = massStatus;
            _tcm = tcm;
        }

        private DateTime _UTCDateTime;

        /// <summary>
        /// UTC date time
        /// </summary>
        public DateTime UTCDateTime
        {
            get { return _UTCDateTime; }
            set { _UTCDateTime = value; }
        }

        private string _IAPSpecVersion;

        public string IAPSpecVersion
        {
            get { return _IAPSpecVersion; }
            set { _IAPSpecVersion = value; }
        }

        private ushort _vehicleCategory;

        public ushort VehicleCategory
        {
            get { return _vehicleCategory; }
            set { _vehicleCategory = value; }
        }

        private byte _noOfAxles;

        /// <summary>
        /// Length 1 byte
        /// </summary>
        public byte NoOfAxles
        {
            get { return _noOfAxles; }
            set { _noOfAxles = value; }
        }

        private IAPMassStatus _massStatus;

        /// <summary>
        /// Mass status
        /// </summary>
        public IAPMassStatus MassStatus
        {
            get { return _massStatus; }
            set { _massStatus = value; }
        }

        private float? _tcm;
        /// <summary>
        /// Null when the mass status is no load
        /// </summary>
        public float? TCM
        {
            get 
            {
                // Returns null for NoLoad even when a value was set or parsed; the field still
                // keeps that value.
                if( _massStatus == IAPMassStatus.NoLoad )
                    return null;

                return _tcm;
            }
            set { _tcm = value; }
        }

        public override void ToStream(Stream stream)
        {
            base.ToStream(stream);

            // The date goes out as six single bytes, day first, with a year of 2000 + n sent as n.
            // The & 0xff keeps each value in byte range so Convert.ToByte does not overflow.
            WriteBigEndian(stream, Convert.ToByte(_UTCDateTime.Day & 0xff));
            WriteBigEndian(stream, Convert.ToByte(_UTCDateTime.Month & 0xff));
            WriteBigEndian(stream, Convert.ToByte((_UTCDateTime.Year - 2000) & 0xff));
            WriteBigEndian(stream, Convert.ToByte(_UTCDateTime.Hour & 0xff));
            WriteBigEndian(stream, Convert.ToByte(_UTCDateTime.Minute & 0xff));
            WriteBigEndian(stream, Convert.ToByte(_UTCDateTime.Second & 0xff));

            // The version is written as 5 bytes, padded with spaces.
            WriteBigEndianFixedLengthString(stream, _IAPSpecVersion, 5, (byte)' ');

            WriteBigEndian(stream, _vehicleCategory);
            WriteBigEndian(stream, _noOfAxles);
            WriteBigEndian(stream, Convert.ToByte((int)_massStatus & 0xff));
            // TCM is sent as a 32-bit unsigned count of tenths: 12.3 is written as 123, and a null
            // TCM as 0.
            WriteBigEndian(stream, Convert.ToUInt32((_tcm ?? 0) * 10));

        }

        /// <summary>
        /// The base part is read first, then the fields, advancing byteIndex past each one.
        /// </summary>
        public override void Parse(byte[] data, ref int byteIndex)
        {
            base.Parse(data, ref byteIndex);

            byte day = data[byteIndex++];
            byte month = data[byteIndex++];
            byte year = data[byteIndex++];
            byte hour = data[byteIndex++];
            byte min = data[byteIndex++];
            byte sec = data[byteIndex++];

            // An out-of-range day, month or time byte makes the DateTime constructor throw.
            _UTCDateTime = new DateTime(year + 2000, month, day, hour, min, sec);

            ReadBigEndianFixedLengthString(data, ref byteIndex, ref _IAPSpecVersion, 4);
            ReadBigEndian(data, ref byteIndex, ref _vehicleCategory);
            ReadBigEndian(data, ref byteIndex, ref _noOfAxles);
            // The status byte goes through its decimal text, and Enum.Parse accepts any number
            // this way, even one that names no member.
            _massStatus = (IAPMassStatus)Enum.Parse(typeof(IAPMassStatus), data[byteIndex++].ToString(), true);

            uint tcm = 0;
            ReadBigEndian(data, ref byteIndex, ref tcm);
            // Dividing by 10 undoes the tenths encoding, so 123 gives 12.3. The value is stored
            // even for NoLoad, and only the TCM getter hides it.
            _tcm = ((float)tcm) / 10f;

        }

        public override string ToString()
        {
            return string.Format(
                "UTCDateTime: {0}, IAPSpecVersion: {1}, VehicleCategory: {2}, NoOfAxles: {3}, MassStatus: {4}, TCM: {5}",
                new object[] 
                {
                    _UTCDateTime,
                    _IAPSpecVersion,
                    _vehicleCategory,
                    _noOfAxles,
                    _massStatus,
                    _tcm ?? 0
                }
                );
        }
    }
}
