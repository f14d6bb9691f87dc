/*
 * Represents a forced-logout command whose payload grows with its version: nothing at version 1, a
 * driver user id from version 2, and fleet, vehicle, message text and a from-base flag from
 * version 3. GetBytes and DecodeData apply the same version checks in the same order. GetBytes
 * keeps whatever Version the segment holds, which is 3 for a new segment.
 */
using System;
using System.Text;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics
{
    public class SendForceLogoutSegment : SegmentLayer
    {
        public int DriverUserId
        {
            get
            {
                return _driverUserId;
            }
            set
            {
                _driverUserId = value;
            }
        }
        private int _driverUserId;
        public int FleetId
        {
            get
            {
                return _fleetId;
            }
            set
            {
                _fleetId = value;
            }
        }
        private int _fleetId;
        public int VehicleId
        {
            get
            {
                return _vehicleId;
            }
            set
            {
                _vehicleId = value;
            }
        }
        private int _vehicleId;
        public string Message
        {
            get
            {
                return _message;
            }
            set
            {
                _message = value;
            }
        }
        private string _message;
        public bool FromBase
        {
            get
            {
                return _fromBase;
            }
            set
            {
                _fromBase = value;
            }
        }
        private bool _fromBase;

        public SendForceLogoutSegment()
        {
            Version = 3;
            Type = (byte)LogisticsSegmentTypes.SendForceLogout;
        }

        /// <summary>
        /// Throws unless the source is a SendForceLogout segment. The source's Version then decides
        /// which fields DecodeData reads.
        /// </summary>
        public SendForceLogoutSegment(SegmentLayer segment)
        {
            if (segment.Type != (byte)LogisticsSegmentTypes.SendForceLogout)
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", LogisticsSegmentTypes.SendForceLogout, segment.Type));
            Version = segment.Version;
            Type = (byte)LogisticsSegmentTypes.SendForceLogout;
            Data = segment.Data;
            DecodeData();
        }

        public override byte[] GetBytes()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // At version 1 neither block runs, so Data becomes an empty array and the segment
                // carries no fields.
                if (Version >= 2)
                {
                    BaseLayer.Write4ByteInteger(ms, _driverUserId);
                }
                // The version 3 fields follow the driver id directly, in the order fleet, vehicle,
                // message, flag, which DecodeData must match.
                if (Version >= 3)
                {
                    BaseLayer.Write4ByteInteger(ms, _fleetId);
                    BaseLayer.Write4ByteInteger(ms, _vehicleId);
                    BaseLayer.WriteString(ms, _message, (byte)18);
                    BaseLayer.WriteBool(ms, _fromBase);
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
            // The count comes from the base Decode, and DecodeData then reads Data from offset
            // zero.
            int payloadOffset = base.Decode(payload);
            DecodeData();

            return payloadOffset;
        }

        private void DecodeData()
        {
            // Only the driver id is reset before reading, so a version 1 segment decodes it as 0.
            // Below version 3, fleet, vehicle, message and the flag keep their earlier values.
            _driverUserId = 0;
            int payloadOffset = 0;
            if (Version >= 2)
            {
                _driverUserId = BaseLayer.Read4ByteInteger(Data, ref payloadOffset);
            }

            if (Version >= 3)
            {
                _fleetId = BaseLayer.Read4ByteInteger(Data, ref payloadOffset);
                _vehicleId = BaseLayer.Read4ByteInteger(Data, ref payloadOffset);
                _message = BaseLayer.ReadString(Data, ref payloadOffset, (byte)18);
                _fromBase = BaseLayer.ReadBool(Data, ref payloadOffset);
            }
        }
    }
}
