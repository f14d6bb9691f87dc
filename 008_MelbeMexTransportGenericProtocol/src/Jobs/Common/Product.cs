using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Common
{
    /// <summary>
    /// Defines a product
    /// </summary>
    public class Product: IPacketEncode
    {
        /// <summary>
        /// The global product id in our database
        /// </summary>
        public int ProductId
        {
            get { return productId; }
            set { productId = value; }
        }

        /// <summary>
        /// The global product list id in our database
        /// </summary>
        public int ProductListId
        {
            get { return productListId; }
            set { productListId = value; }
        }

        /// <summary>
        /// The global product list version in our database
        /// </summary>
        public int ProductListVersion
        {
            get { return productListVersion; }
            set { productListVersion = value; }
        }

        /// <summary>
        /// The External Reference of the product
        /// </summary>
        public string ExternalReference
        {
            get { return externalReference; }
            set { externalReference = value; }
        }

        /// <summary>
        /// The count of the product
        /// </summary>
        public float Count
        {
            get { return count; }
            set { count = value; }
        }

        /// <summary>
        /// The weight of the product
        /// </summary>
        public float Weight
        {
            get { return weight; }
            set { weight = value; }
        }

        /// <summary>
        /// The unit type of the product
        /// </summary>
        public string UnitType
        {
            get { return unitType; }
            set { unitType = value; }
        }
          
        /// <summary>
        /// The dimensions of the product
        /// </summary>
        public string Dimensions
        {
            get { return dimensions; }
            set { dimensions = value; }
        }

        /// <summary>
        /// Notes about the product in general
        /// </summary>
        public string Notes
        {
            get { return notes; }
            set { notes = value; }
        }

		/// <summary>
		/// Version 1 has no optional fields. Any new field goes after Notes, with a version bump.
		/// </summary>
		private int versionNumber = 1;
		/// <summary>
		/// Only ExternalReference starts as an empty string. The other strings have no default
		/// value.
		/// </summary>
		private string externalReference = "";
        private int productId;
        private int productListId;
        private int productListVersion;
        private float count;
        private float weight;
        private string unitType;
        private string dimensions;
        private string notes;

        /// <summary>
        /// Decode the contents
        /// </summary>
        public void Decode(byte[] data, ref int index)
        {
            // read version
            int packetVersion = BaseLayer.ReadMoreFlag(data, ref index);

            // read our structure size
            int structureSize = BaseLayer.ReadMoreFlag(data, ref index);

            // The byte count starts after the headers. Product has no base class, so these headers
            // belong to it alone.
            int startIndex = index;
                        
            // The field order must match Encode exactly: three ids, external reference, count,
            // weight, unit type, dimensions, notes.
            productId = BaseLayer.Read4ByteInteger(data, ref index);
            productListId = BaseLayer.Read4ByteInteger(data, ref index);
            productListVersion = BaseLayer.Read4ByteInteger(data, ref index);
            externalReference = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            // Count and weight are floats, so fractional quantities such as 2.5 round-trip.
            count = BaseLayer.ReadFloat(data, ref index);
            weight = BaseLayer.ReadFloat(data, ref index);
            
            unitType = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            dimensions = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            notes = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);

            // Calculate how many bytes we read
            int actualRead = index - startIndex;

            // Based on a provided size, we need to skip an bytes that are in the packet
            // that we don't know about!
            if (structureSize > actualRead)
            {
                index += (structureSize - actualRead);
            }
        }

        /// <summary>
        /// Encode our packet
        /// </summary>
        public void Encode(MemoryStream stream)
        {
            // The body is built first so its length can go in the size header that comes before
            // it.
            using (MemoryStream localStream = new MemoryStream())
            {                
                BaseLayer.Write4ByteInteger(localStream, productId);
                BaseLayer.Write4ByteInteger(localStream, productListId);
                BaseLayer.Write4ByteInteger(localStream, productListVersion);
                BaseLayer.WriteString(localStream, externalReference, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteFloat(localStream, count);
                BaseLayer.WriteFloat(localStream, weight);
                BaseLayer.WriteString(localStream, unitType, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(localStream, dimensions, BaseLayer.NO_MAX_LENGTH);                
                BaseLayer.WriteString(localStream, notes, BaseLayer.NO_MAX_LENGTH);

                // Write the version of the packet
                BaseLayer.WriteMoreFlag(stream, versionNumber);

                // Write in our size.
                // When we get decoded, if we've got extra bytes we want to know about
                // them, so we skip over them correctly!
                BaseLayer.WriteMoreFlag(stream, (int)localStream.Length);
                BaseLayer.CopyStream(localStream, stream);
            }
        }
    }
}
