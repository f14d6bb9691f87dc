/*
 * Carries a job dispatch id, a leg id, a title and an address as a segment body. GetBytes writes
 * the two ids as four-byte integers and then the title and address as standard-length UTF-8
 * strings into Data before calling base.GetBytes. DecodeData reads the same four fields back in
 * the same order, and both Decode and the copying constructor run it.
 */
using System;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
    /// <summary>
    /// Segment carrying an updated title and address for a leg.
    /// </summary>
    public class UpdateLegInfoSegment : SegmentLayer
    {
        private int _jobDispatchId;
        private int _legId;
        private string _title;
        private string _address;

        public int JobDispatchId
        {
            get { return _jobDispatchId; }
            set { _jobDispatchId = value; }
        }

        public int LegId
        {
            get { return _legId; }
            set { _legId = value; }
        }

        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        public string Address
        {
            get { return _address; }
            set { _address = value; }
        }

        public UpdateLegInfoSegment()
        {
            Version = 1;
            Type = (int)LogisticsSegmentTypes.UpdateLegInfo;
        }

        /// <summary>
        /// Throws unless the source segment's type is UpdateLegInfo; otherwise it copies Version
        /// and Data and parses them immediately.
        /// </summary>
        public UpdateLegInfoSegment(SegmentLayer segment)
        {
            if (segment.Type != (int)LogisticsSegmentTypes.UpdateLegInfo)
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}",
                    LogisticsSegmentTypes.UpdateLegInfo, segment.Type));

            Version = segment.Version;
            Type = (int)LogisticsSegmentTypes.UpdateLegInfo;
            Data = segment.Data;
            DecodeData();
        }

        public override byte[] GetBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                Write4ByteInteger(stream, _jobDispatchId);
                Write4ByteInteger(stream, _legId);
                WriteString(stream, _title, (byte)ExtendedTypes.UTF8StringStandardLength);
                WriteString(stream, _address, (byte)ExtendedTypes.UTF8StringStandardLength);
                Data = stream.ToArray();
                stream.Close();
                return base.GetBytes();
            }
        }

        public override int Decode(byte[] payload)
        {
            // base.Decode runs first and its index is returned unchanged after the fields are
            // parsed from Data.
            int index = base.Decode(payload);
            DecodeData();
            return index;
        }

        /// <summary>
        /// Reads from offset zero of Data. The field order must match GetBytes exactly, because
        /// this body has no version or size header that would allow unknown trailing bytes to be
        /// skipped.
        /// </summary>
        private void DecodeData()
        {
            int index = 0;
            _jobDispatchId = Read4ByteInteger(Data, ref index);
            _legId = Read4ByteInteger(Data, ref index);
            _title = ReadString(Data, ref index, (byte)ExtendedTypes.UTF8StringStandardLength);
            _address = ReadString(Data, ref index, (byte)ExtendedTypes.UTF8StringStandardLength);
        }
    }
}
