using System.Collections.Generic;
using System.IO;

using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Service
{
    /// <summary>
    /// Defines a cost item 
    /// </summary>
    public class CostItem : IPacketEncode
    {
        private int _versionNumber = 1;

        /// <summary>
        /// The ID of the item for this mobile machine
        /// </summary>
        public int ItemId
        {
            get { return _itemId; }
            set { _itemId = value; }
        }

        private int _itemId;

        /// <summary>
        /// The List ID of the list this item belongs too
        /// </summary>
        public ListId ItemList
        {
            get { return _itemList; }
            set { _itemList = value; }
        }

        private ListId _itemList;

        /// <summary>
        /// The External Reference of the returned item
        /// </summary>
        public string ExternalReference
        {
            get { return _externalReference; }
            set { _externalReference = value; }
        }

        /// <summary>
        /// Starts empty rather than null, so a cost item that never had a reference assigned can
        /// still be encoded.
        /// </summary>
        private string _externalReference = "";

        /// <summary>
        /// the count of this item
        /// </summary>
        public int Count
        {
            get { return _count; }
            set { _count = value; }
        }

        private int _count;

        /// <summary>
        /// The total cost of this item
        /// </summary>
        public float TotalCost
        {
            get { return _totalCost; }
            set { _totalCost = value; }
        }

        private float _totalCost;

        public bool IsReadOnly
        {
            get { return _isReadOnly; }
            set { _isReadOnly = value; }
        }
        private bool _isReadOnly;

        public bool IsAnswerReadOnly
        {
            get { return _isAnswerReadOnly; }
            set { _isAnswerReadOnly = value; }
        }
        private bool _isAnswerReadOnly;

        /// <summary>
        /// This is a generic answers collection that can be used for what ever the 
        /// user needs. It has an answers ID that can be used to 
        /// tell what those answers are for when this cost item is put
        /// back into the job leg action list of cost items.
        /// To get at the answers you don't need to index this by ID all you have to 
        /// do is query for the question set Id you want
        /// </summary>
        public AnsweredQuestions CostItemAnswers
        {
            get { return _costItemAnswers; }
            set { _costItemAnswers = value; }
        }

        private AnsweredQuestions _costItemAnswers;


        /// <summary>
        /// This is used to identify what the user is using this generic answers
        /// collection as. IE they maybe pushing in a completed leg action that this
        /// user uses to push in a generic form here to specify is part of the job leg for
        /// this machine
        /// </summary>
        public int AnswersId
        {
            get { return _answersId; }
            set { _answersId = value;}
        }

        int _answersId;


        /// <summary>
        /// Creates an empty container
        /// </summary>
        public CostItem()
        {
            // Both sub-objects are created here because Decode fills them in place and does not
            // allocate them.
            _costItemAnswers = new AnsweredQuestions();
            _itemList = new ListId();
        }

        /// <summary>
        /// Creates a deep copy of the passed in item
        /// </summary>
        /// <param name="item">The item to deep copy</param>
        public CostItem(CostItem item)
        {
            _answersId = item._answersId;
            _count = item._count;
            _externalReference = item._externalReference;
            _isAnswerReadOnly = item._isAnswerReadOnly;
            _isReadOnly = item._isReadOnly;
            _itemId = item._itemId;

            if (item._itemList != null)
            {
                _itemList = new ListId(item._itemList);
            }

            _totalCost = item._totalCost;

            if (item._costItemAnswers != null)
            {
                _costItemAnswers = new AnsweredQuestions(item._costItemAnswers);
            }
        }

        public void Decode(byte[] data, ref int index)
        {
            ///// If this version is larger the here will be the size of the the container
            int versionNumberToCheck = BaseLayer.ReadMoreFlag(data, ref index);
            int headerByteSize = BaseLayer.ReadMoreFlag(data, ref index);
            int start = index;

            _itemId = BaseLayer.Read4ByteInteger(data, ref index);
            _itemList.Decode(data, ref index);
            _externalReference = BaseLayer.ReadString(data, ref index, (byte)ExtendedTypes.UTF8StringStandardLength);
            _count = BaseLayer.Read4ByteInteger(data, ref index);

            // The cost is sent as an integer in thousandths; for example, 12345 decodes to 12.345.
            int temp = BaseLayer.Read4ByteInteger(data, ref index);
            _totalCost = (float)(temp / 1000.0f);

            _isReadOnly = BaseLayer.ReadBool(data, ref index);
            _isAnswerReadOnly = BaseLayer.ReadBool(data, ref index);
            _answersId = BaseLayer.Read4ByteInteger(data, ref index);

            // The answers are the last known field; any newer trailing fields are skipped below.
            _costItemAnswers.Decode(data, ref index);

            int headerDecoded = index - start;
            if (headerByteSize > headerDecoded)
            {
                //// We have received a larger header then we know about so decode the remaining
                //// and skip over them
                index = index + (headerByteSize - headerDecoded);
            }
        }

        public void Encode(MemoryStream stream)
        {
            using (MemoryStream temp = new MemoryStream())
            {

                BaseLayer.Write4ByteInteger(temp, _itemId);
                _itemList.Encode(temp);
                BaseLayer.WriteString(temp, _externalReference, (byte) ExtendedTypes.UTF8StringStandardLength);
                BaseLayer.Write4ByteInteger(temp, _count);

                // Rounds to the nearest thousandth by adding 0.5 before truncating; for example,
                // 12.3456 becomes 12346. For negative values the cast truncates toward zero, so
                // rounding is not symmetric.
                int itemCost = (int) ((_totalCost * 1000) + 0.5);
                BaseLayer.Write4ByteInteger(temp, itemCost);

                BaseLayer.WriteBool(temp, _isReadOnly);
                BaseLayer.WriteBool(temp, _isAnswerReadOnly);
                BaseLayer.Write4ByteInteger(temp, _answersId);

                _costItemAnswers.Encode(temp);

                //// Always force the version number into the job body!
                BaseLayer.WriteMoreFlag(stream, _versionNumber);
                // The body length written here lets older readers step over fields they do not
                // know.
                BaseLayer.WriteMoreFlag(stream, (int)temp.Length); //// this should never be greater than an unsigned short
                BaseLayer.CopyStream(temp, stream);
            }
        }
    }
}
