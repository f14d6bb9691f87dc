/*
 * Builds and parses the download-header segment. It carries the download's type, name, version
 * bytes, segment count, checksum, force-update flag and, from segment version 2, a download URL.
 * GetBytes writes every field into Data and defers to SegmentLayer.GetBytes. Decode and the
 * SegmentLayer constructor read the fields back through DecodeData. The segment Version decides
 * whether DecodeData reads the trailing URL, so Version must be set before decoding. The
 * constructors set it themselves, and Decode relies on base.Decode to supply it.
 */
using System;
using System.Text;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Downloads
{
    public class SendDownloadHeader : SegmentLayer
    {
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

        private int _segmentCount;
        public int SegmentCount
        {
            get
            {
                return _segmentCount;
            }
            set
            {
                _segmentCount = value;
            }
        }

        private uint _checksum;
        public uint Checksum
        {
            get
            {
                return _checksum;
            }
            set
            {
                _checksum = value;
            }
        }

        private bool _forceUpdate;
        public bool ForceUpdate
        {
            get
            {
                return _forceUpdate;
            }
            set
            {
                _forceUpdate = value;
            }
        }

        private string _downloadUrl;
        public string DownloadUrl
        {
            get
            {
                return _downloadUrl;
            }
            set
            {
                _downloadUrl = value;
            }
        }

        /// <summary>
        /// Unlike the other segments, this one defaults to Version 2, so new headers carry the URL
        /// field and readers of version 2 or later expect it.
        /// </summary>
        public SendDownloadHeader()
        {
            this.Version = 2;
            this.Type = (int)DownloadSegmentTypes.SendDownloadHeader;
        }

        /// <summary>
        /// Throws unless Type is 111. Version is copied before DecodeData runs, because DecodeData
        /// checks it to decide whether the URL is present.
        /// </summary>
        public SendDownloadHeader(SegmentLayer segment)
        {
            if (segment.Type != (int)DownloadSegmentTypes.SendDownloadHeader) throw new Exception(String.Format("Can only create a segment of type {0}, not {1}", DownloadSegmentTypes.SendDownloadHeader, segment.Type));

            this.Version = segment.Version;
            this.Type = (int)DownloadSegmentTypes.SendDownloadHeader;
            this.Data = segment.Data;

            this.DecodeData();
        }

        public override byte[] GetBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                stream.WriteByte((byte)this.DownloadType);
                BaseLayer.WriteString(stream, this.Name, 18);
                stream.WriteByte((byte)this.Major);
                stream.WriteByte((byte)this.Minor);
                // SegmentCount and Checksum use the 4-byte writers, and ForceUpdate uses the bool
                // writer. DecodeData reads each of them back with the matching reader in the same
                // order.
                BaseLayer.Write4ByteInteger(stream, this.SegmentCount);
                BaseLayer.Write4ByteUInteger(stream, this.Checksum);
                BaseLayer.WriteBool(stream, this.ForceUpdate);
                // The URL is written whatever Version holds. A reader with Version below 2 stops
                // before it and leaves these bytes unread.
                BaseLayer.WriteString(stream, this.DownloadUrl, 18);
                this.Data = stream.ToArray();
                stream.Close();
                return base.GetBytes();
            }
        }

        /// <summary>
        /// Returns base.Decode's value. DecodeData then uses the Version and Data left by that
        /// call.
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
            // The enum cast does no range check. Data shorter than the layout throws
            // IndexOutOfRangeException here or in the reads below.
            this.DownloadType = (DownloadTypes)this.Data[index];
            index++;
            this.Name = BaseLayer.ReadString(this.Data, ref index, 18);
            // Major and Minor are single bytes, so only values from 0 to 255 survive GetBytes and
            // this read.
            this.Major = (int)this.Data[index];
            index++;
            this.Minor = (int)this.Data[index];
            index++;
            this.SegmentCount = BaseLayer.Read4ByteInteger(this.Data, ref index);
            this.Checksum = BaseLayer.Read4ByteUInteger(this.Data, ref index);
            this.ForceUpdate = BaseLayer.ReadBool(this.Data, ref index);
            // DownloadUrl is reset first so that a version-1 segment reports an empty URL, not a
            // value left over from an earlier decode.
            this.DownloadUrl = String.Empty;
            if (this.Version >= 2) this.DownloadUrl = BaseLayer.ReadString(this.Data, ref index, 18);
        }
    }
}
