/*
 * Serialises pallet lines and the two pallet delivery leg actions to and from a versioned binary
 * form. Each Encode here writes its fields into a scratch MemoryStream and then emits its own
 * version number, the scratch length and the scratch bytes. Each Decode reads that version and
 * length, reads only the fields the sender's version carries while resetting most later fields to
 * defaults, and then skips any bytes of the block it did not consume. The action classes nest the
 * base class encoding and counted PalletLoad lists inside that same length-prefixed block, so a
 * reader built for an older version can step past newer trailing fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets
{
    /// <summary>
    /// One pallet line: a pallet type and a count, plus detail fields added across wire versions 2
    /// to 8. It is written either on its own or as one element of the counted lists that the
    /// delivery actions carry.
    /// </summary>
    public class PalletLoad : IPacketEncode
    {
        #region Properties

        private int _palletType;

        public int PalletType
        {
            get
            {
                return _palletType;
            }
            set
            {
                _palletType = value;
            }
        }

        /// <summary>
        /// Held as an int but written twice: first as a single byte near the start of the body,
        /// then from version 6 as a full 4-byte integer that a newer reader uses in place of the
        /// byte.
        /// </summary>
        private int _count;

        public int Count
        {
            get
            {
                return _count;
            }
            set
            {
                _count = value;
            }
        }

        /// <summary>
        /// Decode fills this object in place rather than replacing it, so it must be non-null
        /// before Decode reads a version 2 or later body; the parameterless constructor creates
        /// one.
        /// </summary>
        private ListId _listId;

        public ListId PalletListId
        {
            get
            {
                return _listId;
            }

            set
            {
                _listId = value;
            }
        }

        private int _weight;

        public int Weight
        {
            get { return _weight; }
            set { _weight = value; }
        }

        private string _ref;

		public string Ref
        {
            get { return _ref; }
            set { _ref = value; }
        }

        private string _itemUnitType;

        public string ItemUnitType
        {
            get { return _itemUnitType; }
            set { _itemUnitType = value; }
        }

        private string _dimensions;

        public string Dimensions
        {
            get { return _dimensions; }
            set { _dimensions = value; }
        }

        private string _notes;

        public string Notes
        {
            get { return _notes; }
            set { _notes = value; }
        }

        private int _totalQuantity;

        public int TotalQuantity
        {
            get { return _totalQuantity; }
            set { _totalQuantity = value; }
        }

        private string _totalUOM;

        public string TotalUOM
        {
            get { return _totalUOM; }
            set { _totalUOM = value; }
        }

        /// <summary>
        /// Null means no rejected answers. Encode writes a false flag for null, or a true flag
        /// followed by the answers, and Decode recreates the object only when that flag is true.
        /// </summary>
        private AnsweredQuestions _rejectedAnswers;

        public AnsweredQuestions RejectedAnswers
        {
            get { return _rejectedAnswers; }
            set { _rejectedAnswers = value; }
        }

        private String _name;

        public String Name
        {
            get { return _name; }
            set { _name = value; }
        }

        #endregion

        /// <summary>
        /// Sent as the header version and used to choose which version-gated fields Encode writes.
        /// Decode ignores it and branches on the version read from the data.
        /// </summary>
        private int _versionNumber = 8;

        public PalletLoad()
        {
            _listId = new ListId();
        }

        /// <summary>
        /// Leaves every other field at its default, so the strings stay null until they are set.
        /// Encode calls palletListId.Encode at version 2 and up, so a null palletListId throws
        /// there.
        /// </summary>
        public PalletLoad(int palletType, int count, ListId palletListId)
        {
            _palletType = palletType;
            _count = count;
            _listId = palletListId;
        }

        public void Decode(byte[] data, ref int index)
        {
            // Header: the sender's version, then the byte length of the body that follows.
            // startOfClass marks where that body begins so that the unread tail can be skipped at
            // the end.
            int version = BaseLayer.ReadMoreFlag(data, ref index);
            int remainingLength = BaseLayer.ReadMoreFlag(data, ref index);
            int startOfClass = index;
            _palletType = BaseLayer.Read4ByteInteger(data, ref index);
            // Count is first read as one byte (0 to 255); from version 6 the 4-byte value read
            // below overwrites it.
            _count = data[index++];
            // These strings are reset because older versions do not carry them, so a reused object
            // keeps nothing from an earlier decode.
            _ref = string.Empty;
            _dimensions = string.Empty;
            _notes = string.Empty;
            // Versions 2 to 5 nest, and each level adds fields after those of the level before.
            // For example, a version 4 body holds the list id, weight, ref and item unit type, but
            // no dimensions or notes.
            if (version >= 2)
            {
                _listId.Decode(data, ref index);
                if (version >= 3)
                {
                    _weight = BaseLayer.Read4ByteInteger(data, ref index);
                    _ref = BaseLayer.ReadString(data, ref index, 18);
                    if (version >= 4)
                    {
                        _itemUnitType = BaseLayer.ReadString(data, ref index, 18);
                        if (version >= 5)
                        {
                            _dimensions = BaseLayer.ReadString(data, ref index, 18);
                            _notes = BaseLayer.ReadString(data, ref index, 18);
                        }
                    }
                }
            }
            if (version >= 6)
            {
                // Example: a count of 300 arrives first as the byte 44 (300 mod 256) and then as
                // 300 here, so only readers of version 6 and up see the true value.
                _count = BaseLayer.Read4ByteInteger(data, ref index);
            }
            // Defaults for the fields first sent in versions 7 and 8; they stay in place when the
            // body is older.
            _totalQuantity = 0;
            _totalUOM = string.Empty;
            _rejectedAnswers = null;
            _name = string.Empty;
            if (version >= 7)
            {
                _totalQuantity = BaseLayer.Read4ByteInteger(data, ref index);
                _totalUOM = BaseLayer.ReadString(data, ref index, 18);
                // A bool flag says whether an AnsweredQuestions block follows, and the answers are
                // decoded only when it is set.
                if (BaseLayer.ReadBool(data, ref index))
                {
                    _rejectedAnswers = new AnsweredQuestions();
                    _rejectedAnswers.Decode(data, ref index);
                }
            }
            if (version >= 8)
            {
                _name = BaseLayer.ReadString(data, ref index, 18);
			}

            // Skips any bytes the sender wrote beyond the fields this reader knows. Example: with
            // remainingLength 60 and 52 bytes consumed, index moves on by 8. When nothing extra
            // was sent, index stays where it is.
            int len = index - startOfClass;
            if (remainingLength > len)
            {
                index += remainingLength - len;
            }
        }

        public void Encode(MemoryStream stream)
        {
            // Fields go to a scratch stream first because the header must state the body length
            // before the body is written.
            using (MemoryStream m = new MemoryStream())
            {
                BaseLayer.Write4ByteInteger(m, _palletType);
                // The cast to byte keeps only the low 8 bits, so a count above 255 survives only
                // through the 4-byte copy written from version 6.
                m.WriteByte((byte)_count);
                if (_versionNumber >= 2)
                {
                    _listId.Encode(m);
                    if (_versionNumber >= 3)
                    {
                        BaseLayer.Write4ByteInteger(m, _weight);
                        BaseLayer.WriteString(m, _ref, 18);
                        if (_versionNumber >= 4)
                        {
                            BaseLayer.WriteString(m, _itemUnitType, 18);
                            if (_versionNumber >= 5)
                            {
                                BaseLayer.WriteString(m, _dimensions, 18);
                                BaseLayer.WriteString(m, _notes, 18);
                            }
                        }
                    }
                }
                if (_versionNumber >= 6)
                {
                    BaseLayer.Write4ByteInteger(m, _count);
                }
                // Written with no version check. With _versionNumber at 8, the body always holds
                // these fields, which is what a version 7 or later reader expects.
                BaseLayer.Write4ByteInteger(m, _totalQuantity);
                BaseLayer.WriteString(m, _totalUOM, 18);
                if (_rejectedAnswers != null)
                {
                    BaseLayer.WriteBool(m, true);
                    _rejectedAnswers.Encode(m);
                }
                else
                {
                    BaseLayer.WriteBool(m, false);
                }
                if (_versionNumber >= 8)
                {
                    BaseLayer.WriteString(m, _name, 18);
                }
                // The header goes to the outer stream as version, then body length, then the
                // copied scratch bytes, which is the order Decode reads them in.
                BaseLayer.WriteMoreFlag(stream, _versionNumber);
                BaseLayer.WriteMoreFlag(stream, (int)m.Length);
                BaseLayer.CopyStream(m, stream);
            }
        }

        /// <summary>A list of pallet lines: a 2-byte count, then each line.</summary>
        internal static List<PalletLoad> ReadList(byte[] data, ref int index)
        {
            List<PalletLoad> pallets = new List<PalletLoad>();
            // Reads the 2-byte count and decodes that many lines in order, each consuming its own
            // header and body. A count of zero gives an empty list.
            for (int count = BaseLayer.Read2ByteInteger(data, ref index); count > 0; count--)
            {
                PalletLoad palletLoad = new PalletLoad();
                palletLoad.Decode(data, ref index);
                pallets.Add(palletLoad);
            }
            return pallets;
        }

        internal static void WriteList(MemoryStream m, List<PalletLoad> pallets)
        {
            // Writes the count and then each line, which is the layout ReadList reads back.
            BaseLayer.Write2ByteInteger(m, pallets.Count);
            foreach (PalletLoad palletLoad in pallets)
                palletLoad.Encode(m);
        }
    }

    /// <summary>
    /// Pallet delivery action: the base LegAction fields, a skip flag and a division id, the
    /// pallets to deliver and the pallets to exchange, plus fields added in versions 2 and 3.
    /// </summary>
    public class PalletsDeliveryAction : LegAction
    {
        #region Properties

        private List<PalletLoad> _pallets;

        public List<PalletLoad> Pallets
        {
            get
            {
                return _pallets;
            }
            set
            {
                _pallets = value;
            }
        }

        private List<PalletLoad> _exchangePallets;

        public List<PalletLoad> ExchangePallets
        {
            get
            {
                return _exchangePallets;
            }
            set
            {
                _exchangePallets = value;
            }
        }

        private bool _skipPalletQuestions;

        public bool SkipPalletQuestions
        {
            get
            {
                return _skipPalletQuestions;
            }
            set
            {
                _skipPalletQuestions = value;
            }
        }

        private int _divisionId;

        public int DivisionId
        {
            get
            {
                return _divisionId;
            }
            set
            {
                _divisionId = value;
            }
        }

        private bool _skipReturnQuestions;

        public bool SkipReturnQuestions
        {
            get { return _skipReturnQuestions; }
            set { _skipReturnQuestions = value; }
        }

        private string _extraInfo;

        public string ExtraInfo
        {
            get { return _extraInfo; }
            set { _extraInfo = value; }
        }

        private int _totalWeightKg;

        public int TotalWeightKg
        {
            get { return _totalWeightKg; }
            set { _totalWeightKg = value; }
        }

        private string _divisionName;

        public string DivisionName
        {
            get { return _divisionName; }
            set { _divisionName = value; }
        }


        #endregion

        /// <summary>
        /// Encode writes the version 2 and 3 fields without checks, so this header value must claim
        /// at least 3 for a reader to read them.
        /// </summary>
        private int _versionNumber = 3;

        /// <summary>
        /// Starts with the delivery action type and two empty lists; Decode clears and refills
        /// these same list objects.
        /// </summary>
        public PalletsDeliveryAction()
            : base()
        {
            LegActionType = LegActionTypes.PalletDelivery;

            _pallets = new List<PalletLoad>();
            _exchangePallets = new List<PalletLoad>();
            _skipPalletQuestions = false;
        }

        public override void Decode(byte[] data, ref int index)
        {
            int version = BaseLayer.ReadMoreFlag(data, ref index);
            int remainingLength = BaseLayer.ReadMoreFlag(data, ref index);
            int startOfClass = index;
            // The base class encoding lies inside this body, so its bytes count toward
            // remainingLength and are covered by the final skip.
            base.Decode(data, ref index);

            _skipPalletQuestions = BaseLayer.ReadBool(data, ref index);
            _divisionId = BaseLayer.Read4ByteInteger(data, ref index);

            // Each pallet list is a 2-byte count followed by that many PalletLoad blocks, the same
            // layout as PalletLoad.ReadList. Clearing first makes a repeat decode replace the list
            // rather than append to it.
            int palletLoadCount = BaseLayer.Read2ByteInteger(data, ref index);
            _pallets.Clear();
            for (int i = 0; i < palletLoadCount; i++)
            {
                PalletLoad palletLoad = new PalletLoad();
                palletLoad.Decode(data, ref index);
                _pallets.Add(palletLoad);
            }

            palletLoadCount = BaseLayer.Read2ByteInteger(data, ref index);
            _exchangePallets.Clear();
            for (int i = 0; i < palletLoadCount; i++)
            {
                PalletLoad palletLoad = new PalletLoad();
                palletLoad.Decode(data, ref index);
                _exchangePallets.Add(palletLoad);
            }

            // Defaults for the fields that version 1 senders do not write.
            _extraInfo = string.Empty;
            _skipReturnQuestions = false;
            if (version >= 2)
            {
                _extraInfo = BaseLayer.ReadString(data, ref index, 18);
                _skipReturnQuestions = BaseLayer.ReadBool(data, ref index);
            }

            // Version 3 fields; an older body leaves the weight at 0 and the division name empty.
            _totalWeightKg = 0;
            _divisionName = string.Empty;
            if (version >= 3)
            {
                _totalWeightKg = BaseLayer.Read4ByteInteger(data, ref index);
                _divisionName = BaseLayer.ReadString(data, ref index, 18);
            }

            // Steps over trailing bytes from a newer sender, as PalletLoad.Decode does.
            int len = index - startOfClass;
            if (remainingLength > len)
            {
                index += remainingLength - len;
            }
        }

        public override void Encode(MemoryStream stream)
        {
            using (MemoryStream m = new MemoryStream())
            {
                // Base fields go into the scratch stream too, so the length written below covers
                // them.
                base.Encode(m);

                BaseLayer.WriteBool(m, _skipPalletQuestions);
                BaseLayer.Write4ByteInteger(m, _divisionId);

                BaseLayer.Write2ByteInteger(m, _pallets.Count);
                foreach (PalletLoad palletLoad in _pallets)
                {
                    palletLoad.Encode(m);
                }

                BaseLayer.Write2ByteInteger(m, _exchangePallets.Count);
                foreach (PalletLoad palletLoad in _exchangePallets)
                {
                    palletLoad.Encode(m);
                }

                BaseLayer.WriteString(m, _extraInfo, 18);
                BaseLayer.WriteBool(m, _skipReturnQuestions);
                BaseLayer.Write4ByteInteger(m, _totalWeightKg);
                BaseLayer.WriteString(m, _divisionName, 18);

                BaseLayer.WriteMoreFlag(stream, _versionNumber);
                BaseLayer.WriteMoreFlag(stream, (int)m.Length);
                BaseLayer.CopyStream(m, stream);
            }
        }
    }

    /// <summary>
    /// Completion report for a pallet delivery. It holds reject and division references, an
    /// exchange order number, four pallet lists (pallets, rejected, exchanged, returned) and two
    /// optional answer sets.
    /// </summary>
    public class PalletsDeliveryCompletedAction : CompletedAction
    {
        #region Properties

        private bool _isReturnRejectedItemsLeg;

        public bool IsReturnRejectedItemsLeg
        {
            get { return _isReturnRejectedItemsLeg; }
            set { _isReturnRejectedItemsLeg = value; }
        }

        private ListId _rejectListId;

        public ListId RejectListId
        {
            get { return _rejectListId; }
            set { _rejectListId = value; }
        }

        private int _rejectReasonId;

        public int RejectReasonId
        {
            get { return _rejectReasonId; }
            set { _rejectReasonId = value; }
        }

        private ListId _divisionListId;

        public ListId DivisionListId
        {
            get { return _divisionListId; }
            set { _divisionListId = value; }
        }

        private int _divisionId;

        public int DivisionId
        {
            get { return _divisionId; }
            set { _divisionId = value; }
        }

        private ListId _palletListId;

        public ListId PalletListId
        {
            get { return _palletListId; }
            set { _palletListId = value; }
        }

        private List<PalletLoad> _pallets;

        public List<PalletLoad> Pallets
        {
            get { return _pallets; }
            set { _pallets = value; }
        }

        private List<PalletLoad> _rejectedPallets;

        public List<PalletLoad> RejectedPallets
        {
            get { return _rejectedPallets; }
            set { _rejectedPallets = value; }
        }

        private List<PalletLoad> _exchangedPallets;

        public List<PalletLoad> ExchangedPallets
        {
            get { return _exchangedPallets; }
            set { _exchangedPallets = value; }
        }

        private List<PalletLoad> _returnedPallets;

        public List<PalletLoad> ReturnedPallets
        {
            get { return _returnedPallets; }
            set { _returnedPallets = value; }
        }

        private string _exchangedPalletsOrderNumber;

        public string ExchangedPalletsOrderNumber
        {
            get { return _exchangedPalletsOrderNumber; }
            set { _exchangedPalletsOrderNumber = value; }
        }

        private AnsweredQuestions _rejectedAnswers;

        public AnsweredQuestions RejectedAnswers
        {
            get { return _rejectedAnswers; }
            set { _rejectedAnswers = value; }
        }

        private AnsweredQuestions _emptyAnswers;

        public AnsweredQuestions EmptyAnswers
        {
            get { return _emptyAnswers; }
            set { _emptyAnswers = value; }
        }

        #endregion

        /// <summary>
        /// Version 2 added the rejected answers and version 3 added the empty answers; Encode
        /// writes both flags without checks.
        /// </summary>
        private int _versionNumber = 3;

        /// <summary>
        /// All three ListId fields are created here because Decode fills them in place and Encode
        /// calls them unconditionally.
        /// </summary>
        public PalletsDeliveryCompletedAction()
            : base()
        {
            LegActionType = LegActionTypes.PalletDelivery;

            _rejectListId = new ListId();
            _divisionListId = new ListId();
            _palletListId = new ListId();

            _pallets = new List<PalletLoad>();
            _rejectedPallets = new List<PalletLoad>();
            _exchangedPallets = new List<PalletLoad>();
            _returnedPallets = new List<PalletLoad>();
        }

        public override void Decode(byte[] data, ref int index)
        {
            int version = BaseLayer.ReadMoreFlag(data, ref index);
            int remainingLength = BaseLayer.ReadMoreFlag(data, ref index);
            int startOfClass = index;
            base.Decode(data, ref index);

            // The leg flag is one raw byte: only 1 reads as true, and any other value reads as
            // false. Encode writes 1 or 0.
            if (data[index++] == 1)
            {
                _isReturnRejectedItemsLeg = true;
            }
            else
            {
                _isReturnRejectedItemsLeg = false;
            }

            // This order must match Encode: reject list id, reason id, division list id, division
            // id, exchange order number, pallet list id, then the four pallet lists.
            _rejectListId.Decode(data, ref index);
            _rejectReasonId = BaseLayer.Read4ByteInteger(data, ref index);
            _divisionListId.Decode(data, ref index);
            _divisionId = BaseLayer.Read4ByteInteger(data, ref index);
            _exchangedPalletsOrderNumber = BaseLayer.ReadString(data, ref index, 18);
            _palletListId.Decode(data, ref index);

            // Each of the four lists is a 2-byte count and then its PalletLoad blocks, so an empty
            // list is only its count.
            int palletLoadCount = BaseLayer.Read2ByteInteger(data, ref index);
            _pallets.Clear();
            for (int i = 0; i < palletLoadCount; i++)
            {
                PalletLoad palletLoad = new PalletLoad();
                palletLoad.Decode(data, ref index);
                _pallets.Add(palletLoad);
            }

            palletLoadCount = BaseLayer.Read2ByteInteger(data, ref index);
            _rejectedPallets.Clear();
            for (int i = 0; i < palletLoadCount; i++)
            {
                PalletLoad palletLoad = new PalletLoad();
                palletLoad.Decode(data, ref index);
                _rejectedPallets.Add(palletLoad);
            }

            palletLoadCount = BaseLayer.Read2ByteInteger(data, ref index);
            _exchangedPallets.Clear();
            for (int i = 0; i < palletLoadCount; i++)
            {
                PalletLoad palletLoad = new PalletLoad();
                palletLoad.Decode(data, ref index);
                _exchangedPallets.Add(palletLoad);
            }

            palletLoadCount = BaseLayer.Read2ByteInteger(data, ref index);
            _returnedPallets.Clear();
            for (int i = 0; i < palletLoadCount; i++)
            {
                PalletLoad palletLoad = new PalletLoad();
                palletLoad.Decode(data, ref index);
                _returnedPallets.Add(palletLoad);
            }

            // The answer sets are optional, each behind a bool presence flag. Data that is absent,
            // or older than the version that added a set, leaves that set null.
            _rejectedAnswers = null;
            if (version >= 2)
            {
                if (BaseLayer.ReadBool(data, ref index))
                {
                    _rejectedAnswers = new AnsweredQuestions();
                    _rejectedAnswers.Decode(data, ref index);
                }
            }

            _emptyAnswers = null;
            if (version >= 3)
            {
                if (BaseLayer.ReadBool(data, ref index))
                {
                    _emptyAnswers = new AnsweredQuestions();
                    _emptyAnswers.Decode(data, ref index);
                }
            }

            int len = index - startOfClass;
            if (remainingLength > len)
            {
                index += remainingLength - len;
            }
        }

        public override void Encode(MemoryStream stream)
        {
            using (MemoryStream m = new MemoryStream())
            {
                base.Encode(m);

                if (_isReturnRejectedItemsLeg)
                {
                    m.WriteByte(1);
                }
                else
                {
                    m.WriteByte(0);
                }

                _rejectListId.Encode(m);
                BaseLayer.Write4ByteInteger(m, _rejectReasonId);
                _divisionListId.Encode(m);
                BaseLayer.Write4ByteInteger(m, _divisionId);
                BaseLayer.WriteString(m, _exchangedPalletsOrderNumber, 18);
                _palletListId.Encode(m);

                BaseLayer.Write2ByteInteger(m, _pallets.Count);
                foreach (PalletLoad load in _pallets)
                {
                    load.Encode(m);
                }

                BaseLayer.Write2ByteInteger(m, _rejectedPallets.Count);
                foreach (PalletLoad load in _rejectedPallets)
                {
                    load.Encode(m);
                }

                BaseLayer.Write2ByteInteger(m, _exchangedPallets.Count);
                foreach (PalletLoad load in _exchangedPallets)
                {
                    load.Encode(m);
                }

                BaseLayer.Write2ByteInteger(m, _returnedPallets.Count);
                foreach (PalletLoad load in _returnedPallets)
                {
                    load.Encode(m);
                }

                // A null answer set is sent as a false flag with no body, which matches the flag
                // checks in Decode.
                if (_rejectedAnswers != null)
                {
                    BaseLayer.WriteBool(m, true);
                    _rejectedAnswers.Encode(m);
                }
                else
                {
                    BaseLayer.WriteBool(m, false);
                }

                if (_emptyAnswers != null)
                {
                    BaseLayer.WriteBool(m, true);
                    _emptyAnswers.Encode(m);
                }
                else
                {
                    BaseLayer.WriteBool(m, false);
                }

                BaseLayer.WriteMoreFlag(stream, _versionNumber);
                BaseLayer.WriteMoreFlag(stream, (int)m.Length);
                BaseLayer.CopyStream(m, stream);
            }
        }
    }
}
