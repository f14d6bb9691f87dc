/*
 * Carries a logout report (odometer, total fuel, a serial, a pallet count and, from version 3, a
 * forced-logout flag) and converts it to and from the segment's Data bytes. GetBytes and
 * DecodeData walk the same field order and branch on Version in the same places, so the Version
 * the segment holds when GetBytes runs picks the layout that is written. GetBytes does not change
 * Version, and a new segment starts at version 3.
 */
using System;
using System.Text;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics
{
    public class LogoutSegment : SegmentLayer
    {
        public int Odometer
        {
            get
            {
                return _odometer;
            }
            set
            {
                _odometer = value;
            }
        }
        private int _odometer;

        public int TotalFuel
        {
            get
            {
                return _totalFuel;
            }
            set
            {
                _totalFuel = value;
            }
        }
        private int _totalFuel;

        /// <summary>
        /// Serial is kept as text, but below version 2 it crosses the wire as a 4-byte integer, so
        /// only numeric serials survive there.
        /// </summary>
        public string Serial
        {
            get
            {
                return _serial;
            }
            set
            {
                _serial = value;
            }
        }
        public int PalletsCount
        {
            get
            {
                return _palletsCount;
            }
            set
            {
                _palletsCount = value;
            }
        }

        private string _serial;
        public bool ForcedLogoutFromBase
        {
            get
            {
                return _forcedLogoutFromBase;
            }
            set
            {
                _forcedLogoutFromBase = value;
            }
        }
        private int _palletsCount;
        private bool _forcedLogoutFromBase;

        public LogoutSegment()
        {
            Version = 3;
            Type = (byte)LogisticsSegmentTypes.Logout;
        }

        /// <summary>
        /// Throws unless the source segment has the Logout type. The source's Version then controls
        /// how the serial is read and whether the forced-logout flag is present.
        /// </summary>
        public LogoutSegment(SegmentLayer segment)
        {
            if (segment.Type != (byte)LogisticsSegmentTypes.Logout)
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", LogisticsSegmentTypes.Logout, segment.Type));

            Version = segment.Version;
            Type = (byte)LogisticsSegmentTypes.Logout;
            Data = segment.Data;
            DecodeData();
        }

        public override byte[] GetBytes()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                BaseLayer.Write4ByteInteger(ms, _odometer);
                BaseLayer.Write4ByteInteger(ms, _totalFuel);
                // Below version 2 the serial is parsed as an integer. A null string gives 0, and
                // text that Convert.ToInt32 rejects, such as "A12" or a value too large for an
                // int, is written as 0. Leading zeros are lost: "007" is sent as 7 and decodes as
                // "7".
                if (Version < 2)
                {
                    int serial = 0;
                    try
                    {
                        serial = Convert.ToInt32(_serial);
                    }
                    catch { }
                    BaseLayer.Write4ByteInteger(ms, serial);
                }
                else
                {
                    BaseLayer.WriteString(ms, _serial, (byte)18);
                }
                BaseLayer.Write2ByteInteger(ms, _palletsCount);
                if (Version >= 3)
                {
                    BaseLayer.WriteBool(ms, _forcedLogoutFromBase);
                }
                Data = ms.ToArray();
                ms.Close();

                return base.GetBytes();
            }
        }

        /// <summary>
        /// Decodes the payload into the Data property
        /// </summary>
        /// <param name="payload">written by GetBytes</param>
        /// <returns>Number of bytes consumed</returns>
        public override int Decode(byte[] payload)
        {
            int payloadOffset = base.Decode(payload);
            DecodeData();

            return payloadOffset;
        }

        /// <summary>
        /// Mirrors GetBytes, starting from offset zero of Data.
        /// </summary>
        private void DecodeData()
        {
            int payloadOffset = 0;
            _odometer = BaseLayer.Read4ByteInteger(Data, ref payloadOffset);
            _totalFuel = BaseLayer.Read4ByteInteger(Data, ref payloadOffset);
            if (Version < 2)
            {
                // A version 1 numeric serial is turned back into its decimal text.
                _serial = BaseLayer.Read4ByteInteger(Data, ref payloadOffset).ToString();
            }
            else
            {
                _serial = BaseLayer.ReadString(Data, ref payloadOffset, (byte)18);
            }
            _palletsCount = BaseLayer.Read2ByteInteger(Data, ref payloadOffset);
            // Below version 3, ForcedLogoutFromBase is not read and keeps its earlier value.
            if (Version >= 3)
            {
                _forcedLogoutFromBase = BaseLayer.ReadBool(Data, ref payloadOffset);
            }
        }
    }
}
