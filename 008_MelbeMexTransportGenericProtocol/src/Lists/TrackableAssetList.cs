/*
 * Serializes a trackable asset list: the base list data, a one-byte asset type and two optional
 * 4-byte template references, framed by a version number and a body length. A flags value signals
 * which references are present, with value 1 for the list id and value 2 for the unique key, and
 * only present values are written after it. Encode writes version 2 together with the flags.
 * Decode reads them only when the incoming version is 2 or more, so version 1 data yields null
 * references.
 */
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
    public class TrackableAssetList : List
    {
        #region members
        private TrackableAssetListTypes _trackableAssetType;
        /// <summary>
        /// Null means absent; each of these two fields maps to one flag value on the wire.
        /// </summary>
        private int? _defectTemplateListId;
        private int? _defectTemplateUniqueKey;
        private int _versionNumber = 2;

        public TrackableAssetListTypes TrackableAssetType
        {
            get { return _trackableAssetType; }
            set { _trackableAssetType = value; }
        }
        public int? DefectTemplateListId
        {
            get { return _defectTemplateListId; }
            set { _defectTemplateListId = value; }
        }
        public int? DefectTemplateUniqueKey
        {
            get { return _defectTemplateUniqueKey; }
            set { _defectTemplateUniqueKey = value; }
        }
        #endregion
        #region constructors
        public TrackableAssetList()
            : base(ListTypes.TrackableAsset)
        {
            _trackableAssetType = TrackableAssetListTypes.Generic;
        }
        #endregion
        #region helper methods
        public override void Decode(byte[] data, ref int index)
        {
            var protocolVersion = BaseLayer.ReadMoreFlag(data, ref index); // version
            var length = BaseLayer.ReadMoreFlag(data, ref index);       // length
            var startingPos = index;
            base.Decode(data, ref index);
            _trackableAssetType = (TrackableAssetListTypes)data[index++];

            // The flag values decide which optional integers follow, always in the order list id
            // then unique key. For example, flags 3 means two integers follow and flags 2 means
            // only the unique key.
            var flags = 0;
            if (protocolVersion >= 2)
            {
                flags = BaseLayer.ReadMoreFlag(data, ref index);
                _defectTemplateListId = (flags & 1) != 0 ? (int?)BaseLayer.Read4ByteInteger(data, ref index) : null;
                _defectTemplateUniqueKey = (flags & 2) != 0 ? (int?)BaseLayer.Read4ByteInteger(data, ref index) : null;
            }
            else
            {
                _defectTemplateListId = null;
                _defectTemplateUniqueKey = null;
            }

            var dataRead = index - startingPos;
            if (length > dataRead)                               // added for future versions
            {
                index += (length - dataRead);
            }
        }

        public override void Encode(MemoryStream stream)
        {
            using (var tempStream = new MemoryStream())
            {
                base.Encode(tempStream);
                tempStream.WriteByte((byte)_trackableAssetType);

                // Example: a list id of 7 and no unique key give flags 1, followed by one 4-byte
                // integer holding 7.
                var flags = (_defectTemplateListId.HasValue ? 1 : 0) | (_defectTemplateUniqueKey.HasValue ? 2 : 0);
                BaseLayer.WriteMoreFlag(tempStream, flags);
                if (_defectTemplateListId.HasValue)
                {
                    BaseLayer.Write4ByteInteger(tempStream, _defectTemplateListId.Value);
                }
                if (_defectTemplateUniqueKey.HasValue)
                {
                    BaseLayer.Write4ByteInteger(tempStream, _defectTemplateUniqueKey.Value);
                }

                // The header announces version 2 so that readers expect the flags field.
                BaseLayer.WriteMoreFlag(stream, _versionNumber);
                BaseLayer.WriteMoreFlag(stream, (int)tempStream.Length);
                BaseLayer.CopyStream(tempStream, stream);
            }
        }
        #endregion
    }
}
