/*
 * Builds and parses the request-download-segment segment. It carries the same identifying fields
 * as the header request, followed by the number of the segment wanted. GetBytes packs the fields
 * into Data and defers to SegmentLayer.GetBytes. Decode and the SegmentLayer constructor both
 * rebuild the properties through DecodeData. SegmentNumber is the last field on both sides, so any
 * new field must be added after it in GetBytes and DecodeData alike.
 */
using System;
using System.Text;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Downloads
{
    public class RequestDownloadSegment : SegmentLayer
    {
        private int _fleet;
        public int Fleet
        {
            get
            {
                return _fleet;
            }
            set
            {
                _fleet = value;
            }
        }

        private int _vehicle;
        public int Vehicle
        {
            get
            {
                return _vehicle;
            }
            set
            {
                _vehicle = value;
            }
        }

        private DownloadTypes _downloadType;
        public DownloadTypes DownloadType
        {
            get
            {
                return _downloadType;
            }
            set
            {
                _downloadType = value;
            }
        }

        private string _name;
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        private int _major;
        public int Major
        {
            get
            {
                return _major;
            }
            set
            {
                _major = value;
            }
        }

        private int _minor;
        public int Minor
        {
            get
            {
                return _minor;
            }
            set
            {
                _minor = value;
            }
        }

        private int _segmentNumber;
        public int SegmentNumber
        {
            get
            {
                return _segmentNumber;
            }
            set
            {
                _segmentNumber = value;
            }
        }

        /// <summary>
        /// Starts as Version 1 with type code 102 so that a new request serializes under its own
        /// segment type.
        /// </summary>
        public RequestDownloadSegment()
        {
            this.Version = 1;
            this.Type = (int)DownloadSegmentTypes.RequestDownloadSegment;
        }

        /// <summary>
        /// Throws for any segment whose Type is not 102, then copies Version and Data and decodes
        /// them straight away. A malformed Data therefore fails here, not later.
        /// </summary>
        public RequestDownloadSegment(SegmentLayer segment)
        {
            if (segment.Type != (int)DownloadSegmentTypes.RequestDownloadSegment) throw new Exception(String.Format("Can only create a segment of type {0}, not {1}", DownloadSegmentTypes.RequestDownloadSegment, segment.Type));

            this.Version = segment.Version;
            this.Type = (int)DownloadSegmentTypes.RequestDownloadSegment;
            this.Data = segment.Data;

            this.DecodeData();
        }

        /// <summary>
        /// Fields are written in a fixed order, and base.GetBytes is called only after Data holds
        /// them.
        /// </summary>
        public override byte[] GetBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                BaseLayer.Write4ByteInteger(stream, this.Fleet);
                BaseLayer.Write4ByteInteger(stream, this.Vehicle);
                stream.WriteByte((byte)this.DownloadType);
                BaseLayer.WriteString(stream, this.Name, 18);
                // Major and Minor are cast to byte, so only values from 0 to 255 survive a round
                // trip. For example, Minor 256 is read back as 0.
                stream.WriteByte((byte)this.Major);
                stream.WriteByte((byte)this.Minor);
                // SegmentNumber goes through the 2-byte writer, and DecodeData reads it with the
                // matching 2-byte reader.
                BaseLayer.Write2ByteInteger(stream, this.SegmentNumber);
                this.Data = stream.ToArray();
                stream.Close();
                return base.GetBytes();
            }
        }

        /// <summary>
        /// Keeps base.Decode's return value. DecodeData must run afterwards because it reads the
        /// Data that base.Decode leaves.
        /// </summary>
        public override int Decode(byte[] payload)
        {
            int ret = base.Decode(payload);
            DecodeData();
            return ret;
        }

        private void DecodeData()
        {
            int index = 0;
            this.Fleet = BaseLayer.Read4ByteInteger(this.Data, ref index);
            this.Vehicle = BaseLayer.Read4ByteInteger(this.Data, ref index);
            // The cast accepts any byte, including one with no named DownloadTypes member. If Data
            // is too short, indexing throws IndexOutOfRangeException.
            this.DownloadType = (DownloadTypes)this.Data[index];
            index++;
            this.Name = BaseLayer.ReadString(this.Data, ref index, 18);
            this.Major = this.Data[index];
            index++;
            this.Minor = this.Data[index];
            index++;
            this.SegmentNumber = BaseLayer.Read2ByteInteger(this.Data, ref index);
        }
    }
}
