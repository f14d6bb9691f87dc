/*
 * Carries a list of numbered comment texts behind two identifying strings. Parse reads the
 * strings, a one-byte count and that many code and description pairs into a collection keyed by
 * comment code, replacing any earlier list. ToStream writes the same fields in the same order
 * after the base packet fields.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol
    {
    public class CE_IAP_SD_COMMENT_UPDATE : BaseStructData
        {
        #region Comment code data

        /// <summary>
        /// Immutable code and description pair. The code is held as an int but travels as a single
        /// byte.
        /// </summary>
        [Serializable]
        public class CommentCodeItem
            {
            private readonly int _commentCode;
            private readonly string _commentDescription;

            public CommentCodeItem(int commentCode, string commentDescription)
                {
                _commentCode = commentCode;
                _commentDescription = commentDescription;
                }

            public int CommentCode
                {
                get { return _commentCode; }
                }

            public string CommentDescription
                {
                get { return _commentDescription; }
                }

            public override string ToString()
                {
                return string.Format("CommentCode: {0}, CommentDescription: {1}", _commentCode, _commentDescription);
                }
            }

        /// <summary>
        /// Keyed by comment code. A duplicate code throws ArgumentException, both when a caller
        /// builds a list and when Parse meets a repeated code.
        /// </summary>
        public class CommentCodeCollection : KeyedCollection<int, CommentCodeItem>
            {
            protected override int GetKeyForItem(CommentCodeItem item)
                {
                return item.CommentCode;
                }
            }

        #endregion

        private string _IVUID;
        private string _specVersion;
        private CommentCodeCollection _commentCodeItemList;

        public CE_IAP_SD_COMMENT_UPDATE()
            : base(CEPrivateMessageType.CE_IAP_SD_COMMENT_UPDATE)
            {
            }

        protected CE_IAP_SD_COMMENT_UPDATE(CEPrivateMessageType messageType)
            : base(messageType)
            {
            }

        public override void Parse(byte[] data, ref int byteIndex)
            {
            base.Parse(data, ref byteIndex);
            ReadBigEndianFixedLengthString(data, ref byteIndex, ref _IVUID, 12);
            ReadBigEndianFixedLengthString(data, ref byteIndex, ref _specVersion, 4);

            byte commentCodeItemCount = 0;
            ReadBigEndian(data, ref byteIndex, ref commentCodeItemCount);

            // A fresh collection is made on every parse, even when the count is 0.
            _commentCodeItemList = new CommentCodeCollection();
            for (int i = 1; i <= commentCodeItemCount; i++)
                {
                byte commentCode = 0;
                ReadBigEndian(data, ref byteIndex, ref commentCode);
                string commentDescription = "";
                // Uses 51 and 10 to match ToStream, so any change to the description layout has to
                // be made on both sides.
                ReadBigEndianMaxLengthString(data, ref byteIndex, ref commentDescription, 51, 10);

                var commentCodeItem = new CommentCodeItem(commentCode, commentDescription);
                _commentCodeItemList.Add(commentCodeItem);
                }
            }

        public override void ToStream(Stream stream)
            {
            base.ToStream(stream);
            WriteBigEndianFixedLengthString(stream, _IVUID, 13, 32);
            WriteBigEndianFixedLengthString(stream, _specVersion, 5, 32);
            // A null list goes out as a zero count with nothing after it.
            if (_commentCodeItemList == null)
                {
                WriteBigEndian(stream, Convert.ToByte(0));
                }
            else
                {
                // Only the low 8 bits of the count are sent. 256 items would be announced as 0,
                // while all of them are still written.
                WriteBigEndian(stream, Convert.ToByte(_commentCodeItemList.Count & 0xFF));
                foreach (CommentCodeItem commentCodeItem in _commentCodeItemList)
                    {
                    // Comment code 260 is sent as 4, so codes above 255 do not survive a round
                    // trip.
                    WriteBigEndian(stream, Convert.ToByte(commentCodeItem.CommentCode & 0xFF));
                    WriteBigEndianMaxLengthString(stream, commentCodeItem.CommentDescription, 51, 10);
                    }
                }
            }

        public override string ToString()
            {
            string commentString = "";
            if (_commentCodeItemList != null)
                {
                foreach (CommentCodeItem commentcode in _commentCodeItemList)
                    {
                    // Items are separated by an apostrophe, which also follows the last item.
                    commentString += commentcode.ToString() + "'";
                    }
                }
            return string.Format("IVUID: {0}, SpecVersion: {1}, CommentCodeItemList: {2}", _IVUID, _specVersion, commentString);
            }

        public string IVUID
            {
            get { return _IVUID; }
            set { _IVUID = value; }
            }

        public string SpecVersion
            {
            get { return _specVersion; }
            set { _specVersion = value; }
            }

        public CommentCodeCollection CommentCodeItemList
            {
            get { return _commentCodeItemList; }
            set { _commentCodeItemList = value; }
            }
        }
    }
