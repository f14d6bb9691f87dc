using System;
using System.Linq;

namespace MelbeMex.Transport.GenericProtocol.Logistics.IncidentReport
{
    #region UnitCreatedIncidentSegment

    #region docs
    /// <summary>
    /// Used to support the <see cref="UnitCreatedIncidentSegment" /> segment carried by a LogisticsPayload
    /// </summary>
    #endregion
    public class UnitCreatedIncidentSegment : SegmentLayer
    {
        public const LogisticsSegmentTypes SegmentType = LogisticsSegmentTypes.UnitCreatedIncident;

        #region constructors

        #region docs
        /// <summary>
        /// Default constructor
        /// </summary>
        #endregion
        public UnitCreatedIncidentSegment()
        {
            // Version 2 is passed on to the incident decoder, which uses it to decide which fields
            // are present.
            Version = 2;
            Type    = (short) SegmentType;
        }

        #region docs
        /// <summary>
        /// Used by framework.  Createes a new object from the given segment.  This will decode the incoming data so that
        /// the specific values can be retrieved.
        /// </summary>
        /// <param name="segment">The segment to create the object from</param>
        #endregion
        public UnitCreatedIncidentSegment(SegmentLayer segment) : base(segment)
        {
            // Rejects any segment whose type does not match, so that foreign data is never parsed
            // as an incident.
            if (segment.Type != (short) SegmentType)
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", SegmentType, segment.Type));

            // The sender's version is kept, not the default, because it controls how the incident
            // body is decoded.
            Version = segment.Version;
            Type    = (short) SegmentType;
            Data    = segment.Data;
            DecodeData();
        }
        #endregion

#region members

        private UnitCreatedIncident _incident;

#endregion

#region properties

        #region docs
        /// <summary>
        /// The incident being transmitted
        /// </summary>
        #endregion
        public UnitCreatedIncident Incident
        {
            get { return _incident;  }
            set { _incident = value; }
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
            // Requires Incident to be set before encoding; the incident writes the whole body
            // itself.
            Data = _incident.EncodePayload();
            return base.GetBytes();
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
            int returnValue  = base.Decode(payload);
            DecodeData();
        
            return returnValue;
        }

        private void DecodeData()
        {
            int index   = 0;
            // A fresh incident is built on every decode, so values from an earlier decode never
            // leak into this one.
            _incident = new UnitCreatedIncident();

            // The segment version is forwarded so the incident reads only the fields that version
            // carries.
            _incident.DecodePayload(Data, ref index, Version);
        }
#endregion
    }
    #endregion
}
