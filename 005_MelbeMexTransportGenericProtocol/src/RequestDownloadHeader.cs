/*
 * Builds and parses the request-download-header segment, which carries fleet, vehicle, download
 * type, name and a major/minor version. GetBytes packs the properties into Data and then calls
 * SegmentLayer.GetBytes. Decode and the SegmentLayer constructor both fill Data and then run
 * DecodeData, which reads the fields back. The fields carry no tags or lengths of their own, so
 * GetBytes and DecodeData must keep the same field order and the same string argument.
 */
using System;
using System.Text;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Downloads
{
    public class RequestDownloadHeader : SegmentLayer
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

        /// <summary>
        /// Version 1 and type code 101 are set up front so that a newly built instance serializes
        /// under the right segment type.
        /// </summary>
        public RequestDownloadHeader()
        {
            this.Version = 1;
            this.Type = (int)DownloadSegmentTypes.RequestDownloadHeader;
        }

        /// <summary>
        /// Reinterprets a generic segment that has already been parsed. It throws unless Type is
        /// 101, so callers should check Type before picking this class.
        /// </summary>
        public RequestDownloadHeader(SegmentLayer segment)
        {
            if (segment.Type != (int)DownloadSegmentTypes.RequestDownloadHeader) throw new Exception(String.Format("Can only create a segment of type {0}, not {1}", DownloadSegmentTypes.RequestDownloadHeader, segment.Type));

            this.Version = segment.Version;
            this.Type = (int)DownloadSegmentTypes.RequestDownloadHeader;
            this.Data = segment.Data;

            this.DecodeData();
        }

        /// <summary>
        /// Data is assigned before base.GetBytes is called, so the base call sees the freshly
        /// packed fields.
        /// </summary>
        public override byte[] GetBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                BaseLayer.Write4ByteInteger(stream, this.Fleet);
                BaseLayer.Write4ByteInteger(stream, this.Vehicle);
                // Only the low byte is kept. DownloadTypes values fit, but Major and Minor are cut
                // the same way, so Major 300 goes out as 44 in the default unchecked context.
                stream.WriteByte((byte)this.DownloadType);
                BaseLayer.WriteString(stream, this.Name, 18);
                stream.WriteByte((byte)this.Major);
                stream.WriteByte((byte)this.Minor);
                this.Data = stream.ToArray();
                stream.Close();
                return base.GetBytes();
            }
        }

        /// <summary>
        /// Passes base.Decode's return value through unchanged. DecodeData then reads from the Data
        /// left behind by that call.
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
            // The enum cast does no validation, so byte 0x20 becomes value 32 with no named
            // member. If Data is too short, indexing here throws IndexOutOfRangeException.
            this.DownloadType = (DownloadTypes)this.Data[index];
            index++;
            this.Name = BaseLayer.ReadString(this.Data, ref index, 18);
            this.Major = (int)this.Data[index];
            index++;
            this.Minor = (int)this.Data[index];
            index++;
        }
    }
}
