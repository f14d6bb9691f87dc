/*
 * Builds and parses the download-verification segment. It describes a completed download by type,
 * name, version bytes, segment count, checksum, total byte count and force-update flag. GetBytes
 * writes these fields into Data and defers to SegmentLayer.GetBytes. Decode and the SegmentLayer
 * constructor restore them through DecodeData. Checksum and TotalBytes are both 4-byte unsigned
 * fields next to each other, so swapping their order on one side would silently exchange their
 * values, not raise an error.
 */
using System;
using System.Text;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Downloads
{
    public class SendDownloadVerification : SegmentLayer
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

        private uint _totalBytes;
        public uint TotalBytes
        {
            get
            {
                return _totalBytes;
            }
            set
            {
                _totalBytes = value;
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

        /// <summary>
        /// Defaults to Version 1 and type code 113.
        /// </summary>
        public SendDownloadVerification()
        {
            this.Version = 1;
            this.Type = (int)DownloadSegmentTypes.SendDownloadVerification;
        }

        /// <summary>
        /// Throws for any Type other than 113, then decodes Data immediately.
        /// </summary>
        public SendDownloadVerification(SegmentLayer segment)
        {
            if (segment.Type != (int)DownloadSegmentTypes.SendDownloadVerification) throw new Exception(String.Format("Can only create a segment of type {0}, not {1}", DownloadSegmentTypes.SendDownloadVerification, segment.Type));

            this.Version = segment.Version;
            this.Type = (int)DownloadSegmentTypes.SendDownloadVerification;
            this.Data = segment.Data;

            this.DecodeData();
        }

        public override byte[] GetBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                stream.WriteByte((byte)this.DownloadType);
                BaseLayer.WriteString(stream, this.Name, 18);
                // Major and Minor are cut to their low byte, so Major 256 goes out as 0.
                stream.WriteByte((byte)this.Major);
                stream.WriteByte((byte)this.Minor);
                // Order is SegmentCount, Checksum, TotalBytes, ForceUpdate, and DecodeData must
                // read them in exactly this order.
                BaseLayer.Write4ByteInteger(stream, this.SegmentCount);
                BaseLayer.Write4ByteUInteger(stream, this.Checksum);
                BaseLayer.Write4ByteUInteger(stream, this.TotalBytes);
                BaseLayer.WriteBool(stream, this.ForceUpdate);
                this.Data = stream.ToArray();
                stream.Close();
                return base.GetBytes();
            }
        }

        /// <summary>
        /// Passes through base.Decode's result and then parses the Data it leaves.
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
            // No range check on the enum cast. Too short a Data array throws
            // IndexOutOfRangeException.
            this.DownloadType = (DownloadTypes)this.Data[index];
            index++;
            this.Name = BaseLayer.ReadString(this.Data, ref index, 18);
            this.Major = this.Data[index];
            index++;
            this.Minor = this.Data[index];
            index++;
            this.SegmentCount = BaseLayer.Read4ByteInteger(this.Data, ref index);
            // Checksum is read before TotalBytes, matching the write order in GetBytes.
            this.Checksum = BaseLayer.Read4ByteUInteger(this.Data, ref index);
            this.TotalBytes = BaseLayer.Read4ByteUInteger(this.Data, ref index);
            this.ForceUpdate = BaseLayer.ReadBool(this.Data, ref index);
        }
    }
}
