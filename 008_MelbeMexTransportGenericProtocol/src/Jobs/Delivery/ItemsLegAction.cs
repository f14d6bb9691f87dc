/*
 * Holds a leg action that lists pallet loads plus two skip flags. Both methods use a version and
 * length header around a body made of the base LegAction fields, a 2-byte item count, each
 * PalletLoad in turn, and then the flags. Decode refills the existing list in place rather than
 * replacing it, and both methods handle the items in the same order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery
{
    public class ItemsLegAction : LegAction
    {
        private List<PalletLoad> _items; 
        public List<PalletLoad> Items
        {
            get
            {
                return _items;
            }

            set
            {
                _items = value;
            }
        }
        
        private bool _skipStart;
        public bool SkipStart
        {
            get
            {
                return _skipStart;
            }

            set
            {
                _skipStart = value;
            }
        }

        private bool _skipArrive;
        public bool SkipArrive
        {
            get
            {
                return _skipArrive;
            }

            set
            {
                _skipArrive = value;
            }
        }

        private int _versionNumber = 2;

        public ItemsLegAction()
        {
            // The list is created here so that Decode can clear and refill it and Encode can count
            // it.
            _items = new List<PalletLoad>();
        }

        public override void Decode(byte[] data, ref int index)
        {
            int versionNumber = BaseLayer.ReadMoreFlag(data, ref index);
            int msgLen = BaseLayer.ReadMoreFlag(data, ref index);
            int i = index;

            base.Decode(data, ref index);

            // The count is a 2-byte integer. Encode writes _items.Count with Write2ByteInteger,
            // and Decode reads that many PalletLoad records back.
            int itemCount = BaseLayer.Read2ByteInteger(data, ref index);
            // Clearing first keeps items from an earlier decode out of the result; an itemCount of
            // 0 leaves the list empty.
            _items.Clear();
            for (int n = 0; n < itemCount; ++n)
            {
                PalletLoad item = new PalletLoad();
                item.Decode(data, ref index);
                _items.Add(item);
            }
            // The skip flags exist only from version 2 onward; Encode always writes them because
            // it declares version 2.
            if (versionNumber >= 2)
            {
                _skipStart = BaseLayer.ReadBool(data, ref index);
                _skipArrive = BaseLayer.ReadBool(data, ref index);
            }
            int readLen = index - i;
            // Skips trailing body bytes that were not read here, so index lands on the next
            // record.
            if (msgLen > readLen)
            {
                index += (msgLen - readLen);
            }
        }

        public override void Encode(MemoryStream stream)
        {
            using (MemoryStream communicationsStream = new MemoryStream())
            {
                base.Encode(communicationsStream);

                BaseLayer.Write2ByteInteger(communicationsStream, _items.Count);
                foreach (PalletLoad item in _items)
                {
                    item.Encode(communicationsStream);
                }
                BaseLayer.WriteBool(communicationsStream, _skipStart);
                BaseLayer.WriteBool(communicationsStream, _skipArrive);

                BaseLayer.WriteMoreFlag(stream, _versionNumber); // version number
                BaseLayer.WriteMoreFlag(stream, (int)communicationsStream.Length);
                BaseLayer.CopyStream(communicationsStream, stream);
            }
        }
    }
}
