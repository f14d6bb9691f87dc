/*
 * Builds and parses the download-abort segment. It identifies the download by type, name and
 * major/minor version only, with no fleet or vehicle. GetBytes writes these four fields into Data
 * and defers to SegmentLayer.GetBytes. Decode and the SegmentLayer constructor read them back
 * through DecodeData in the same order.
 */
using System;
using System.Text;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Downloads
{
    public class SendDownloadAbort : SegmentLayer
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

        /// <summary>
        /// Defaults to Version 1 and type code 114.
        /// </summary>
        public SendDownloadAbort()
        {
            this.Version = 1;
            this.Type = (int)DownloadSegmentTypes.SendDownloadAbort;
        }

        /// <summary>
        /// Any segment whose Type is not 114 is rejected before its Data is parsed.
        /// </summary>
        public SendDownloadAbort(SegmentLayer segment)
        {
            if (segment.Type != (int)DownloadSegmentTypes.SendDownloadAbort) throw new Exception(String.Format("Can only create a segment of type {0}, not {1}", DownloadSegmentTypes.SendDownloadAbort, segment.Type));

            this.Version = segment.Version;
            this.Type = (int)DownloadSegmentTypes.SendDownloadAbort;
            this.Data = segment.Data;

            this.DecodeData();
        }

        public override byte[] GetBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // DownloadType is the first byte here, because this segment has no fleet or
                // vehicle fields.
                stream.WriteByte((byte)this.DownloadType);
                BaseLayer.WriteString(stream, this.Name, 18);
                // Only the low byte of Major and Minor is written, so for example 513 goes out as
                // 1.
                stream.WriteByte((byte)this.Major);
                stream.WriteByte((byte)this.Minor);
                this.Data = stream.ToArray();
                stream.Close();
                return base.GetBytes();
            }
        }

        /// <summary>
        /// base.Decode's return value is passed through, and its Data is then parsed into the
        /// properties.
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
            // The enum cast is unchecked, and an empty Data makes this first index throw
            // IndexOutOfRangeException.
            this.DownloadType = (DownloadTypes)this.Data[index];
            index++;
            this.Name = BaseLayer.ReadString(this.Data, ref index, 18);
            this.Major = this.Data[index];
            index++;
            this.Minor = this.Data[index];
            index++;
        }
    }
}
