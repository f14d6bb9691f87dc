/*
 * Encodes and decodes a defect record and its history entries as framed blocks. Each block is a
 * version number, then the body length, then the body, so a reader can step over body bytes it
 * does not understand. DefectItem writes its fixed fields, then a count followed by that many
 * DefectLog blocks, then a bit mask saying which optional dates and ids come after. Decode reads
 * in the same order and uses the sender's version to decide whether the later fields are present.
 * Both types share one byte array and a cursor passed by ref, and each Decode leaves the cursor at
 * the end of its own block.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelbeMex.Transport.GenericProtocol.Logistics.DefectReport
{
    /// <summary>
    /// Always written with the version 3 layout. Decode reads severity only when the block's
    /// version is at least 2, and reads the type key and the optional ids only when it is at least
    /// 3.
    /// </summary>
    public class DefectItem : IPacketEncode
    {
        /// <summary>
        /// Version number is used to work out what information was in the packet.
        /// 1 no severity
        /// 2 severity
        /// 3 added TypeUniqueKey, AssetUniqueKey, FleetID, VehicleID 20100609
        /// </summary>
        private const int _versionNumber = 3;

        #region Properties

        // Version 1
        private int _defectID;
        public int DefectID { get { return _defectID; } set { _defectID = value; } }
        
        private string _defectTypeName;
        public string DefectTypeName { get { return _defectTypeName; } set { _defectTypeName = value; } }
        
        private int _terminalCreationID;
        public int TerminalCreationID { get { return _terminalCreationID; } set { _terminalCreationID = value; } }
        
        private string _asset = string.Empty;
        public string Asset { get { return _asset; } set { _asset = value; } }
        
        private string _description = string.Empty;
        public string Description { get { return _description; } set { _description = value; } }
        
        private DefectStatus _status;
        public DefectStatus Status { get { return _status; } set { _status = value; } }

        private List<DefectLog> _logs = new List<DefectLog>();
        /// <summary>
        /// A null value is replaced with an empty list, so Encode can always read Count and loop
        /// over the logs.
        /// </summary>
        public List<DefectLog> Logs { get { return _logs; } set { _logs = value ?? new List<DefectLog>(); } }
        
        private AssessmentResult _assesmentResult;
        public AssessmentResult AssesmentResult { get { return _assesmentResult; } set { _assesmentResult = value; } }
        
        /// <summary>
        /// A null value means no expiry date. Encode sets the HasExpireTime bit only when a value
        /// is present, and Decode reads a date only when that bit is set.
        /// </summary>
        private DateTime? _expireTime;
        public DateTime? ExpireTime { get { return _expireTime; } set { _expireTime = value; } }

        private DateTime? _repaireDue;
        public DateTime? RepairDue { get { return _repaireDue; } set { _repaireDue = value; } }

        private string _externalRef;
        public string ExternalRef { get { return _externalRef; } set { _externalRef = value; } }


        // Version 2
        private string _severity;
        public string Severity { get { return _severity; } set { _severity = value; } }


        // Version 3
        private int _defectTypeUniqueKey;
        public int DefectTypeUniqueKey { get { return _defectTypeUniqueKey; } set { _defectTypeUniqueKey = value; } }

        private int? _assetUniqueKey;
        /// <summary>
        /// Null means absent. Presence is carried by the HasAssetID bit in the same mask that flags
        /// the dates.
        /// </summary>
        public int? AssetUniqueKey { get { return _assetUniqueKey; } set { _assetUniqueKey = value; } }

        private int? _fleetID;
        public int? FleetID { get { return _fleetID; } set { _fleetID = value; } }

        private int? _vehicleID;
        public int? VehicleID { get { return _vehicleID; } set { _vehicleID = value; } }

        #endregion Properties

        /// <summary>
        /// Reads the version and body length, then the fields in the order Encode writes them. The
        /// nested logs consume their own blocks from the same cursor. If the declared length is
        /// longer than what was read, the cursor jumps forward by the difference, so the caller's
        /// next read starts at the following block.
        /// </summary>
        public void Decode(byte[] data, ref int index)
        {
            #region read the versions and length

            int versionNumber = BaseLayer.ReadMoreFlag(data, ref index);
            int totalLength = BaseLayer.ReadMoreFlag(data, ref index);
            // Marks where the body starts, so the bytes actually read can be compared with
            // totalLength at the end.
            int start = index;

            #endregion

            _defectID = BaseLayer.Read4ByteInteger(data, ref index);
            _defectTypeName = BaseLayer.ReadString(data, ref index, BaseLayer.MessageForwardStringOptions);
            _terminalCreationID = BaseLayer.Read4ByteInteger(data, ref index);
            _asset = BaseLayer.ReadString(data, ref index, BaseLayer.MessageForwardStringOptions);
            _description = BaseLayer.ReadString(data, ref index, BaseLayer.MessageForwardStringOptions);
            // Status, a skipped byte and the assessment result each take one byte.
            _status = (DefectStatus)data[index++];
            // Skips the byte that Encode writes as zero between status and assessment result.
            index++;
            _assesmentResult = (AssessmentResult)data[index++];

            int numberLogs = BaseLayer.ReadMoreFlag(data, ref index);
            // The logs are collected in a local list and assigned only after the loop, so if a log
            // throws partway through, _logs keeps its previous list.
            var logs = new List<DefectLog>();

            for (int i = 0; i < numberLogs; i++)
            {
                DefectLog log = new DefectLog();
                log.Decode(data, ref index);
                logs.Add(log);
            }
            _logs = logs;

            // Although named for dates, this mask also carries the asset, fleet and vehicle bits.
            // For example, with an expiry date and a vehicle id set, the reader takes one date
            // here, skips the repair date, and reads the vehicle id after the type key.
            int dateMask = BaseLayer.ReadMoreFlag(data, ref index);


            if ((dateMask & (int)DefectDateFlags.HasExpireTime) > 0)
            {
                _expireTime = BaseLayer.ReadDateTime(data, ref index);
            }
            else
            {
                // Set to null explicitly, so a reused object does not keep a date from an earlier
                // decode.
                _expireTime = null;
            }
            if ((dateMask & (int)DefectDateFlags.HasRepaireTime) > 0)
            {
                _repaireDue = BaseLayer.ReadDateTime(data, ref index);
            }
            else
            {
                _repaireDue = null;
            }

            // Read without the string options, matching Encode, which writes it the same way.
            _externalRef = BaseLayer.ReadString(data, ref index);


            // A version 1 sender has no severity field, so severity falls back to an empty string.
            if (versionNumber >= 2)
            {
                _severity = BaseLayer.ReadString(data, ref index);
            }
            else
            {
                _severity = string.Empty;
            }

            if (versionNumber >= 3)
            {
                _defectTypeUniqueKey = BaseLayer.Read4ByteInteger(data, ref index);
                // The optional ids are read in the order asset, fleet, vehicle, each one only if
                // its bit is set, mirroring Encode.
                if ((dateMask & (int)DefectDateFlags.HasAssetID) > 0)
                {
                    _assetUniqueKey = BaseLayer.Read4ByteInteger(data, ref index);
                }
                else
                {
                    _assetUniqueKey = null;
                }
                if ((dateMask & (int)DefectDateFlags.HasFleetID) > 0)
                {
                    _fleetID = BaseLayer.Read4ByteInteger(data, ref index);
                }
                else
                {
                    _fleetID = null;
                }
                if ((dateMask & (int)DefectDateFlags.HasVehicleID) > 0)
                {
                    _vehicleID = BaseLayer.Read4ByteInteger(data, ref index);
                }
                else
                {
                    _vehicleID = null;
                }
            }
            else
            {
                // A pre-version-3 block has no type key, so it is set to zero. Only this field is
                // reset in this branch.
                _defectTypeUniqueKey = 0;
            }

            #region test if we've read any extra, this allows the version of

            int end = index;
            int length = end - start;

            if (totalLength > length)
            {
                // For example, if totalLength is 50 and 42 bytes were read, the cursor moves
                // forward 8 bytes past fields added by a newer sender.
                index = index + (totalLength - length);
            }

            #endregion
        }

        /// <summary>
        /// The body is built in a separate stream because its length must be written before it.
        /// Severity and the type key are always written, matching the version 3 number in the
        /// header.
        /// </summary>
        public void Encode(System.IO.MemoryStream stream)
        {
            using (System.IO.MemoryStream payload = new System.IO.MemoryStream())
            {
                // Each bit is set only when its nullable value is present. The same mask controls
                // both which dates follow and which ids are written after the type key.
                int dateMask =   (_expireTime.HasValue ? (int)DefectDateFlags.HasExpireTime : 0)
                               | (_repaireDue.HasValue ? (int)DefectDateFlags.HasRepaireTime : 0)
                               | (_assetUniqueKey.HasValue ? (int)DefectDateFlags.HasAssetID : 0)
                               | (_fleetID.HasValue ? (int)DefectDateFlags.HasFleetID : 0)
                               | (_vehicleID.HasValue ? (int)DefectDateFlags.HasVehicleID : 0);

                // Payload
                BaseLayer.Write4ByteInteger(payload, _defectID);
                
                BaseLayer.WriteString(payload, _defectTypeName, BaseLayer.MessageForwardStringOptions);
                BaseLayer.Write4ByteInteger(payload, _terminalCreationID);
                BaseLayer.WriteString(payload, _asset, BaseLayer.MessageForwardStringOptions);
                BaseLayer.WriteString(payload, _description, BaseLayer.MessageForwardStringOptions);
                payload.WriteByte((byte)_status);
                // A zero byte that Decode skips, keeping the assessment result at the position
                // Decode expects.
                payload.WriteByte(0);
                payload.WriteByte((byte)_assesmentResult);
                BaseLayer.WriteMoreFlag(payload, _logs.Count);
                foreach (DefectLog log in _logs)
                {
                    log.Encode(payload);
                }

                BaseLayer.WriteMoreFlag(payload, dateMask);

                if (_expireTime.HasValue)
                {
                    BaseLayer.WriteDateTime(payload, _expireTime.Value);
                }
                if (_repaireDue.HasValue)
                {
                    BaseLayer.WriteDateTime(payload, _repaireDue.Value);
                }

                // ExternalRef and Severity are written without the string options used for the
                // earlier strings. Decode reads them the same way.
                BaseLayer.WriteString(payload, _externalRef);
                BaseLayer.WriteString(payload, _severity);
                BaseLayer.Write4ByteInteger(payload, _defectTypeUniqueKey);

                if (_assetUniqueKey.HasValue)
                {
                    BaseLayer.Write4ByteInteger(payload, _assetUniqueKey.Value);
                }
                if (_fleetID.HasValue)
                {
                    BaseLayer.Write4ByteInteger(payload, _fleetID.Value);
                }
                if (_vehicleID.HasValue)
                {
                    BaseLayer.Write4ByteInteger(payload, _vehicleID.Value);
                }
                
                // The header goes to the outer stream only once the body is complete: version,
                // then body length, then the body bytes.
                BaseLayer.WriteMoreFlag(stream, _versionNumber);
                BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
                BaseLayer.CopyStream(payload, stream);

            }
        }
    }

    /// <summary>
    /// A single history entry inside a DefectItem, framed in the same version and length layout,
    /// written as version 1.
    /// </summary>
    public class DefectLog : IPacketEncode
    {
        private const int _versionNumber = 1;

        #region Properties

        private EventType _eventType;
        public EventType EventType{ get { return _eventType; } set { _eventType = value; } }
        
        private DateTime _timeStamp;
        public DateTime TimeStamp{ get { return _timeStamp; } set { _timeStamp = value; } }
        
        private string _user;
        public string User { get { return _user; } set { _user = value; } }
        
        private string _description;
        public string Description { get { return _description; } set { _description = value; } }
        

        #endregion Properties

        public void Decode(byte[] data, ref int index)
        {
            #region read the versions and length

            // The version is read only to move the cursor. This reader treats every version the
            // same and relies on the length skip below.
            BaseLayer.ReadMoreFlag(data, ref index); // version
            int totalLength = BaseLayer.ReadMoreFlag(data, ref index);
            int start = index;

            #endregion

            // The event type travels as a two-byte integer, matching the short cast in Encode.
            _eventType = (EventType)BaseLayer.Read2ByteInteger(data, ref index);
            _timeStamp = BaseLayer.ReadDateTime(data, ref index);
            _user = BaseLayer.ReadString(data, ref index, BaseLayer.MessageForwardStringOptions);
            _description = BaseLayer.ReadString(data, ref index, BaseLayer.MessageForwardStringOptions);

            #region test if we've read any extra, this allows the version of

            int end = index;
            int length = end - start;

            if (totalLength > length)
            {
                // Moves past any trailing bytes a newer writer added to this entry, so the next
                // log or the parent's mask is read from the right position.
                index = index + (totalLength - length);
            }

            #endregion
        }

        public void Encode(System.IO.MemoryStream stream)
        {
            // The body is buffered first so its length can precede it in the outer stream.
            using (System.IO.MemoryStream payload = new System.IO.MemoryStream())
            {
                BaseLayer.Write2ByteInteger(payload, (short)_eventType);
                BaseLayer.WriteDateTime(payload, _timeStamp);
                BaseLayer.WriteString(payload, _user, BaseLayer.MessageForwardStringOptions);
                BaseLayer.WriteString(payload, _description, BaseLayer.MessageForwardStringOptions);

                BaseLayer.WriteMoreFlag(stream, _versionNumber);
                BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
                BaseLayer.CopyStream(payload, stream);

            }
        }
    }
}
