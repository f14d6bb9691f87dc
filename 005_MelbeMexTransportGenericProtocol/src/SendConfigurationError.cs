/*
 * Builds and parses the configuration-error segment. It carries fleet, vehicle, name, major/minor
 * version and an error text, but no download type byte. GetBytes writes the fields into Data and
 * defers to SegmentLayer.GetBytes. Decode and the SegmentLayer constructor fill the properties
 * back through DecodeData. Name is read directly after Vehicle, unlike in the request segments, so
 * code that reads a download type byte here would misread every later field.
 */
using System;
using System.Text;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Downloads
{
    public class SendConfigurationError : SegmentLayer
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

        private string _error;
        public string Error
        {
            get
            {
                return _error;
            }
            set
            {
                _error = value;
            }
        }

        /// <summary>
        /// Version 1 and type code 104 are set so that a new instance serializes as this segment
        /// type.
        /// </summary>
        public SendConfigurationError()
        {
            this.Version = 1;
            this.Type = (int)DownloadSegmentTypes.SendConfigurationError;
        }

        /// <summary>
        /// Throws unless the generic segment's Type is 104, then decodes its Data at once.
        /// </summary>
        public SendConfigurationError(SegmentLayer segment)
        {
            if (segment.Type != (int)DownloadSegmentTypes.SendConfigurationError) throw new Exception(String.Format("Can only create a segment of type {0}, not {1}", DownloadSegmentTypes.SendConfigurationError, segment.Type));

            this.Version = segment.Version;
            this.Type = (int)DownloadSegmentTypes.SendConfigurationError;
            this.Data = segment.Data;

            this.DecodeData();
        }

        public override byte[] GetBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                BaseLayer.Write4ByteInteger(stream, this.Fleet);
                BaseLayer.Write4ByteInteger(stream, this.Vehicle);
                // Name follows Vehicle directly, because this segment has no DownloadType byte.
                BaseLayer.WriteString(stream, this.Name, 18);
                stream.WriteByte((byte)this.Major);
                stream.WriteByte((byte)this.Minor);
                // Error is written with the same string argument as Name, and DecodeData reads it
                // back with the same argument as the last field.
                BaseLayer.WriteString(stream, this.Error, 18);
                this.Data = stream.ToArray();
                stream.Close();
                return base.GetBytes();
            }
        }

        /// <summary>
        /// Returns base.Decode's value and then parses the Data it leaves.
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
            this.Name = BaseLayer.ReadString(this.Data, ref index, 18);
            // Major and Minor are single bytes, so only 0 to 255 round-trips. Indexing throws
            // IndexOutOfRangeException if Data ends early.
            this.Major = (int)this.Data[index];
            index++;
            this.Minor = (int)this.Data[index];
            index++;
            this.Error = BaseLayer.ReadString(this.Data, ref index, 18);
        }
    }
}
