/*
 * Builds and parses the request-download-verify segment. Its payload has exactly the field order
 * of the request-download-header segment: fleet, vehicle, download type, name, major and minor.
 * Only the type code, 103, tells the two apart. GetBytes fills Data and hands off to
 * SegmentLayer.GetBytes. Decode and the SegmentLayer constructor restore the properties through
 * DecodeData, which must read the fields in the order GetBytes writes them.
 */
using System;
using System.Text;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Downloads
{
    public class RequestDownloadVerify : SegmentLayer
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
        /// Defaults to Version 1 and type code 103.
        /// </summary>
        public RequestDownloadVerify()
        {
            this.Version = 1;
            this.Type = (int)DownloadSegmentTypes.RequestDownloadVerify;
        }

        /// <summary>
        /// Refuses any segment whose Type is not 103, because the payload layout is read without
        /// further checks.
        /// </summary>
        public RequestDownloadVerify(SegmentLayer segment)
        {
            if (segment.Type != (int)DownloadSegmentTypes.RequestDownloadVerify) throw new Exception(String.Format("Can only create a segment of type {0}, not {1}", DownloadSegmentTypes.RequestDownloadVerify, segment.Type));

            this.Version = segment.Version;
            this.Type = (int)DownloadSegmentTypes.RequestDownloadVerify;
            this.Data = segment.Data;

            this.DecodeData();
        }

        /// <summary>
        /// Packs the properties into Data first, since base.GetBytes is called afterwards and works
        /// from Data.
        /// </summary>
        public override byte[] GetBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                BaseLayer.Write4ByteInteger(stream, this.Fleet);
                BaseLayer.Write4ByteInteger(stream, this.Vehicle);
                stream.WriteByte((byte)this.DownloadType);
                BaseLayer.WriteString(stream, this.Name, 18);
                // The byte casts keep only the low 8 bits, so Major 257 goes out as 1.
                stream.WriteByte((byte)this.Major);
                stream.WriteByte((byte)this.Minor);
                this.Data = stream.ToArray();
                stream.Close();
                return base.GetBytes();
            }
        }

        /// <summary>
        /// base.Decode's result is returned as is. The fields are read from Data only after that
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
            this.Fleet = BaseLayer.Read4ByteInteger(this.Data, ref index);
            this.Vehicle = BaseLayer.Read4ByteInteger(this.Data, ref index);
            // No range check is made on the enum cast. A Data array shorter than the layout makes
            // the indexing throw IndexOutOfRangeException.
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
