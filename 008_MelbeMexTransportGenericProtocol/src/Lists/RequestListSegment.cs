/*
 * Requests a list by id and type, with extra fields that depend on the list type and the segment
 * version. GetBytes serializes the fields into Data and leaves the framing to the base class;
 * Decode and the copying constructor take Data and parse it with DecodeData. Version 3 and later
 * carry an asset type for trackable asset lists, and version 4 and later carry a 4-byte current
 * version. New segments default to version 4.
 */
using System;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
    public class RequestListSegment : SegmentLayer
    {
        #region members
        private ListId _id;
        private ListTypes _listType;
        private QuestionListTypes _questionListType;
        private TrackableAssetListTypes _trackableAssetType;
        private int _currentVersion;

        public ListId Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public ListTypes ListType
        {
            get { return _listType; }
            set { _listType = value; }
        }

        public QuestionListTypes QuestionListType
        {
            get { return _questionListType; }
            set { _questionListType = value; }
        }

        public TrackableAssetListTypes TrackableAssetType
        {
            get { return _trackableAssetType; }
            set { _trackableAssetType = value; }
        }

        public int CurrentVersion
        {
            get { return _currentVersion; }
            set { _currentVersion = value; }
        }
        #endregion
        #region constructors
        public RequestListSegment()
        {
            Version = 4;
            Type = (byte)LogisticsSegmentTypes.RequestList;
            _id = new ListId();
        }

        /// <summary>
        /// Throws unless the segment's type byte is RequestList. It keeps the segment's version so
        /// that DecodeData applies the matching field layout.
        /// </summary>
        public RequestListSegment(SegmentLayer segment)
        {
            if (segment.Type != (byte)LogisticsSegmentTypes.RequestList)
                throw (new Exception(string.Format("Can only create a segment of type {0}, not {1}", LogisticsSegmentTypes.RequestList, segment.Type)));

            Version = segment.Version;
            Type = (byte)LogisticsSegmentTypes.RequestList;
            _id = new ListId();
            Data = segment.Data;

            DecodeData(); // Parse the data
        }
        #endregion
        #region helper methods
        public override byte[] GetBytes()
        {
            using (var s = new MemoryStream())
            {
                _id.Encode(s);

                // Layout: the ListId, a list type byte, at most one subtype byte, then the current
                // version when Version is 4 or more. For a question list at version 4 that gives
                // id, type, question type, then a 4-byte integer.
                s.WriteByte((byte)_listType);
                if (_listType == ListTypes.Questions)
                {
                    s.WriteByte((byte)_questionListType);
                }
                else if (_listType == ListTypes.TrackableAsset)
                {
                    s.WriteByte((byte)_trackableAssetType);
                }
                if (Version >= 4)
                {
                    Write4ByteInteger(s, _currentVersion);
                }

                Data = s.ToArray();
                s.Close();

                return base.GetBytes();
            }
        }

        /// <summary>
        /// Parses a raw data payload from a message.
        /// </summary>
        /// <param name="payload">raw payload</param>
        /// <returns>number of bytes parsed/consumed for this segment</returns>
        public override int Decode(byte[] payload)
        {
            int index = base.Decode(payload);

            DecodeData();
            return index;
        }

        /// <summary>
        /// Reads fields from offset 0 of Data in the order GetBytes writes them; the version
        /// decides which optional fields exist.
        /// </summary>
        private void DecodeData()
        {
            var index = 0;
            _id.Decode(Data, ref index);
            _listType = (ListTypes)Data[index++];
            if (_listType == ListTypes.Questions)
            {
                _questionListType = (QuestionListTypes)Data[index++];
            }
            else
            {
                // Non-question lists carry no subtype byte, so Generic is assigned instead of
                // keeping an earlier value.
                _questionListType = QuestionListTypes.Generic;
            }

            if (_listType == ListTypes.TrackableAsset && Version >= 3)
            {
                _trackableAssetType = (TrackableAssetListTypes)Data[index++];
            }
            else
            {
                // Version 1 or 2 payloads, and lists of other types, have no asset type byte, so
                // Undefined is used.
                _trackableAssetType = TrackableAssetListTypes.Undefined;
            }

            if (Version >= 4)
            {
                _currentVersion = Read4ByteInteger(Data, ref index);
            }
        }
        #endregion
    }
}
