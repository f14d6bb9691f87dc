using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

namespace MelbeMex.Transport.GenericProtocol.DriverPoints
{
#if false
    /// <summary>
    /// Each member's value is the segment Type byte on the wire, so renumbering breaks decoding by
    /// the other side. Requests run 1 to 5; each reply is a request value plus 16, where one
    /// exists.
    /// </summary>
    public enum DriverPointsSegmentTypes
    {
        RequestDriverCurrentScore = 1,
        RequestVehicleRuleGroup,
        RequestDriverHistory,
        RequestGraphs,
        RequestGraphData,

        SendDriverCurrentScore = 17,
        SendDriverHistory = 19,
        SendGraphData = 21
    }
#endif // duplicate of DriverPointsSegmentTypes.cs

    /// <summary>
    /// Request for a driver's current score: three 4-byte integers (fleet, vehicle, driver), 12
    /// bytes of data in all.
    /// </summary>
    public class RequestDriverCurrentScoreSegment : SegmentLayer
    {
        private int _fleet;
        private int _vehicle;
        private int _driver;
        public int Fleet { get { return _fleet; } set { _fleet = value; } }
        public int Vehicle { get { return _vehicle; } set { _vehicle = value; } }
        public int Driver { get { return _driver; } set { _driver = value; } }
        /// <summary>
        /// Default Constructor
        /// </summary>
        public RequestDriverCurrentScoreSegment()
        {
            Version = 1;
            Type = (byte)DriverPointsSegmentTypes.RequestDriverCurrentScore;
        }
        /// <summary>
        /// Constructor to copy from a SegmentLayer
        /// </summary>
        /// <param name="segment"></param>
        public RequestDriverCurrentScoreSegment(SegmentLayer segment)
        {
            // Rejects a segment of any other type so its data is never parsed against the wrong
            // layout.
            if (segment.Type != (byte)DriverPointsSegmentTypes.RequestDriverCurrentScore)
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", DriverPointsSegmentTypes.RequestDriverCurrentScore, segment.Type));
            // The incoming version is kept as is, so a later re-encode writes the same version it
            // was read with.
            Version = segment.Version;
            Type = (byte)DriverPointsSegmentTypes.RequestDriverCurrentScore;
            Data = segment.Data;
            // Data is parsed straight away, so the properties are filled as soon as construction
            // ends.
            DecodeData();
        }
        /// <summary>
        /// Gets the bytes representing this object
        /// </summary>
        /// <returns></returns>
        public override byte[] GetBytes()
        {
            using (var stream = new System.IO.MemoryStream())
            {
                BaseLayer.Write4ByteInteger(stream, _fleet);
                BaseLayer.Write4ByteInteger(stream, _vehicle);
                BaseLayer.Write4ByteInteger(stream, _driver);
                // Data must be set before base.GetBytes, which builds the full segment from it.
                Data = stream.ToArray();
                stream.Close();
                return base.GetBytes();
            }
        }
        public override int Decode(byte[] payload)
        {
            var i = base.Decode(payload);
            DecodeData();
            return i;
        }
        private void DecodeData()
        {
            // Fields are read in exactly the order GetBytes writes them; a change to one side must
            // be matched on the other.
            int index = 0;
            _fleet = BaseLayer.Read4ByteInteger(Data, ref index);
            _vehicle = BaseLayer.Read4ByteInteger(Data, ref index);
            _driver = BaseLayer.Read4ByteInteger(Data, ref index);
        }
    }

    /// <summary>
    /// Request for a driver's history on a given date: fleet, vehicle, driver, then the date.
    /// </summary>
    public class RequestDriverHistorySegment : SegmentLayer
    {
        private int _fleet;
        private int _vehicle;
        private int _driver;
        private DateTime _date;
        public int Fleet { get { return _fleet; } set { _fleet = value; } }
        public int Vehicle { get { return _vehicle; } set { _vehicle = value; } }
        public int Driver { get { return _driver; } set { _driver = value; } }
        public DateTime Date { get { return _date; } set { _date = value; } }
        /// <summary>
        /// Default Constructor
        /// </summary>
        public RequestDriverHistorySegment()
        {
            Version = 1;
            Type = (byte)DriverPointsSegmentTypes.RequestDriverHistory;
        }
        /// <summary>
        /// Constructor to copy from a SegmentLayer
        /// </summary>
        /// <param name="segment"></param>
        public RequestDriverHistorySegment(SegmentLayer segment)
        {
            if (segment.Type != (byte)DriverPointsSegmentTypes.RequestDriverHistory)
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", DriverPointsSegmentTypes.RequestDriverHistory, segment.Type));
            Version = segment.Version;
            Type = (byte)DriverPointsSegmentTypes.RequestDriverHistory;
            Data = segment.Data;
            DecodeData();
        }
        /// <summary>
        /// Gets the bytes representing this object
        /// </summary>
        /// <returns></returns>
        public override byte[] GetBytes()
        {
            using (var stream = new System.IO.MemoryStream())
            {
                BaseLayer.Write4ByteInteger(stream, _fleet);
                BaseLayer.Write4ByteInteger(stream, _vehicle);
                BaseLayer.Write4ByteInteger(stream, _driver);
                BaseLayer.WriteDateTime(stream, _date);
                Data = stream.ToArray();
                stream.Close();
                return base.GetBytes();
            }
        }
        public override int Decode(byte[] payload)
        {
            var i = base.Decode(payload);
            DecodeData();
            return i;
        }
        private void DecodeData()
        {
            int index = 0;
            _fleet = BaseLayer.Read4ByteInteger(Data, ref index);
            _vehicle = BaseLayer.Read4ByteInteger(Data, ref index);
            _driver = BaseLayer.Read4ByteInteger(Data, ref index);
            _date = BaseLayer.ReadDateTime(Data, ref index);
        }
    }

    /// <summary>
    /// Request for one graph label's data for a driver over the span from Start to Stop.
    /// </summary>
    public class RequestGraphDataSegment : SegmentLayer
    {
        private int _fleet;
        private int _vehicle;
        private int _driver;
        private int _graphLabelId;
        private DateTime _start;
        private DateTime _stop;
        public int Fleet { get { return _fleet; } set { _fleet = value; } }
        public int Vehicle { get { return _vehicle; } set { _vehicle = value; } }
        public int Driver { get { return _driver; } set { _driver = value; } }
        public int GraphLabelId { get { return _graphLabelId; } set { _graphLabelId = value; } }
        public DateTime Start { get { return _start; } set { _start = value; } }
        public DateTime Stop { get { return _stop; } set { _stop = value; } }

        /// <summary>
        /// Default Constructor
        /// </summary>
        public RequestGraphDataSegment()
        {
            Version = 1;
            Type = (byte)DriverPointsSegmentTypes.RequestGraphData;
        }
        /// <summary>
        /// Constructor to copy from a SegmentLayer
        /// </summary>
        /// <param name="segment"></param>
        public RequestGraphDataSegment(SegmentLayer segment)
        {
            if (segment.Type != (byte)DriverPointsSegmentTypes.RequestGraphData)
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", DriverPointsSegmentTypes.RequestGraphData, segment.Type));
            Version = segment.Version;
            Type = (byte)DriverPointsSegmentTypes.RequestGraphData;
            Data = segment.Data;
            DecodeData();
        }
        /// <summary>
        /// Gets the bytes representing this object
        /// </summary>
        /// <returns></returns>
        public override byte[] GetBytes()
        {
            using (var stream = new System.IO.MemoryStream())
            {
                BaseLayer.Write4ByteInteger(stream, _fleet);
                BaseLayer.Write4ByteInteger(stream, _vehicle);
                BaseLayer.Write4ByteInteger(stream, _driver);
                BaseLayer.Write4ByteInteger(stream, _graphLabelId);
                // Start is written before Stop, and DecodeData reads them in that same order.
                BaseLayer.WriteDateTime(stream, _start);
                BaseLayer.WriteDateTime(stream, _stop);
                Data = stream.ToArray();
                stream.Close();
                return base.GetBytes();
            }
        }
        public override int Decode(byte[] payload)
        {
            var i = base.Decode(payload);
            DecodeData();
            return i;
        }
        private void DecodeData()
        {
            int index = 0;
            _fleet = BaseLayer.Read4ByteInteger(Data, ref index);
            _vehicle = BaseLayer.Read4ByteInteger(Data, ref index);
            _driver = BaseLayer.Read4ByteInteger(Data, ref index);
            _graphLabelId = BaseLayer.Read4ByteInteger(Data, ref index);
            _start = BaseLayer.ReadDateTime(Data, ref index);
            _stop = BaseLayer.ReadDateTime(Data, ref index);
        }
    }

    /// <summary>
    /// Request for the graphs of a group. GraphVersion is a field in the data and is separate from
    /// the segment Version.
    /// </summary>
    public class RequestGraphsSegment : SegmentLayer
    {
        private int _fleet;
        private int _vehicle;
        private int _groupId;
        /// <summary>
        /// Named _version but stored in the data; the segment header version is the inherited
        /// Version property.
        /// </summary>
        private int _version;
        public int Fleet { get { return _fleet; } set { _fleet = value; } }
        public int Vehicle { get { return _vehicle; } set { _vehicle = value; } }
        public int GroupId { get { return _groupId; } set { _groupId = value; } }
        public int GraphVersion { get { return _version; } set { _version = value; } }
        /// <summary>
        /// Default Constructor
        /// </summary>
        public RequestGraphsSegment()
        {
            // This type starts at segment version 2, yet its data layout does not change with the
            // version.
            Version = 2;
            Type = (byte)DriverPointsSegmentTypes.RequestGraphs;
        }
        /// <summary>
        /// Constructor to copy from a SegmentLayer
        /// </summary>
        /// <param name="segment"></param>
        public RequestGraphsSegment(SegmentLayer segment)
        {
            if (segment.Type != (byte)DriverPointsSegmentTypes.RequestGraphs)
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", DriverPointsSegmentTypes.RequestGraphs, segment.Type));
            Version = segment.Version;
            Type = (byte)DriverPointsSegmentTypes.RequestGraphs;
            Data = segment.Data;
            DecodeData();
        }
        /// <summary>
        /// Gets the bytes representing this object
        /// </summary>
        /// <returns></returns>
        public override byte[] GetBytes()
        {
            using (var stream = new System.IO.MemoryStream())
            {
                BaseLayer.Write4ByteInteger(stream, _fleet);
                BaseLayer.Write4ByteInteger(stream, _vehicle);
                BaseLayer.Write4ByteInteger(stream, _groupId);
                BaseLayer.Write4ByteInteger(stream, _version);
                Data = stream.ToArray();
                stream.Close();
                return base.GetBytes();
            }
        }
        public override int Decode(byte[] payload)
        {
            var i = base.Decode(payload);
            DecodeData();
            return i;
        }
        private void DecodeData()
        {
            int index = 0;
            _fleet = BaseLayer.Read4ByteInteger(Data, ref index);
            _vehicle = BaseLayer.Read4ByteInteger(Data, ref index);
            _groupId = BaseLayer.Read4ByteInteger(Data, ref index);
            _version = BaseLayer.Read4ByteInteger(Data, ref index);
        }
    }

    /// <summary>
    /// Request for a vehicle's rule group. Major and Minor travel as 2-byte integers, so values
    /// outside 2-byte range cannot make the round trip.
    /// </summary>
    public class RequestVehicleRuleGroupSegment : SegmentLayer
    {
        private int _fleet;
        private int _vehicle;
        private int _groupId;
        private int _major;
        private int _minor;
        public int Fleet { get { return _fleet; } set { _fleet = value; } }
        public int Vehicle { get { return _vehicle; } set { _vehicle = value; } }
        public int GroupId { get { return _groupId; } set { _groupId = value; } }
        public int Major { get { return _major; } set { _major = value; } }
        public int Minor { get { return _minor; } set { _minor = value; } }
        /// <summary>
        /// Default Constructor
        /// </summary>
        public RequestVehicleRuleGroupSegment()
        {
            // This type starts at segment version 2; the data layout does not depend on the
            // version.
            Version = 2;
            Type = (byte)DriverPointsSegmentTypes.RequestVehicleRuleGroup;
        }
        /// <summary>
        /// Constructor to copy from a SegmentLayer
        /// </summary>
        /// <param name="segment"></param>
        public RequestVehicleRuleGroupSegment(SegmentLayer segment)
        {
            if (segment.Type != (byte)DriverPointsSegmentTypes.RequestVehicleRuleGroup)
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", DriverPointsSegmentTypes.RequestVehicleRuleGroup, segment.Type));
            Version = segment.Version;
            Type = (byte)DriverPointsSegmentTypes.RequestVehicleRuleGroup;
            Data = segment.Data;
            DecodeData();
        }
        /// <summary>
        /// Gets the bytes representing this object
        /// </summary>
        /// <returns></returns>
        public override byte[] GetBytes()
        {
            using (var stream = new System.IO.MemoryStream())
            {
                BaseLayer.Write4ByteInteger(stream, _fleet);
                BaseLayer.Write4ByteInteger(stream, _vehicle);
                BaseLayer.Write4ByteInteger(stream, _groupId);
                BaseLayer.Write2ByteInteger(stream, _major);
                BaseLayer.Write2ByteInteger(stream, _minor);
                Data = stream.ToArray();
                stream.Close();
                return base.GetBytes();
            }
        }
        public override int Decode(byte[] payload)
        {
            var i = base.Decode(payload);
            DecodeData();
            return i;
        }
        private void DecodeData()
        {
            int index = 0;
            _fleet = BaseLayer.Read4ByteInteger(Data, ref index);
            _vehicle = BaseLayer.Read4ByteInteger(Data, ref index);
            _groupId = BaseLayer.Read4ByteInteger(Data, ref index);
            _major = BaseLayer.Read2ByteInteger(Data, ref index);
            _minor = BaseLayer.Read2ByteInteger(Data, ref index);
        }
    }

    /// <summary>
    /// Self-describing rule record: a version number and a byte length come first, then the body.
    /// This lets a reader skip fields it does not know.
    /// </summary>
    public class BaseRule : IPacketEncode
    {
        public int Id { get; private set; }
        public int Points { get; private set; }
        public string Name { get; private set; }
        public int VersionNumber { get; } = 1;

        public BaseRule()
        {
        }
        public BaseRule(int id, int points, string name)
        {
            Id = id;
            Points = points;
            Name = name;
        }
        public void Decode(byte[] data, ref int index)
        {
            // The version number is read and discarded; the length that follows is what governs
            // skipping.
            BaseLayer.ReadMoreFlag(data, ref index);
            int length = BaseLayer.ReadMoreFlag(data, ref index);
            int start = index;
            Id = BaseLayer.Read4ByteInteger(data, ref index);
            Points = BaseLayer.Read2ByteInteger(data, ref index);
            // The name is read with a limit of 18, while Encode writes it with no limit.
            Name = BaseLayer.ReadString(data, ref index, 18);
            // If the body is longer than the part read, index jumps to its end. For example, with
            // a length of 30 and 24 bytes consumed, index moves on 6 more. When the body is
            // shorter, nothing is rewound.
            int count = index - start;
            if (length > count)
                index += length - count;
        }
        public void Encode(System.IO.MemoryStream stream)
        {
            // The body goes to a separate stream first so that its length is known before the
            // header is written.
            using (var dataStream = new System.IO.MemoryStream())
            {
                BaseLayer.Write4ByteInteger(dataStream, Id);
                BaseLayer.Write2ByteInteger(dataStream, Points);
                BaseLayer.WriteString(dataStream, Name);
                BaseLayer.WriteMoreFlag(stream, VersionNumber);
                BaseLayer.WriteMoreFlag(stream, (int)dataStream.Length);
                BaseLayer.CopyStream(dataStream, stream);
            }
        }
    }

    /// <summary>
    /// Extended rule. Its body holds a complete BaseRule record, with its own header, followed by
    /// the alert and reason fields.
    /// </summary>
    public class Rule : BaseRule, IPacketEncode
    {
        public int ExpiresIn { get; private set; }
        public string AlertMessage { get; private set; }
        public byte AutoDismissAfter { get; private set; }
        public bool AudioAlert { get; private set; }
        public string AudioMessage { get; private set; }
        public int? ReasonCode { get; private set; }
        /// <summary>
        /// Hides the base VersionNumber, so a Rule writes 2 in its outer header and the nested base
        /// record writes 1.
        /// </summary>
        public new int VersionNumber { get; } = 2;
        public Rule()
        {
        }
        /// <summary>
        /// Short form: empty alert and audio text, no auto-dismiss, no audio alert, and no reason
        /// code.
        /// </summary>
        public Rule(int id, int points, string name, int expiresIn) : this(id, points, name, expiresIn, string.Empty, 0, false, string.Empty)
        {
        }
        public Rule(int id, int points, string name, int expiresIn, string alertMessage, byte autoDismissAfter, bool audioAlert, string audioMessage, int? reasonCode = null) : base(id, points, name)
        {
            ExpiresIn = expiresIn;
            AlertMessage = alertMessage;
            AutoDismissAfter = autoDismissAfter;
            AudioAlert = audioAlert;
            AudioMessage = audioMessage;
            ReasonCode = reasonCode;
        }
        /// <summary>
        /// Hides the base Decode with new, so a Rule used through a BaseRule reference is decoded
        /// by BaseRule.Decode.
        /// </summary>
        public new void Decode(byte[] data, ref int index)
        {
            BaseLayer.ReadMoreFlag(data, ref index);
            int length = BaseLayer.ReadMoreFlag(data, ref index);
            int start = index;
            // The nested base record reads its own header and skips its own trailing bytes before
            // the Rule fields are read.
            base.Decode(data, ref index);
            ExpiresIn = BaseLayer.Read2ByteInteger(data, ref index);
            AlertMessage = BaseLayer.ReadString(data, ref index);
            // Sent as 2 bytes but kept as a byte, so the upper byte of a received value is
            // dropped.
            AutoDismissAfter = (byte)BaseLayer.Read2ByteInteger(data, ref index);
            AudioAlert = BaseLayer.ReadBool(data, ref index);
            AudioMessage = BaseLayer.ReadString(data, ref index);
            // The reason code comes last, so any trailing bytes skipped below come after it.
            ReasonCode = BaseLayer.Read4ByteNullableInteger(data, ref index);
            int count = index - start;
            if (length > count)
                index += length - count;
        }
        /// <summary>
        /// Also hidden with new, so the outer version written depends on the static type of the
        /// reference used.
        /// </summary>
        public new void Encode(System.IO.MemoryStream stream)
        {
            using (var dataStream = new System.IO.MemoryStream())
            {
                // The base record, header included, is nested inside this body.
                base.Encode(dataStream);
                BaseLayer.Write2ByteInteger(dataStream, ExpiresIn);
                BaseLayer.WriteString(dataStream, AlertMessage);
                BaseLayer.Write2ByteInteger(dataStream, AutoDismissAfter);
                BaseLayer.WriteBool(dataStream, AudioAlert);
                BaseLayer.WriteString(dataStream, AudioMessage);
                BaseLayer.Write4ByteNullableInteger(dataStream, ReasonCode);
                BaseLayer.WriteMoreFlag(stream, VersionNumber);
                BaseLayer.WriteMoreFlag(stream, (int)dataStream.Length);
                BaseLayer.CopyStream(dataStream, stream);
            }
        }
    }

    /// <summary>
    /// A rule the driver broke, with when and where it happened and when its points expire.
    /// </summary>
    public class RuleBreak : BaseRule
    {
        private DateTime _time;
        private string _location;
        private DateTime _expires;
        private int? _reasonCode;
        public DateTime Time => _time;
        public string Location => _location;
        public DateTime Expires => _expires;
        public int? ReasonCode { get { return _reasonCode; } set { _reasonCode = value; } }

        public RuleBreak(int id, int points, string name, DateTime time, string location, DateTime expires, int? reasonCode = null) : base(id, points, name)
        {
            _time = time;
            _location = location;
            _expires = expires;
            _reasonCode = reasonCode;
        }
    }

    /// <summary>
    /// Reply with a driver's points total and rule breaks. Version 2 adds the reinstated list, and
    /// version 3 adds the reason codes.
    /// </summary>
    public class SendDriverCurrentScoreSegment : SegmentLayer
    {
        private int _driver;
        private int _total;
        private List<RuleBreak> _ruleBreaks;
        public SendDriverCurrentScoreSegment()
        {
            Version = 3;
            Type = (byte)DriverPointsSegmentTypes.SendDriverCurrentScore;
            _ruleBreaks = new List<RuleBreak>();
            // Only this constructor creates the reinstated list. A decoded segment below version 2
            // leaves it null, so GetBytes at version 2 or above would need it set first.
            ReinstatedRuleBreak = new List<RuleBreak>();
        }
        public SendDriverCurrentScoreSegment(SegmentLayer segment)
        {
            if (segment.Type != (byte)DriverPointsSegmentTypes.SendDriverCurrentScore)
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", DriverPointsSegmentTypes.SendDriverCurrentScore, segment.Type));
            Version = segment.Version;
            Type = (byte)DriverPointsSegmentTypes.SendDriverCurrentScore;
            // Decoding replaces this list, so creating it here only matters if Data turns out
            // empty.
            _ruleBreaks = new List<RuleBreak>();
            Data = segment.Data;
            DecodeData();
        }
        public int Driver { get { return _driver; } set { _driver = value; } }
        public int Total { get { return _total; } set { _total = value; } }
        public List<RuleBreak> RuleBreaks { get { return _ruleBreaks; } set { _ruleBreaks = value; } }
        public bool PointsReinstated { get; set; }
        public List<RuleBreak> ReinstatedRuleBreak { get; set; }
        /// <summary>
        /// Gets the bytes representing this object
        /// </summary>
        /// <returns></returns>
        public override byte[] GetBytes()
        {
            using (var stream = new System.IO.MemoryStream())
            {
                BaseLayer.Write4ByteInteger(stream, _driver);
                BaseLayer.Write4ByteInteger(stream, _total);
                // The count is 4 bytes here, but the reinstated count below is only 2 bytes.
                BaseLayer.Write4ByteInteger(stream, _ruleBreaks.Count);
                foreach (var ruleBreak in _ruleBreaks)
                {
                    BaseLayer.Write4ByteInteger(stream, ruleBreak.Id);
                    BaseLayer.Write2ByteInteger(stream, ruleBreak.Points);
                    // Name and location are written with a limit of 18, so longer text does not
                    // make it through encoding whole.
                    BaseLayer.WriteString(stream, ruleBreak.Name, 18);
                    BaseLayer.WriteDateTime(stream, ruleBreak.Time);
                    BaseLayer.WriteString(stream, ruleBreak.Location, 18);
                    BaseLayer.WriteDateTime(stream, ruleBreak.Expires);
                }
                // Fields are added in version order, so a reader at a lower version stops before
                // fields it does not know.
                if (Version >= 2)
                {
                    BaseLayer.WriteBool(stream, PointsReinstated);
                    BaseLayer.Write2ByteInteger(stream, ReinstatedRuleBreak.Count);
                    foreach (var ruleBreak in ReinstatedRuleBreak)
                    {
                        BaseLayer.Write4ByteInteger(stream, ruleBreak.Id);
                        BaseLayer.Write2ByteInteger(stream, ruleBreak.Points);
                        BaseLayer.WriteString(stream, ruleBreak.Name, 18);
                        BaseLayer.WriteDateTime(stream, ruleBreak.Time);
                        BaseLayer.WriteString(stream, ruleBreak.Location, 18);
                        BaseLayer.WriteDateTime(stream, ruleBreak.Expires);
                    }
                }
                // Reason codes sit in a separate block after both lists, in list order. Keeping
                // them out of the per-item layout keeps versions 1 and 2 unchanged.
                if (Version >= 3)
                {
                    foreach (var ruleBreak in _ruleBreaks)
                    {
                        BaseLayer.Write4ByteNullableInteger(stream, ruleBreak.ReasonCode);
                    }
                    foreach (var ruleBreak in ReinstatedRuleBreak)
                    {
                        BaseLayer.Write4ByteNullableInteger(stream, ruleBreak.ReasonCode);
                    }
                }
                Data = stream.ToArray();
                stream.Close();
                return base.GetBytes();
            }
        }
        public override int Decode(byte[] payload)
        {
            var i = base.Decode(payload);
            DecodeData();
            return i;
        }
        private void DecodeData()
        {
            int index = 0;
            _driver = BaseLayer.Read4ByteInteger(Data, ref index);
            _total = BaseLayer.Read4ByteInteger(Data, ref index);
            // This stays 0 below version 2, so the version 3 loop over reinstated items then does
            // nothing.
            int reinstatedPoints = 0;
            int count = BaseLayer.Read4ByteInteger(Data, ref index);
            _ruleBreaks = new List<RuleBreak>();
            for (var i = 0; i < count; i++)
            {
                var id = BaseLayer.Read4ByteInteger(Data, ref index);
                var points = BaseLayer.Read2ByteInteger(Data, ref index);
                var name = BaseLayer.ReadString(Data, ref index, 18);
                var time = BaseLayer.ReadDateTime(Data, ref index);
                var location = BaseLayer.ReadString(Data, ref index, 18);
                var expires = BaseLayer.ReadDateTime(Data, ref index);
                // Reason codes are not in this part of the data; they are filled in later from the
                // version 3 block.
                _ruleBreaks.Add(new RuleBreak(id, points, name, time, location, expires));
            }
            if (Version >= 2)
            {
                PointsReinstated = BaseLayer.ReadBool(Data, ref index);
                reinstatedPoints = BaseLayer.Read2ByteInteger(Data, ref index);
                ReinstatedRuleBreak = new List<RuleBreak>();
                for (var i = 0; i < reinstatedPoints; i++)
                {
                    var id = BaseLayer.Read4ByteInteger(Data, ref index);
                    var points = BaseLayer.Read2ByteInteger(Data, ref index);
                    var name = BaseLayer.ReadString(Data, ref index, 18);
                    var time = BaseLayer.ReadDateTime(Data, ref index);
                    var location = BaseLayer.ReadString(Data, ref index, 18);
                    var expires = BaseLayer.ReadDateTime(Data, ref index);
                    ReinstatedRuleBreak.Add(new RuleBreak(id, points, name, time, location, expires));
                }
            }
            if (Version >= 3)
            {
                // Reason codes are matched to the rule breaks by position, in the order the rule
                // breaks were read.
                for (var i = 0; i < count; i++)
                {
                    _ruleBreaks[i].ReasonCode = BaseLayer.Read4ByteNullableInteger(Data, ref index);
                }
                for (var i = 0; i < reinstatedPoints; i++)
                {
                    ReinstatedRuleBreak[i].ReasonCode = BaseLayer.Read4ByteNullableInteger(Data, ref index);
                }
            }
        }
    }

    /// <summary>
    /// Reply with a driver's rule breaks for a date and the points left. Version 2 adds the reason
    /// codes after the list.
    /// </summary>
    public class SendDriverHistorySegment : SegmentLayer
    {
        private int _driver;
        private DateTime _date;
        private int _totalLeft;
        private List<RuleBreak> _ruleBreaks;
        public int Driver { get { return _driver; } set { _driver = value; } }
        public DateTime Date { get { return _date; } set { _date = value; } }
        public int TotalLeft { get { return _totalLeft; } set { _totalLeft = value; } }
        public List<RuleBreak> RuleBreaks { get { return _ruleBreaks; } set { _ruleBreaks = value; } }
        public SendDriverHistorySegment()
        {
            Version = 2;
            Type = (byte)DriverPointsSegmentTypes.SendDriverHistory;
            _ruleBreaks = new List<RuleBreak>();
        }
        public SendDriverHistorySegment(SegmentLayer segment)
        {
            if (segment.Type != (byte)DriverPointsSegmentTypes.SendDriverHistory)
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", DriverPointsSegmentTypes.SendDriverHistory, segment.Type));
            Version = segment.Version;
            Type = (byte)DriverPointsSegmentTypes.SendDriverHistory;
            _ruleBreaks = new List<RuleBreak>();
            Data = segment.Data;
            DecodeData();
        }
        /// <summary>
        /// Gets the bytes representing this object
        /// </summary>
        /// <returns></returns>
        public override byte[] GetBytes()
        {
            using (var stream = new System.IO.MemoryStream())
            {
                BaseLayer.Write4ByteInteger(stream, _driver);
                BaseLayer.WriteDateTime(stream, _date);
                // TotalLeft is sent in 2 bytes, unlike the 4-byte Total in the current score
                // reply.
                BaseLayer.Write2ByteInteger(stream, _totalLeft);
                BaseLayer.Write4ByteInteger(stream, _ruleBreaks.Count);
                foreach (var ruleBreak in _ruleBreaks)
                {
                    BaseLayer.Write4ByteInteger(stream, ruleBreak.Id);
                    BaseLayer.Write2ByteInteger(stream, ruleBreak.Points);
                    BaseLayer.WriteString(stream, ruleBreak.Name, 18);
                    BaseLayer.WriteDateTime(stream, ruleBreak.Time);
                    BaseLayer.WriteString(stream, ruleBreak.Location, 18);
                    BaseLayer.WriteDateTime(stream, ruleBreak.Expires);
                }
                // Reason codes follow the whole list, with one per rule break in the same order.
                if (Version >= 2)
                {
                    foreach (var ruleBreak in _ruleBreaks)
                    {
                        BaseLayer.Write4ByteNullableInteger(stream, ruleBreak.ReasonCode);
                    }
                }
                Data = stream.ToArray();
                stream.Close();
                return base.GetBytes();
            }
        }
        public override int Decode(byte[] payload)
        {
            var i = base.Decode(payload);
            DecodeData();
            return i;
        }
        private void DecodeData()
        {
            int index = 0;
            _driver = BaseLayer.Read4ByteInteger(Data, ref index);
            _date = BaseLayer.ReadDateTime(Data, ref index);
            _totalLeft = BaseLayer.Read2ByteInteger(Data, ref index);
            int count = BaseLayer.Read4ByteInteger(Data, ref index);
            _ruleBreaks = new List<RuleBreak>();
            for (var i = 0; i < count; i++)
            {
                var id = BaseLayer.Read4ByteInteger(Data, ref index);
                var points = BaseLayer.Read2ByteInteger(Data, ref index);
                var name = BaseLayer.ReadString(Data, ref index, 18);
                var time = BaseLayer.ReadDateTime(Data, ref index);
                var location = BaseLayer.ReadString(Data, ref index, 18);
                var expires = BaseLayer.ReadDateTime(Data, ref index);
                _ruleBreaks.Add(new RuleBreak(id, points, name, time, location, expires));
            }
            if (Version >= 2)
            {
                for (var i = 0; i < count; i++)
                {
                    _ruleBreaks[i].ReasonCode = BaseLayer.Read4ByteNullableInteger(Data, ref index);
                }
            }
        }
    }

#if false
    /// <summary>
    /// A series in a graph, with its display colour and label type.
    /// </summary>
    public class DataLabel
    {
        private int _id;
        private string _name;
        private Color _colour;
        private LabelTypes _labelType;
        public int Id { get { return _id; } }
        public string Name { get { return _name; } }
        public Color Colour { get { return _colour; } }
        public LabelTypes LabelType { get { return _labelType; } }
        public DataLabel(int id, string name, Color colour, LabelTypes labelType)
        {
            _id = id;
            _name = name;
            _colour = colour;
            _labelType = labelType;
        }
    }
#endif // duplicate of DataLabel in Graphs.cs

    /// <summary>
    /// Reply with graph data for one label: a start time, then the data points.
    /// </summary>
    public class SendGraphDataSegment : SegmentLayer
    {
        private int _driver;
        private int _graphLabelId;
        private DateTime _start;
        private List<int> _labelData;
        public int Driver { get { return _driver; } set { _driver = value; } }
        public int GraphLabelId { get { return _graphLabelId; } set { _graphLabelId = value; } }
        public DateTime Start { get { return _start; } set { _start = value; } }
        public List<int> GraphLabelData { get { return _labelData; } set { _labelData = value; } }
        public SendGraphDataSegment()
        {
            Version = 1;
            Type = (byte)DriverPointsSegmentTypes.SendGraphData;
            _labelData = new List<int>();
        }
        public SendGraphDataSegment(SegmentLayer segment)
        {
            if (segment.Type != (byte)DriverPointsSegmentTypes.SendGraphData)
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", DriverPointsSegmentTypes.SendGraphData, segment.Type));
            Version = segment.Version;
            Type = (byte)DriverPointsSegmentTypes.SendGraphData;
            Data = segment.Data;
            _labelData = new List<int>();
            DecodeData();
        }
        /// <summary>
        /// Gets the bytes representing this object
        /// </summary>
        /// <returns></returns>
        public override byte[] GetBytes()
        {
            using (var stream = new System.IO.MemoryStream())
            {
                BaseLayer.Write4ByteInteger(stream, _driver);
                BaseLayer.Write4ByteInteger(stream, _graphLabelId);
                BaseLayer.WriteDateTime(stream, _start);
                // The count is a single byte, so at most 255 points are sent; any beyond that are
                // left out so that the count always matches the points written.
                int pointCount = Math.Min(_labelData.Count, byte.MaxValue);
                stream.WriteByte((byte)pointCount);
                foreach (var dataPoint in _labelData.Take(pointCount))
                {
                    BaseLayer.Write4ByteInteger(stream, dataPoint);
                }
                Data = stream.ToArray();
                stream.Close();
                return base.GetBytes();
            }
        }
        public override int Decode(byte[] payload)
        {
            var i = base.Decode(payload);
            DecodeData();
            return i;
        }
        private void DecodeData()
        {
            int index = 0;
            _driver = BaseLayer.Read4ByteInteger(Data, ref index);
            _graphLabelId = BaseLayer.Read4ByteInteger(Data, ref index);
            _start = BaseLayer.ReadDateTime(Data, ref index);
            // A single-byte count, which matches the WriteByte in GetBytes.
            int count = Data[index++];
            _labelData = new List<int>();
            for (var i = 0; i < count; i++)
            {
                _labelData.Add(BaseLayer.Read4ByteInteger(Data, ref index));
            }
        }
    }
}
