/*
 * A segment that carries a batch of phonebook edits. Each edit pairs a phone entry with an insert,
 * update or delete action. Its data is a variable-length count followed by that many edit records.
 * Each record writes its own version and length, so records can be read one after another.
 * GetBytes builds Data from PhonebookItems. The converting constructor and Decode parse Data back
 * into a fresh list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
    /// <summary>
    /// Version 1: Original
    /// </summary>
    /// <remarks>
    /// FORMAT
    /// 1.  Number of Edit Record + More Flag
    ///     N Records
    /// </remarks>
    public class EditDriverPhonebookSegment : SegmentLayer
    {
        #region Constants
        /// <summary>
        /// Exposes the segment type as a constant; the members below still name the enum value
        /// directly.
        /// </summary>
        public const LogisticsSegmentTypes SegmentType = LogisticsSegmentTypes.EditDriverPhonebook;
        #endregion

        #region Public Variables
        public List<EditPhoneItem> PhonebookItems
        {
            get { return _phonebookItems; }
            set { _phonebookItems = value; }
        }
        #endregion

        #region Private Variables
        /// <summary>
        /// Initialised here so that a newly constructed segment encodes a count of 0 without any
        /// setup.
        /// </summary>
        private List<EditPhoneItem> _phonebookItems = new List<EditPhoneItem>();
        #endregion

        #region Constructors

        public EditDriverPhonebookSegment():base()
        {
            this.Version = 1;
            this.Type = (byte)LogisticsSegmentTypes.EditDriverPhonebook;
        }

        /// <summary>
        /// Constructor that Creates A EditDriverPhonebookSegment out of a generic SegmentLayer
        /// </summary>
        /// <param name="segment">The generic segment we want to create this object from</param>
        public EditDriverPhonebookSegment(SegmentLayer segment)
            : base()
        {
            // Throws on any other segment type, so a mismatched body is never parsed.
            if (segment.Type != (byte)LogisticsSegmentTypes.EditDriverPhonebook)
            {
                throw new Exception(
                    String.Format("Can only create a segment of type {0}, not {1}",
                                  LogisticsSegmentTypes.EditDriverPhonebook,
                                  segment.Type));
            }

            this.Version = segment.Version;
            this.Type = (byte)LogisticsSegmentTypes.EditDriverPhonebook;
            this.Data = segment.Data;

            this.DecodeData();
        }

        #endregion

        #region Overloading / Override

        public override byte[] GetBytes()
        {
            using(MemoryStream stream = new MemoryStream())
            {
                // The count uses the variable-length more-flag encoding, not a fixed width, so
                // DecodeData must read it the same way.
                BaseLayer.WriteMoreFlag(stream, this.PhonebookItems.Count);
                foreach(EditPhoneItem Item in this.PhonebookItems)
                {
                    // Each item writes its own version and length header, which lets the reader
                    // skip fields it does not know per record.
                    Item.Encode(stream);
                }

                this.Data = stream.ToArray();

                return base.GetBytes();
            }
        }

        /// <summary>
        /// Data must be filled by the base decode before DecodeData can parse it.
        /// </summary>
        public override int Decode(byte[] payload)
        {
            int result = base.Decode(payload);
            this.DecodeData();
            return result;
        }

        #endregion

        #region Helper

        /// <summary>
        /// Records are decoded into a new list that is assigned only after all of them are read, so
        /// an exception part way through leaves the previous PhonebookItems in place. A count of 0
        /// yields an empty list.
        /// </summary>
        private void DecodeData()
        {
            int index = 0;
            int noRecords = BaseLayer.ReadMoreFlag(this.Data, ref index);

            List<EditPhoneItem> phonebook = new List<EditPhoneItem>();
            for (int x = 0; x < noRecords; x++)
            {
                EditPhoneItem item = new EditPhoneItem();
                item.Decode(this.Data, ref index);
                phonebook.Add(item);
            }

            _phonebookItems = phonebook;
        }

        #endregion
    }
}
