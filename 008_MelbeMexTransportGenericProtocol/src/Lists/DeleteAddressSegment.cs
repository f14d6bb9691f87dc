/*
 * A segment that carries a single address id to delete. Its data is exactly one 4-byte integer.
 * The integer is written by GetBytes and read back either by the converting constructor or by
 * Decode.
 */
using System;
using System.Text;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
    /// <summary>
    /// Version 1 = Original
    /// </summary>
    public class DeleteAddressSegment : SegmentLayer
    {
        private int _addressId;

        public DeleteAddressSegment() : base()
        {
            this.Version = 1;
            this.Type = (byte)LogisticsSegmentTypes.AddressDelete;
        }

        /// <summary>
        /// Constructor that Creates A DeleteAddressSegment out of a generic SegmentLayer
        /// </summary>
        /// <param name="segment">The generic segment we want to create this object from</param>
        public DeleteAddressSegment(SegmentLayer segment)
            : base()
        {
            // A generic segment of any other type is rejected with an exception before any field
            // is copied.
            if (segment.Type != (byte)LogisticsSegmentTypes.AddressDelete)
            {
                throw new Exception(
                    String.Format("Can only create a segment of type {0}, not {1}",
                                  LogisticsSegmentTypes.AddressDelete,
                                  segment.Type));
            }

            this.Version = segment.Version;
            this.Type = (byte)LogisticsSegmentTypes.AddressDelete;
            this.Data = segment.Data;

            this.DecodeData();
        }

        public int AddressId
        {
            get { return _addressId; }
            set { _addressId = value; }
        }

        /// <summary>
        /// Data is rebuilt from _addressId on every call, so it is always 4 bytes long before the
        /// base class frames it.
        /// </summary>
        public override byte[] GetBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                BaseLayer.Write4ByteInteger(stream, _addressId);
                this.Data = stream.ToArray();
                stream.Close();
                return base.GetBytes();
            }
        }

        /// <summary>
        /// The base class fills Data from the payload first; only then can the address id be read
        /// out of it.
        /// </summary>
        public override int Decode(byte[] payload)
        {
            int result = base.Decode(payload);
            this.DecodeData();
            return result;
        }

        /// <summary>
        /// Only the first 4 bytes of Data are read, and any bytes after them are ignored.
        /// </summary>
        private void DecodeData()
        {
            int index = 0;
            _addressId = BaseLayer.Read4ByteInteger(this.Data, ref index);
        }
    }
}
