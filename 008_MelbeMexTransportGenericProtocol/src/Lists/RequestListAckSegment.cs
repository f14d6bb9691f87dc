/*
 * Acknowledges a list request with a segment whose data is just an encoded ListId. GetBytes
 * encodes the ListId into Data before handing off to the base class. The copying constructor and
 * Decode both fill Data and then parse the ListId out of it.
 */
using System;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
    public class RequestListAckSegment : SegmentLayer
    {
        public const LogisticsSegmentTypes SegmentType = LogisticsSegmentTypes.RequestListAck;

        #region public members
        private ListId _listId = new ListId();

        public ListId ListId
        {
            get { return _listId; }
            set { _listId = value; }
        }
        #endregion
        #region constructors
        public RequestListAckSegment()
        {
            Version = 1;
            Type = (byte)SegmentType;
        }

        /// <summary>
        /// Wraps an already parsed generic segment. It throws if the segment's type byte is not
        /// RequestListAck, then parses the ListId from the copied Data.
        /// </summary>
        public RequestListAckSegment(SegmentLayer segment)
        {
            if (segment.Type != (byte)SegmentType)
                throw (new Exception(string.Format("Can only create a segment of type {0}, not {1}", SegmentType, segment.Type)));

            Version = segment.Version;
            Type = (byte)SegmentType;
            Data = segment.Data;

            DecodeData();
        }
        #endregion
        #region helper methods

        public override byte[] GetBytes()
        {
            using (var s = new MemoryStream())
            {
                _listId.Encode(s);

                Data = s.ToArray();
                s.Close();

                return base.GetBytes();
            }
        }

        /// <summary>
        /// Parses a raw data payload from a message.
        /// </summary>
        /// <param name="payload">raw payload</param>
        /// <returns>number of bytes parsed/consumed for this segment</returns>
        public override int Decode(byte[] payload)
        {
            int index = base.Decode(payload);
            DecodeData();

            return index;
        }

        private void DecodeData()
        {
            var index = 0;
            // A fresh ListId replaces the previous one so that earlier values are not mixed with
            // the parsed ones; parsing starts at offset 0 of Data.
            _listId = new ListId();
            _listId.Decode(Data, ref index);
        }
        #endregion
    }
}
