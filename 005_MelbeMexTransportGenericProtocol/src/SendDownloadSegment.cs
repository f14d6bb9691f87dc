/*
 * Builds and parses the download-segment segment, which carries one chunk of download data. The
 * chunk comes with the download's identity, the total segment count, the chunk's number, its
 * length and a byte-sum checksum. GetBytes writes these fields and computes the checksum from
 * SegmentData. DecodeData reads them back, recomputes the sum and throws if the received checksum
 * differs. Decode and the SegmentLayer constructor both go through DecodeData, so a corrupted
 * chunk fails while it is being parsed.
 */
using System;
using System.Text;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Downloads
{
    public class SendDownloadSegment : SegmentLayer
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

        private byte[] _segmentData;
        public byte[] SegmentData
        {
            get
            {
                return _segmentData;
            }
            set
            {
                _segmentData = value;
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
        /// Defaults to Version 1 and type code 112.
        /// </summary>
        public SendDownloadSegment()
        {
            this.Version = 1;
            this.Type = (int)DownloadSegmentTypes.SendDownloadSegment;
        }

        /// <summary>
        /// Rejects segments whose Type is not 112. Because DecodeData runs here, this constructor
        /// also throws on a checksum mismatch.
        /// </summary>
        public SendDownloadSegment(SegmentLayer segment)
        {
            if (segment.Type != (int)DownloadSegmentTypes.SendDownloadSegment) throw new Exception(String.Format("Can only create a segment of type {0}, not {1}", DownloadSegmentTypes.SendDownloadSegment, segment.Type));

            this.Version = segment.Version;
            this.Type = (int)DownloadSegmentTypes.SendDownloadSegment;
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
                // SegmentCount goes through the 4-byte writer and SegmentNumber through the 2-byte
                // writer. DecodeData reads them in that order.
                BaseLayer.Write4ByteInteger(stream, this.SegmentCount);
                BaseLayer.Write2ByteInteger(stream, this.SegmentNumber);

                // A null chunk is sent as length 0 with checksum 0. DecodeData accepts that, since
                // its computed sum also starts at 0.
                if (this.SegmentData == null)
                {
                    BaseLayer.Write2ByteInteger(stream, 0);
                    BaseLayer.Write4ByteUInteger(stream, 0);
                }
                else
                {
                    // The length is written before the raw bytes so that DecodeData knows how many
                    // bytes to copy before the checksum.
                    BaseLayer.Write2ByteInteger(stream, this.SegmentData.Length);
                    stream.Write(this.SegmentData, 0, this.SegmentData.Length);
                    // The checksum is the plain sum of the chunk bytes in a uint. For bytes 0x01,
                    // 0x02 and 0xFF it is 1 + 2 + 255 = 258.
                    uint checksum = 0;
                    foreach (byte b in _segmentData)
                    {
                        checksum += b;
                    }
                    BaseLayer.Write4ByteUInteger(stream, checksum);
                }

                this.Data = stream.ToArray();
                stream.Close();
                return base.GetBytes();
            }
        }

        /// <summary>
        /// Returns base.Decode's value. DecodeData then parses that Data and may throw on a
        /// checksum mismatch.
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
            // The enum cast does no validation, and Data shorter than the layout throws
            // IndexOutOfRangeException.
            this.DownloadType = (DownloadTypes)this.Data[index];
            index++;
            this.Name = BaseLayer.ReadString(this.Data, ref index, 18);
            this.Major = this.Data[index];
            index++;
            this.Minor = this.Data[index];
            index++;
            this.SegmentCount = BaseLayer.Read4ByteInteger(this.Data, ref index);
            this.SegmentNumber = BaseLayer.Read2ByteInteger(this.Data, ref index);
            int segLength = BaseLayer.Read2ByteInteger(this.Data, ref index);
            // SegmentData is cleared first, so a length of 0 leaves it null. An empty non-null
            // array sent by GetBytes therefore comes back as null.
            this.SegmentData = null;
            uint calcChecksum = 0;
            // The sum is built while copying, in the same way GetBytes builds it, so both sides
            // agree on equal data.
            if (segLength > 0)
            {
                this.SegmentData = new byte[segLength];
                for (int i = 0; i < segLength; i++)
                {
                    this.SegmentData[i] = this.Data[index];
                    index++;
                    calcChecksum += this.SegmentData[i];
                }
            }
            // The stored checksum follows the chunk bytes. A mismatch throws System.Exception with
            // both values, for example "Segment Data Checksum 258 does not match 257".
            uint checksum = BaseLayer.Read4ByteUInteger(this.Data, ref index);
            if (checksum != calcChecksum) throw new Exception(String.Format("Segment Data Checksum {0} does not match {1}", checksum, calcChecksum));
        }
    }
}
