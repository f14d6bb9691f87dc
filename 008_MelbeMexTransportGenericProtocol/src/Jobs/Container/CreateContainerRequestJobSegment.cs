using System.Collections.Generic;
using System;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Container
{
    /// <summary>
    /// Used to request that extra containers be created and ready to pickup by the driver
    /// </summary>
    public class CreateContainerRequestJobSegment : SegmentLayer
    {
        private int _customerId;
        private ListId _customerListId;
        private List<string> _containers;

        /// <summary>
        /// The Id of the customer order
        /// </summary>
        public int CustomerId
        {
            get { return _customerId; }
            set { _customerId = value; }
        }

        /// <summary>
        /// The Customer's ListId and Version number
        /// </summary>
        public ListId CustomerListId
        {
            get { return _customerListId; }
            set { _customerListId = value; }
        }

        /// <summary>
        /// A list of container external references
        /// </summary>
        public List<string> Containers
        {
            get { return _containers; }
            set { _containers = value; }
        }
        
        /// <summary>
        /// Default constructor
        /// </summary>
        public CreateContainerRequestJobSegment()
        {
            Version = 1;
            Type = ((int)LogisticsSegmentTypes.CreateContainerRequestJob);

            _customerListId = new ListId();
            _containers = new List<string>();
        }

        /// <summary>
        /// Constructor used to decode a custom segment
        /// </summary>
        /// <param name="segment"></param>
        public CreateContainerRequestJobSegment(SegmentLayer segment)
        {

            // Only a segment of this type can be reinterpreted. Any other type throws before its
            // Data is taken over.
            if (segment.Type != ((int)LogisticsSegmentTypes.CreateContainerRequestJob))
            {
                throw new Exception(String.Format("Can only create a segment of type {0}, not {1}",
                    LogisticsSegmentTypes.CreateContainerRequestJob,
                    segment.Type));
            }
            
            Version = segment.Version;
            Type = ((int)LogisticsSegmentTypes.CreateContainerRequestJob);
            Data = segment.Data;


            // The id and list are created before DecodeData, which fills them in place.
            _customerListId = new ListId();
            _containers = new List<string>();
            DecodeData();
        }

        /// <summary>
        /// Returns the inner data of the segment
        /// </summary>
        public override byte[] GetBytes()
        {
            using (MemoryStream localStream = new MemoryStream())
            {
                // Write all data
                BaseLayer.Write4ByteInteger(localStream, _customerId);
                _customerListId.Encode(localStream);

                // The count takes two bytes, so the list size must fit what Write2ByteInteger can
                // hold. The strings keep their list order.
                BaseLayer.Write2ByteInteger(localStream, _containers.Count);
                foreach(string container in _containers)
                {
                    BaseLayer.WriteString(localStream, container, BaseLayer.NO_MAX_LENGTH);
                }

                // Set our data
                Data = localStream.ToArray();
                localStream.Close();

                return base.GetBytes();
            }
        }

        /// <summary>
        /// Reads the data into ourselves as normal.
        /// </summary>
        public override int Decode(byte[] payload)
        {
            int rVal = base.Decode(payload);
            DecodeData();
            return rVal;
        }

        /// <summary>
        /// Decodes the inner data
        /// </summary>
        private void DecodeData()
        {            
            
            // The order is customer id, customer list id, count, then one string per container,
            // matching GetBytes.
            int index = 0;
            _customerId = BaseLayer.Read4ByteInteger(Data, ref index);
            _customerListId.Decode(Data, ref index);

            int count = BaseLayer.Read2ByteInteger(Data, ref index);
            // Cleared so that decoding into a reused instance does not append duplicates.
            _containers.Clear();
            for(int ii = 0; ii < count; ii++)
            {
                _containers.Add(BaseLayer.ReadString(Data, ref index, BaseLayer.NO_MAX_LENGTH));    
            }
        }
    }

}
