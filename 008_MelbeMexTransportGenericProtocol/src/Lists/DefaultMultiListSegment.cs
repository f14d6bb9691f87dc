/*
 * A segment whose data carries one default multi-list. Constructing it from a generic segment, or
 * calling Decode, rebuilds the list from Data. GetBytes re-encodes the list into Data before the
 * base class frames it.
 */
using System;
using System.Text;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
    /// <summary>
    /// Version 1 = Original
    /// </summary>
    public class DefaultMultiListSegment : SegmentLayer
    {
        private ListDefaultList _defaultMultiList;

        public DefaultMultiListSegment() : base()
        {
            this.Version = 1;
            this.Type = (byte)LogisticsSegmentTypes.SendMultiList;
            _defaultMultiList = new ListDefaultList();
        }

        /// <summary>
        /// Throws unless the generic segment carries the multi-list type. Otherwise it takes that
        /// segment's version and raw data and decodes them at once.
        /// </summary>
        public DefaultMultiListSegment(SegmentLayer segment)
            : base()
        {
            if (segment.Type != (byte)LogisticsSegmentTypes.SendMultiList)
            {
                throw new Exception(
                    String.Format("Can only create a segment of type {0}, not {1}",
                                  LogisticsSegmentTypes.SendMultiList,
                                  segment.Type));
            }

            this.Version = segment.Version;
            this.Type = (byte)LogisticsSegmentTypes.SendMultiList;
            this.Data = segment.Data;

            this.DecodeData();
        }

        public ListDefaultList DefaultMultiList
        {
            get { return _defaultMultiList; }
            set { _defaultMultiList = value; }
        }

        /// <summary>
        /// Data is regenerated on every call, so changes made to DefaultMultiList after decoding
        /// are the ones sent.
        /// </summary>
        public override byte[] GetBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                _defaultMultiList.Encode(stream);
                this.Data = stream.ToArray();
                stream.Close();
                return base.GetBytes();
            }
        }

        public override int Decode(byte[] payload)
        {
            int result = base.Decode(payload);
            this.DecodeData();
            return result;
        }

        /// <summary>
        /// Starts at index 0 because Data holds only this segment's body, and it always creates a
        /// new list object instead of reusing the old one.
        /// </summary>
        private void DecodeData()
        {
            int index = 0;
            _defaultMultiList = new ListDefaultList();
            _defaultMultiList.Decode(this.Data, ref index);
        }
    }
}
