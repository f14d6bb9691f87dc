using System;
using System.Linq;

namespace MelbeMex.Transport.GenericProtocol.Logistics.DefectReport
{
    #region DefectNoteSegment

    #region docs
    /// <summary>
    /// Used to support the <see cref="DefectNoteSegment" /> segment carried by a LogisticsPayload
    /// </summary>
    #endregion
    public class DefectNoteSegment : SegmentLayer
    {
        /// <summary>
        /// The type code that routes this body to this class when a segment is decoded.
        /// </summary>
        public const LogisticsSegmentTypes SegmentType = LogisticsSegmentTypes.DefectNote;

        #region constructors

        #region docs
        /// <summary>
        /// Default constructor
        /// </summary>
        #endregion
        public DefectNoteSegment()
        {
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
        public DefectNoteSegment(SegmentLayer segment) : base(segment)
        {
            // A segment of any other type is rejected before its body is read as a defect id and a
            // note.
            if (segment.Type != (short) SegmentType)
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", SegmentType, segment.Type));

            // The sender's version is kept, so the segment is re-encoded with that version.
            Version = segment.Version;
            Type    = (short) SegmentType;
            Data    = segment.Data;
            DecodeData();
        }
        #endregion

#region members

        private int     _defectId;
        private string  _note;
#endregion

#region properties

        #region docs
        /// <summary>
        /// The id of the defect being returne
        /// </summary>
        #endregion
        public int DefectId
        {
            get { return _defectId;  }
            set { _defectId = value; }
        }

        #region docs
        /// <summary>
        /// The note being returned, this is opaque, by has no meaning other that to 
        /// display it to the user as is.
        /// </summary>
        #endregion
        public string Note
        {
            get { return _note;  }
            set { _note = value; }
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
            using(var dataStream = new System.IO.MemoryStream())
            {
                Write4ByteInteger(dataStream, _defectId);
                // The note follows the 4-byte id, written with the message-forward string options,
                // and is read back the same way.
                WriteString(dataStream, _note, MessageForwardStringOptions);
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
            // The header must be decoded first, because that fills Data for DecodeData to read.
            int returnValue  = base.Decode(payload);
            DecodeData();
        
            return returnValue;
        }

        private void DecodeData()
        {
            // Data holds only this segment's body, so reading begins at zero.
            int index   = 0;
            _defectId   = Read4ByteInteger(Data, ref index);
            _note       = ReadString(Data, ref index, MessageForwardStringOptions);
        }
#endregion
    }
    #endregion
}
