using System;
using System.Linq;

namespace MelbeMex.Transport.GenericProtocol.Logistics.IncidentReport
{
    #region UnitCreatedIncidentAckSegment

    #region docs
    /// <summary>
    /// Used to support the <see cref="UnitCreatedIncidentAckSegment" /> segment carried by a LogisticsPayload
    /// </summary>
    #endregion
    public class UnitCreatedIncidentAckSegment : SegmentLayer
    {
        /// <summary>
        /// The type code written into every header of this segment; the framework matches on it to
        /// pick this class when decoding.
        /// </summary>
        public const LogisticsSegmentTypes SegmentType = LogisticsSegmentTypes.UnitCreatedIncidentAck;

        #region constructors

        #region docs
        /// <summary>
        /// Default constructor
        /// </summary>
        #endregion
        public UnitCreatedIncidentAckSegment()
        {
            // Version 1 carries exactly two 4-byte integers, the server incident id followed by
            // the terminal's own id.
            Version = 1;
            Type    = (short) SegmentType;
        }

        #region docs
        /// <summary>
        /// Used by framework.  Createes a new object from the given segment.  This will decode the incoming data so that
        /// the specific values can be retrieved.
        /// </summary>
        /// <param name="segment">The segment to create the object from</param>
        #endregion
        public UnitCreatedIncidentAckSegment(SegmentLayer segment) : base(segment)
        {
            // Guards against wrapping a segment of another type, whose data would be misread as
            // the two ids below.
            if (segment.Type != (short) SegmentType)
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", SegmentType, segment.Type));

            // The incoming header values are kept so that re-encoding reproduces the same version
            // the sender used.
            Version = segment.Version;
            Type    = (short) SegmentType;
            Data    = segment.Data;
            // Decoding at construction means both ids are usable as soon as the framework hands
            // this object over.
            DecodeData();
        }
        #endregion

#region members

        private int _incidentId;
        private int _unitCreatedId;

#endregion

#region properties

        #region docs
        /// <summary>
        /// The unique id of the incident
        /// </summary>
        #endregion
        public int IncidentId
        {
            get { return _incidentId;  }
            set { _incidentId = value; }
        }

        #region docs
        /// <summary>
        /// The terminal's id of the incident, this is what was passed up in the <see cref="UnitCreatedIncidentSegment" />
        /// </summary>
        #endregion
        public int UnitCreatedId
        {
            get { return _unitCreatedId;  }
            set { _unitCreatedId = value; }
        }
#endregion

#region methods

        #region docs
        /// <summary>
        /// Gets the bytes fro the segment, including the header.
        /// </summary>
        /// <returns>The encoded bytes for the segment</returns>
        #endregion
        public override byte[] GetBytes()
        {
            using (var dataStream = new System.IO.MemoryStream())
            {
                // Field order is part of the wire format: incident id first, then the unit-created
                // id, 8 bytes in all.
                Write4ByteInteger(dataStream, _incidentId);
                Write4ByteInteger(dataStream, _unitCreatedId);

                // Data must be filled before the base call, because the base builds the header and
                // body from it.
                Data = dataStream.ToArray();
                return base.GetBytes();
            }
        }

        #region docs
        /// <summary>
        /// Decodes to bytes into actual instances of segments
        /// </summary>
        /// <param name="payload">The encoded message</param>
        /// <returns>The length consumed by this segment</returns>
        #endregion
        public override int Decode(byte[] payload)
        {
            // The base decode fills the header and Data; the ids can only be read after that.
            int returnValue  = base.Decode(payload);
            DecodeData();
        
            return returnValue;
        }

        private void DecodeData()
        {
            // Data holds only this segment's body, so reading starts at zero rather than at an
            // offset into the payload.
            int index = 0;
            _incidentId  = Read4ByteInteger(Data, ref index);
            _unitCreatedId  = Read4ByteInteger(Data, ref index);
        }
#endregion
    }
    #endregion
}
