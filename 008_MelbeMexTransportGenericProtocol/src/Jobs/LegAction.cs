using System;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
    /// <summary>
    /// A section of a leg, represents one thing which should be done with the leg.
    /// </summary>
    public class LegAction : ILegAction, IPacketEncode
    {
        private LegActionTypes _legActionType;
        /// <summary>
        /// Custom data is encoded only from version 2 on. Decode reads it only when the incoming
        /// version is at least 2.
        /// </summary>
        private int _versionNumber = 2;
        private int _legId;
        private int _legActionId;
        private int _legActionNumber;
        private string _title;
        private string _notes;
        private LegActionStatus _status;
        private string _externalReference;
        private Dictionary<string, string> _customData;

        /// <summary>
        /// Strings default to empty and status to NotStarted. LegId and LegActionId default to 0,
        /// so LegId must be set to match the owning leg before the action is added.
        /// </summary>
        public LegAction()
        {
            _status = LegActionStatus.NotStarted;
            _title = string.Empty;
            _notes = string.Empty;
            _externalReference = string.Empty;
            _customData = new Dictionary<string, string>();
        }

        public LegActionTypes LegActionType
        {
            get { return _legActionType; }
            set { _legActionType = value; }
        }

        /// <summary>
        /// Id of the leg this action belongs to.
        /// </summary>
        public int LegId
        {
            get { return _legId; }
            set { _legId = value; }
        }


        /// <summary>
        /// The unique job dispatch id for this action. This value must be unique or marked
        /// dispatches / arrivals etc will be applied to the wrong action (normally you set this starting at 1 and
        /// increment one numeric one by one for each action, to guarantee uniueness).
        /// </summary>
        public int LegActionId
        {
            get { return _legActionId; }
            set { _legActionId = value; }
        }

        /// <summary>
        /// The 1 indexed value of this action number within the leg. Is primarily maintained
        /// by the server to keep track of the true order of actions, but can be used to define
        /// the order of actions.
        /// </summary>
        public int LegActionNumber
        {
            get { return _legActionNumber; }
            set { _legActionNumber = value; }
        }

        /// <summary>
        /// Title displayed to the user.
        /// </summary>
        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        /// <summary>
        /// User notes.
        /// </summary>
        public string Notes
        {
            get { return _notes; }
            set { _notes = value; }
        }

        /// <summary>
        /// Status of the leg action.
        /// </summary>
        public LegActionStatus Status
        {
            get { return _status; }
            set 
            {
                // Fires only on an actual change. The owning Leg relies on this event to recompute
                // its own status.
                if (_status != value)
                {
                    _status = value;
                    if (OnLegActionStatusChanged != null)
                    {
                        OnLegActionStatusChanged(this);
                    }
                }
            }
        }

        /// <summary>
        /// User defined external reference, can be used to correlate 
        /// local database records to server job records.
        /// </summary>
        public string ExternalReference
        {
            get { return _externalReference; }
            set { _externalReference = value; }
        }

        public event LegActionEvent OnLegActionStatusChanged;

        /// <summary>
        /// Key->value pair which can be used to hold custom integration-specific data
        /// for this action.
        /// </summary>
        public Dictionary<String, String> CustomData
        {
            get { return _customData; }
            // The setter allows a null dictionary, and Encode reads Count from it without a check.
            set { _customData = value; }
        }

        /// <summary>
        /// Decode one action from a buffer of bytes.
        /// </summary>
        /// <param name="data">Buffer to read from.</param>
        /// <param name="index">Position in buffer to start reading from, incremented as bytes are read.</param>
        public virtual void Decode(byte[] data, ref int index)
        {
            int version = BaseLayer.ReadMoreFlag(data, ref index);
            int expectedSize = BaseLayer.ReadMoreFlag(data, ref index);

            int beforeDecodeIndex = index;

            // The action body repeats its own type after the type byte that Leg writes in front of
            // it.
            _legActionType = (LegActionTypes)data[index++];
            _legId = BaseLayer.Read4ByteInteger(data, ref index);
            _legActionId = BaseLayer.Read4ByteInteger(data, ref index);
            _legActionNumber = BaseLayer.Read4ByteInteger(data, ref index);
            _title = BaseLayer.ReadString(data, ref index, 18);
            _notes = BaseLayer.ReadString(data, ref index, 18);
            // Decoding assigns the field directly, so no status event is raised while reading.
            _status = (LegActionStatus)data[index++];
            _externalReference = BaseLayer.ReadString(data, ref index, 18);
            _customData = new Dictionary<string, string>();
            if (version >= 2)
            {
                // The entry count is a single byte, so at most 255 pairs can be represented.
                int customDataCount = (int) data[index++];
                for (int i = 0; i < customDataCount; ++i)
                {
                    string key = BaseLayer.ReadString(data, ref index, 18);
                    string value = BaseLayer.ReadString(data, ref index, 18);
                    // A duplicate key in the incoming data makes Add throw and aborts the decode.
                    _customData.Add(key, value);
                }
            }
            // Skip forwards, if we encountered some unexpected data, this allows us to step over it.
            int decodeSize = index - beforeDecodeIndex;
            if (expectedSize > decodeSize)
            {
                index += (expectedSize - decodeSize);
            }
        }

        /// <summary>
        /// Encode action as bytes into a buffer.
        /// </summary>
        /// <param name="stream">Buffer to encode into.</param>
        public virtual void Encode(MemoryStream stream)
        {
            // The body is buffered so its length can be written before it.
            using (MemoryStream headerStream = new MemoryStream())
            {
                headerStream.WriteByte((byte)_legActionType);
                BaseLayer.Write4ByteInteger(headerStream, _legId);
                BaseLayer.Write4ByteInteger(headerStream, _legActionId);
                BaseLayer.Write4ByteInteger(headerStream, _legActionNumber);
                BaseLayer.WriteString(headerStream, _title, 18);
                BaseLayer.WriteString(headerStream, _notes, 18);
                headerStream.WriteByte((byte)_status);
                BaseLayer.WriteString(headerStream, _externalReference, 18);
                if (_versionNumber >= 2)
                {
                    // The count is cast to a byte. With more than 255 entries it wraps while every
                    // pair is still written, so Decode would misread the stream.
                    headerStream.WriteByte((byte) _customData.Count);
                    foreach (string key in _customData.Keys)
                    {
                        BaseLayer.WriteString(headerStream, key, 18);
                        BaseLayer.WriteString(headerStream, _customData[key], 18);
                    }
                }

                // Writes the same version-then-length header that Decode expects.
                BaseLayer.WriteMoreFlag(stream, _versionNumber);
                BaseLayer.WriteMoreFlag(stream, (int)headerStream.Length);
                BaseLayer.CopyStream(headerStream, stream);
            }
        }
    }
}
