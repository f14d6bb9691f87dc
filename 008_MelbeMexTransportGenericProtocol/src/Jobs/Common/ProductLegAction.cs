using System.IO;
using System.Collections.Generic;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Common
{
    /// <summary>
    /// Used during a job profile with a product confirm leg.  The information the driver sees
    /// is dependent on whether we're dealing with a Job or an Order.
    /// </summary>
    public class ProductLegAction : LegAction
    {
        private List<Product> products;
        /// <summary>
        /// Gets or sets list of Products
        /// </summary>
        public List<Product> Products
        {
            get { return products; }
            set { products = value; }
        }
		private int versionNumber = 1;

        /// <summary>
        /// Default constructor
        /// </summary>
        public ProductLegAction()
            : base()
        {
            // The list is never null after construction, so Encode can read its Count directly.
            products = new List<Product>();            
        }

        /// <summary>
        /// Decode the contents
        /// </summary>
        public override void Decode(byte[] data, ref int index)
        {
            // read version
            int packetVersion = BaseLayer.ReadMoreFlag(data, ref index);

            // read our structure size
            int structureSize = BaseLayer.ReadMoreFlag(data, ref index);

            int startIndex = index;

            // base class
            base.Decode(data, ref index);

            // A two-byte product count. Each Product carries its own version and size, so a
            // product with newer fields is skipped correctly inside the loop.
            int count = BaseLayer.Read2ByteInteger(data, ref index);
            // Cleared so that decoding into a reused instance does not accumulate products.
            products.Clear();
            for (int i = 0; i < count; i++)
            {
                Product product = new Product();
                product.Decode(data, ref index);

                products.Add(product);
            }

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
        public override void Encode(MemoryStream stream)
        {
            using (MemoryStream localStream = new MemoryStream())
            {
                
                base.Encode(localStream);

                // The count must fit in two bytes and must equal the number of products written
                // after it.
                BaseLayer.Write2ByteInteger(localStream, products.Count);
                foreach (Product product in products)
                {
                    product.Encode(localStream);
                }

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
