/*
 * Two segment classes carry a vehicle rule group (a group id, major and minor numbers and a list
 * of Rule), and both implement ISendVehicleRuleGroupSegment so callers can treat them alike. The
 * obsolete class writes each rule's fields inline, while the versioned class hands each rule's
 * layout to Rule.Encode and Rule.Decode and rejects segment versions below 2. Both follow the same
 * cycle: fill Data in GetBytes and then call the base GetBytes, or run the base Decode and then
 * parse Data with DecodeData.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.DriverPoints
{
    /// <summary>
    /// Version is satisfied by explicit implementations in both classes that forward to the Version
    /// they inherit from SegmentLayer.
    /// </summary>
    public interface ISendVehicleRuleGroupSegment
    {
        int GroupId { get; set; }
        int Major { get; set; }
        int Minor { get; set; }
        int Version { get; set; }
        List<Rule> Rules { get; set; }
    }

    /// <summary>
    /// SendVehicleRuleGroupSegment is deprecated, please use SendVehicleRuleGroupWithVersionSegment instead.
    /// </summary>
    [Obsolete("SendVehicleRuleGroupSegment is deprecated, please use SendVehicleRuleGroupWithVersionSegment instead.")]
    public class SendVehicleRuleGroupSegment : SegmentLayer, ISendVehicleRuleGroupSegment
    {
        private int _groupId;
        private int _major;
        private int _minor;
        private List<Rule> _rules;

        
        public int GroupId
        {
            get { return _groupId; }
            set { _groupId = value; }
        }
        public int Major
        {
            get { return _major; }
            set { _major = value; }
        }
        public int Minor
        {
            get { return _minor; }
            set { _minor = value; }
        }
        public List<Rule> Rules
        {
            get { return _rules; }
            set { _rules = value; }
        }

        /// <summary>
        /// Defaults to version 1 and type SendVehicleRuleGroup (18).
        /// </summary>
        public SendVehicleRuleGroupSegment()
        {
            Version = 1;
            Type = (int)DriverPointsSegmentTypes.SendVehicleRuleGroup;
            _rules = new List<Rule>();
        }

        /// <summary>
        /// Throws unless the wrapped segment's type is 18. No version check is made here, unlike
        /// the versioned class.
        /// </summary>
        public SendVehicleRuleGroupSegment(SegmentLayer segment)
        {
            if (segment.Type != (int)DriverPointsSegmentTypes.SendVehicleRuleGroup)
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", DriverPointsSegmentTypes.SendVehicleRuleGroup, segment.Type));

            Version = segment.Version;
            Type = (int)DriverPointsSegmentTypes.SendVehicleRuleGroup;
            _rules = new List<Rule>();

            Data = segment.Data;
            DecodeData();
        }

        public override byte[] GetBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // Header layout: group id in 4 bytes, then major and minor in 2 bytes each, then a
                // one-byte rule count, which limits a group to 255 rules.
                Write4ByteInteger(stream, _groupId);
                Write2ByteInteger(stream, _major);
                Write2ByteInteger(stream, _minor);

                stream.WriteByte((byte)_rules.Count);
                foreach (Rule rule in _rules)
                {
                    // Per-rule layout: id (4 bytes), points (2), name (18-length string), expiry
                    // (2). DecodeData reads them back in exactly this order.
                    Write4ByteInteger(stream, rule.Id);
                    Write2ByteInteger(stream, rule.Points);
                    WriteString(stream, rule.Name, 18);
                    Write2ByteInteger(stream, rule.ExpiresIn);
                }

                Data = stream.ToArray();
                stream.Close();

                return base.GetBytes();
            }
        }

        public override int Decode(byte[] payload)
        {
            // Data is parsed only after the base decode has run.
            int ret = base.Decode(payload);

            DecodeData();

            return ret;
        }

        private void DecodeData()
        {
            int offset = 0;

            _groupId = Read4ByteInteger(Data, ref offset);
            _major = Read2ByteInteger(Data, ref offset);
            _minor = Read2ByteInteger(Data, ref offset);

            int count = Data[offset++];
            // Replaces the rules list, so decoding discards any rules already present.
            _rules = new List<Rule>();
            for (int i = 0; i < count; i++)
            {
                int ruleId = Read4ByteInteger(Data, ref offset);
                int rulePts = Read2ByteInteger(Data, ref offset);
                string ruleName = ReadString(Data, ref offset, 18);
                int exp = Read2ByteInteger(Data, ref offset);

                _rules.Add( new Rule(ruleId, rulePts, ruleName, exp));
            }
        }

        #region ISendVehicleRuleGroupSegment Members


        /// <summary>
        /// Explicit implementation that routes the interface's Version to the Version inherited
        /// from SegmentLayer.
        /// </summary>
        int ISendVehicleRuleGroupSegment.Version
        {
            get
            {
                return Version;
            }
            set
            {
                Version = value;
            }
        }

        #endregion
    }

    /// <summary>
    /// Same header as the obsolete class, but each rule serializes itself; the type code is 22.
    /// </summary>
    public class SendVehicleRuleGroupWithVersionSegment : SegmentLayer, ISendVehicleRuleGroupSegment
    {
        private int _groupId;
        private int _major;
        private int _minor;
        private List<Rule> _rules;


        public int GroupId
        {
            get { return _groupId; }
            set { _groupId = value; }
        }
        public int Major
        {
            get { return _major; }
            set { _major = value; }
        }
        public int Minor
        {
            get { return _minor; }
            set { _minor = value; }
        }
        public List<Rule> Rules
        {
            get { return _rules; }
            set { _rules = value; }
        }

        public SendVehicleRuleGroupWithVersionSegment()
        {
            // New segments start at version 2, the lowest version the wrapping constructor
            // accepts.
            Version = 2;
            Type = (int)DriverPointsSegmentTypes.SendVehicleRuleGroupWithVersion;
            _rules = new List<Rule>();
        }

        public SendVehicleRuleGroupWithVersionSegment(SegmentLayer segment)
        {
            // Two checks run before anything else: the type must be 22 and the version at least 2,
            // otherwise an exception is thrown and Data is never parsed.
            if (segment.Type != (int)DriverPointsSegmentTypes.SendVehicleRuleGroupWithVersion)
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", DriverPointsSegmentTypes.SendVehicleRuleGroupWithVersion, segment.Type));

            if (segment.Version < 2)
                throw new Exception(string.Format("Segment Version less than 2 are not supported. segment version is: {0}", segment.Version));

            Version = segment.Version;
            Type = (int)DriverPointsSegmentTypes.SendVehicleRuleGroupWithVersion;
            _rules = new List<Rule>();

            Data = segment.Data;
            DecodeData();
        }

        public override byte[] GetBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                Write4ByteInteger(stream, _groupId);
                Write2ByteInteger(stream, _major);
                Write2ByteInteger(stream, _minor);

                // Single-byte rule count, so no more than 255 rules can be sent.
                stream.WriteByte((byte)_rules.Count);
                foreach (Rule rule in _rules)
                {
                    // Each rule writes its own fields at the stream's current position, right
                    // after the header and the rules before it.
                    rule.Encode(stream);
                }

                Data = stream.ToArray();
                stream.Close();

                return base.GetBytes();
            }
        }

        public override int Decode(byte[] payload)
        {
            int ret = base.Decode(payload);

            DecodeData();

            return ret;
        }

        /// <summary>
        /// Mirrors GetBytes: header first, then count, then rules. The rule layout itself is
        /// whatever Rule.Decode expects.
        /// </summary>
        private void DecodeData()
        {
            int offset = 0;

            _groupId = Read4ByteInteger(Data, ref offset);
            _major = Read2ByteInteger(Data, ref offset);
            _minor = Read2ByteInteger(Data, ref offset);

            int count = Data[offset++];
            _rules = new List<Rule>();
            for (int i = 0; i < count; i++)
            {
                Rule rule = new Rule();

                // offset is passed by ref, so Rule.Decode moves it forward and the next rule
                // starts exactly where this one ended.
                rule.Decode(Data, ref offset);

                _rules.Add(rule);
            }
        }

        #region ISendVehicleRuleGroupSegment Members


        /// <summary>
        /// Forwards the interface's Version to the inherited Version.
        /// </summary>
        int ISendVehicleRuleGroupSegment.Version
        {
            get
            {
                return Version;
            }
            set
            {
                Version = value;
            }
        }

        #endregion
    }
}
