using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using static MelbeMex.Transport.GenericProtocol.BaseLayer;

using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Service
{
    /// <summary>
    /// The completed action for a service leg action
    /// </summary>
    public class ServiceCompletedLegAction : CompletedAction
    {
        private int _versionNumber = 1;

        /// <summary>
        /// The amount of hours this service took
        /// </summary>
        public float Hours 
        {
            get { return _hours; }
            set { _hours = value; }
        }

        private float _hours;


        /// <summary>
        /// The total cost of labour.
        /// </summary>
        public float LabourCost
        {
            get { return _labourCost; }
            set { _labourCost = value; }
        }

        private float _labourCost;


        /// <summary>
        /// The total cost of part cost
        /// </summary>
        public float PartCost
        {
            get { return _partCost; }
            set { _partCost = value; }
        }

        private float _partCost;

        public List<CostItem> CostItems
        {
            get { return _costItems; }
            set { _costItems = value; }
        }

        private List<CostItem> _costItems;

        /// <summary>
        /// Creates an empty container
        /// </summary>
        public ServiceCompletedLegAction() : base()
        {
            // The list is created empty so that Decode can append to it; Decode never clears it,
            // so decoding into a used instance adds to its existing items.
            _costItems = new List<CostItem>();
            LegActionType = LegActionTypes.Service;
        }

        public override void Decode(byte[] data, ref int index)
        {
            ///// If this version is larger the here will be the size of the the container
            int versionNumberToCheck = ReadMoreFlag(data, ref index);
            int headerByteSize = ReadMoreFlag(data, ref index);
            int start = index;

            base.Decode(data, ref index);

            // Hours and both costs are sent as integers in thousandths; for example, 2500 gives
            // 2.5 hours.
            int temp = Read4ByteInteger(data, ref index);
            _hours = (float)(temp / 1000.0f);

            temp = Read4ByteInteger(data, ref index);
            _labourCost = (float)(temp / 1000.0f);

            temp = Read4ByteInteger(data, ref index);
            _partCost = (float)(temp / 1000.0f);

            // A 2-byte count precedes the items, and each item carries its own version and length
            // prefix.
            int itemCount = Read2ByteInteger(data, ref index);
            for (int i = 0; i < itemCount; i++)
            {
                CostItem costItem = new CostItem();
                costItem.Decode(data, ref index);
                _costItems.Add(costItem);
            }

            int headerDecoded = index - start;
            if (headerByteSize > headerDecoded)
            {
                //// We have received a larger header then we know about so decode the remaining
                //// and skip over them
                index = index + (headerByteSize - headerDecoded);
            }

        }

        public override void Encode(MemoryStream stream)
        {
            using (MemoryStream temp = new MemoryStream())
            {
                base.Encode(temp);

                // Each value is scaled by 1000 and rounded half up; for example, 1.2345 hours
                // becomes 1235.
                int tempInt = (int)((_hours * 1000) + 0.5);
                Write4ByteInteger(temp, tempInt);

                tempInt = (int)((_labourCost * 1000) + 0.5);
                Write4ByteInteger(temp, tempInt);

                tempInt = (int)((_partCost * 1000) + 0.5);
                Write4ByteInteger(temp, tempInt);

                // The count is written in two bytes, so a list longer than that field can hold
                // would not survive the round trip.
                Write2ByteInteger(temp, _costItems.Count);
                foreach (CostItem costItem in _costItems)
                {
                    costItem.Encode(temp);
                }

                //// Always force the version number into the job body!
                WriteMoreFlag(stream, _versionNumber);
                WriteMoreFlag(stream, (int)temp.Length); //// this should never be greater than an unsigned short
                CopyStream(temp, stream);
            }
        }
    }
}
