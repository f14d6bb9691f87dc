using System;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Fatigue
{
	/// <summary>
	/// Summary for FatigueSummary.
	/// </summary>
	public class FatigueSummary
	{
		#region Members

		/// <summary>
		/// Set only by the constructors and never written to the stream. Encode and Decode both
		/// branch on it, so sender and receiver must agree on it out of band.
		/// </summary>
		private int _version;
		private int _schemeID;
		private string _schemeName;
		private int _intType;
		private int _hrsSinceMajorBreak;
		private int _hrsSinceMajorBreakAllowed;
		private int _workHrsInLast24Hr;
		private int _workHrsInLast24HrAllowed;
        private DateTime _contRestStartBy;
		private int _hrsPer4;
		private int _hrsAllowedPer4;
		private int _per4InDays;
		private int _hrsPer5;
		private int _hrsAllowedPer5;
		private int _per5InDays;
		private DateTime _first24HrStart;
		private DateTime _second24HrStart;
		private int _hrsSince24HrBreak;
		private int _hrsSince24HrBreakAllowed;
		private int _longNightHour;
		private int _longNightHourPeriodInDays;
		private int _longNightHourAllowed;
		private int _nightRestInPeriod4;
		private int _nightRestRequiredInPeriod4;
		private int _nightRestInPeriod5;
		private int _nightRestRequiredInPeriod5;
		private int _consecNightRestInPeriod4;
		private int _consecNightRestRequiredInPeriod4;
		private int _consecNightRestInPeriod4Extra;
		private int _nightRestInPeriod4Extra;
        private DateTime _currentTime;
        /// <summary>
        /// These nine period fields exist only from version 2 and go on the wire as 2-byte
        /// integers, unlike the 4-byte fields above.
        /// </summary>
        private int _period1;
        private int _workHourInPeriod1;
        private int _workHourInPeriod1Allowed;
        private int _period2;
        private int _workHourInPeriod2;
        private int _workHourInPeriod2Allowed;
        private int _period3;
        private int _workHourInPeriod3;
        private int _workHourInPeriod3Allowed;
	    /// <summary>
	    /// Exists only from version 3. Earlier layouts leave it false.
	    /// </summary>
	    private bool _roundBackLogoffTime;
        

		#endregion

		#region Properties

		/// <summary>
		/// Gets the scheme ID.
		/// </summary>
		public int SchemeID
		{
			get { return _schemeID; }
		}
		
		/// <summary>
		/// Gets the name of the scheme.
		/// </summary>
		public string SchemeName
		{
			get { return _schemeName; }
		}

		/// <summary>
		/// Gets the int type.
		/// Journey interval, 
		/// Operation interval
		/// </summary>
		public int IntType
		{
			get { return _intType; }
		}

		/// <summary>
		/// Gets the Journey/Operation length in hrs.
		/// </summary>
		/// <value>The hrs since major break.</value>
		public int HrsSinceMajorBreak
		{
			get { return _hrsSinceMajorBreak; }
		}

		/// <summary>
		/// Gets the allowed Journey/Operation length in hrs since major break.
		/// </summary>
		/// <value>The hrs since major break allowed.</value>
		public int HrsSinceMajorBreakAllowed
		{
			get { return _hrsSinceMajorBreakAllowed; }
		}

		/// <summary>
		/// Gets the work hrs in last 24 hours.
		/// </summary>
		/// <value>The work hrs in last24 hr.</value>
		public int WorkHrsInLast24Hr
		{
			get { return _workHrsInLast24Hr; }
		}

		/// <summary>
		/// Gets the work hrs in last 24 allowed.
		/// </summary>
		public int WorkHrsInLast24HrAllowed
		{
			get { return _workHrsInLast24HrAllowed; }
		}

		/// <summary>
		/// Gets the date/time the continues rest should start by.
		/// </summary>
		public DateTime ContRestStartBy
		{
			get { return _contRestStartBy; }
		}

		/// <summary>
		/// Gets the work hrs in period 4.
		/// </summary>
		public int HrsPer4
		{
			get { return _hrsPer4; }
		}

		/// <summary>
		/// Gets the alllowed work hrs in period 4.
		/// </summary>
		public int HrsAllowedPer4
		{
			get { return _hrsAllowedPer4; }
		}

		/// <summary>
		/// Gets the work hrs in period 4 in days.
		/// </summary>
		public int Per4InDays
		{
			get { return _per4InDays; }
		}

		/// <summary>
		/// Gets the work hrs in period 5.
		/// </summary>
		public int HrsPer5
		{
			get { return _hrsPer5; }
		}

		/// <summary>
		/// Gets the alllowed work hrs in period 5.
		/// </summary>
		public int HrsAllowedPer5
		{
			get { return _hrsAllowedPer5; }
		}

		/// <summary>
		/// Gets the work hrs in period 5 in days.
		/// </summary>
		public int Per5InDays
		{
			get { return _per5InDays; }
		}

		/// <summary>
		/// Gets the date/time for start of first 24 hours.
		/// </summary>
		public DateTime First24HrStart
		{
			get { return _first24HrStart; }
		}

		/// <summary>
		/// Gets the date/time for start of second 24 hours.
		/// </summary>
		public DateTime Second24HrStart
		{
			get { return _second24HrStart; }
		}

		/// <summary>
		/// Gets the hrs since break in second 24 hours.
		/// </summary>
		public int HrsSince24HrBreak
		{
			get { return _hrsSince24HrBreak; }
		}

		/// <summary>
		/// Gets the alllowed hrs since break in second 24 hours.
		/// </summary>
		public int HrsSince24HrBreakAllowed
		{
			get { return _hrsSince24HrBreakAllowed; }
		}

		/// <summary>
		/// Gets the long night shift, hours.
		/// </summary>
		public int LongNightHour
		{
			get { return _longNightHour; }
		}

		/// <summary>
		/// Gets the long night shift, period in days.
		/// </summary>
		public int LongNightHourPeriodInDays
		{
			get { return _longNightHourPeriodInDays; }
		}

		/// <summary>
		/// Gets the long night shift, hours allowed.
		/// </summary>
		public int LongNightHourAllowed
		{
			get { return _longNightHourAllowed; }
		}

		/// <summary>
		/// Gets the night shift in period 4.
		/// </summary>
		public int NightRestInPeriod4
		{
			get { return _nightRestInPeriod4; }
		}

		/// <summary>
		/// Gets the required night shift in period 4.
		/// </summary>
		public int NightRestRequiredInPeriod4
		{
			get { return _nightRestRequiredInPeriod4; }
		}

		/// <summary>
		/// Gets the nigh shift in period 5.
		/// </summary>
		public int NightRestInPeriod5
		{
			get { return _nightRestInPeriod5; }
		}

		/// <summary>
		/// Gets the required night shift in period 5.
		/// </summary>
		public int NightRestRequiredInPeriod5
		{
			get { return _nightRestRequiredInPeriod5; }
		}

		/// <summary>
		/// Gets the consecutive night shift in period 4.
		/// </summary>
		public int ConsecNightRestInPeriod4
		{
			get { return _consecNightRestInPeriod4; }
		}

		/// <summary>
		/// Gets the required consecutive night shift in period 4.
		/// </summary>
		public int ConsecNightRestRequiredInPeriod4
		{
			get { return _consecNightRestRequiredInPeriod4; }
		}

		/// <summary>
		/// Gets the extra consecutive night shift in period 4.
		/// </summary>
		public int ConsecNightRestInPeriod4Extra
		{
			get { return _consecNightRestInPeriod4Extra; }
		}

		/// <summary>
		/// Gets the extra nigh shift in period 4.
		/// </summary>
		public int NightRestInPeriod4Extra
		{
			get { return _nightRestInPeriod4Extra; }
		}

        /// <summary>
        /// Gets the current time used for the calculations.
        /// </summary>
	    public DateTime CurrentTime
	    {
            get { return _currentTime; }
	    }

        /// <summary>
        /// Gets the work period 1, in hours.
        /// </summary>
        /// <value>The work period 1.</value>
        public int Period1
        {
            get { return _period1; }
        }

        /// <summary>
        /// Gets the work in period 1, in hours.
        /// </summary>
        /// <value>The work in period 1.</value>
        public int WorkHourInPeriod1
        {
            get { return _workHourInPeriod1; }
        }

        /// <summary>
        /// Gets the max work allowed in period 1, in hours.
        /// </summary>
        /// <value>The work hour in period 1 allowed.</value>
        public int WorkHourInPeriod1Allowed
        {
            get { return _workHourInPeriod1Allowed; }
        }

        /// <summary>
        /// Gets the work period 2, in hours.
        /// </summary>
        /// <value>The work period 2.</value>
        public int Period2
        {
            get { return _period2; }
        }

        /// <summary>
        /// Gets the work in period 2, in hours.
        /// </summary>
        /// <value>The work in period 2.</value>
        public int WorkHourInPeriod2
        {
            get { return _workHourInPeriod2; }
        }

        /// <summary>
        /// Gets the max work allowed in period 2, in hours.
        /// </summary>
        /// <value>The work hour in period 2 allowed.</value>
        public int WorkHourInPeriod2Allowed
        {
            get { return _workHourInPeriod2Allowed; }
        }

        /// <summary>
        /// Gets the work period 3, in hours.
        /// </summary>
        /// <value>The work period 3.</value>
        public int Period3
        {
            get { return _period3; }
        }

        /// <summary>
        /// Gets the work in period 3, in hours.
        /// </summary>
        /// <value>The work in period 3.</value>
        public int WorkHourInPeriod3
        {
            get { return _workHourInPeriod3; }
        }

        /// <summary>
        /// Gets the max work allowed in period 3, in hours.
        /// </summary>
        /// <value>The work hour in period 3 allowed.</value>
        public int WorkHourInPeriod3Allowed
        {
            get { return _workHourInPeriod3Allowed; }
        }

        /// <summary>
        /// If the start and end times are given in units of hours let this field dictate if minutes should be rounded down or up.
        /// True to round the time 7:30pm (19:30Hrs) to 20: 00Hrs, where 7:29PM (19:29Hrs) will be 19:00Hrs.
        /// False to round time 7:30pm (19:30hrs) to 19:00Hrs, 7:31PM (19:31Hrs) to 20:00Hrs. 
        /// </summary>
	    public bool RoundBackLogoffTime
	    {
            get { return _roundBackLogoffTime; }
	    }
	    #endregion

		/// <summary>
		/// Initializes a new instance of the <see cref="FatigueSummary"/> class.
		/// </summary>
		/// <param name="version">The version of the summary layout.</param>
		/// <param name="schemeID">The scheme ID.</param>
		/// <param name="schemeName">Name of the scheme.</param>
		/// <param name="intType">Interval to measure against. 0:Journey Interval, 1: Operation Interval.</param>
		/// <param name="hrsSinceMajorBreak">The hrs since major break.</param>
		/// <param name="hrsSinceMajorBreakAllowed">The length in hours allowed since major break.</param>
		/// <param name="workHrsInLast24Hr">The work hrs in last24 hr.</param>
		/// <param name="workHrsInLast24HrAllowed">The allowed work hrs in last24 hr.</param>
		/// <param name="contRestStartBy">The cont rest start by.</param>
		/// <param name="hrsPer4">The hrs per 4.</param>
		/// <param name="hrsAllowedPer4">The hrs allowed per 4.</param>
		/// <param name="per4InDays">The per 4 in days.</param>
		/// <param name="hrsPer5">The work hrs per 5.</param>
		/// <param name="hrsAllowedPer5">The allowed hrs per 5.</param>
		/// <param name="per5InDays">The allowed time in days per 5.</param>
		/// <param name="first24HrStart">The first24 hr start.</param>
		/// <param name="second24HrStart">The second24 hr start.</param>
		/// <param name="hrsSince24HrBreak">The hrs since24 hr break.</param>
		/// <param name="hrsSince24HrBreakAllowed">The hrs since24 hr break allowed.</param>
        /// <param name="longNightHour">The length (hrs) of the long night shift</param>
        /// <param name="longNightHourPeriodInDays">The period in days for the long night shift</param>
        /// <param name="longNightHourAllowed">The length (hrs) of the long night shift allowed</param>
		/// <param name="nightRestInPeriod4">The nigh shift in period 4.</param>
		/// <param name="nightRestRequiredInPeriod4">The nigh shift required in period 4.</param>
		/// <param name="nightRestInPeriod5">The night shift in period 5.</param>
		/// <param name="nightRestRequiredInPeriod5">The nigh shift required in period 5.</param>
		/// <param name="consecNightRestInPeriod4">The consec night shift in period 4.</param>
		/// <param name="consecNightRestRequiredInPeriod4">The consec night shift required in period 4.</param>
		/// <param name="consecNightRestInPeriod4Extra">The consec night shift in period 4 extra.</param>
		/// <param name="nightRestInPeriod4Extra">The night shift in period 4 extra.</param>
	    /// <param name="currentTime">The time used for the calculations.</param>
        /// <param name="period1">The work period 1.</param>
        /// <param name="workHourInPeriod1">The work in period 1.</param>
        /// <param name="workHourInPeriod1Allowed">The work in period 1 allowed.</param>
        /// <param name="period2">the work period 2.</param>
        /// <param name="workHourInPeriod2">The work in period 2.</param>
        /// <param name="workHourInPeriod2Allowed">The work in period 2 allowed.</param>
        /// <param name="period3">The work period 3.</param>
        /// <param name="workHourInPeriod3">the work in period 3.</param>
        /// <param name="workHourInPeriod3Allowed">The work in period 3 allowed.</param>
        /// <param name="roundBackLogoffTime">
        /// If the start and end times are given in units of hours let this field dictate if minutes should be rounded down or up.
        /// True to round the time 7:30pm (19:30Hrs) to 20: 00Hrs, where 7:29PM (19:29Hrs) will be 19:00Hrs.
        /// False to round time 7:30pm (19:30hrs) to 19:00Hrs, 7:31PM (19:31Hrs) to 20:00Hrs.
        /// </param>
	    public FatigueSummary(int version, int schemeID, string schemeName, int intType, int hrsSinceMajorBreak, 
			int hrsSinceMajorBreakAllowed, int workHrsInLast24Hr, int workHrsInLast24HrAllowed, DateTime contRestStartBy, 
			int hrsPer4, int hrsAllowedPer4, int per4InDays, int hrsPer5, int hrsAllowedPer5, int per5InDays, 
			DateTime first24HrStart, DateTime second24HrStart, int hrsSince24HrBreak, int hrsSince24HrBreakAllowed, int longNightHour, 
            int longNightHourPeriodInDays, int longNightHourAllowed, int nightRestInPeriod4, int nightRestRequiredInPeriod4, 
			int nightRestInPeriod5, int nightRestRequiredInPeriod5, int consecNightRestInPeriod4, 
			int consecNightRestRequiredInPeriod4, int consecNightRestInPeriod4Extra, int nightRestInPeriod4Extra,
            DateTime currentTime, int period1, int workHourInPeriod1, int workHourInPeriod1Allowed, int period2, int workHourInPeriod2, int workHourInPeriod2Allowed, 
            int period3, int workHourInPeriod3, int workHourInPeriod3Allowed, bool roundBackLogoffTime)
		{
		    _version = version;
			_schemeID = schemeID;
			_schemeName = schemeName;
			_intType = intType;
			_hrsSinceMajorBreak = hrsSinceMajorBreak;
			_hrsSinceMajorBreakAllowed = hrsSinceMajorBreakAllowed;
			_workHrsInLast24Hr = workHrsInLast24Hr;
			_workHrsInLast24HrAllowed = workHrsInLast24HrAllowed;
			_contRestStartBy = contRestStartBy;
			_hrsPer4 = hrsPer4;
			_hrsAllowedPer4 = hrsAllowedPer4;
			_per4InDays = per4InDays;
			_hrsPer5 = hrsPer5;
			_hrsAllowedPer5 = hrsAllowedPer5;
			_per5InDays = per5InDays;
			_first24HrStart = first24HrStart;
			_second24HrStart = second24HrStart;
			_hrsSince24HrBreak = hrsSince24HrBreak;
			_hrsSince24HrBreakAllowed = hrsSince24HrBreakAllowed;
			_longNightHour = longNightHour;
			_longNightHourPeriodInDays = longNightHourPeriodInDays;
			_longNightHourAllowed = longNightHourAllowed;
			_nightRestInPeriod4 = nightRestInPeriod4;
			_nightRestRequiredInPeriod4 = nightRestRequiredInPeriod4;
			_nightRestInPeriod5 = nightRestInPeriod5;
			_nightRestRequiredInPeriod5 = nightRestRequiredInPeriod5;
			_consecNightRestInPeriod4 = consecNightRestInPeriod4;
			_consecNightRestRequiredInPeriod4 = consecNightRestRequiredInPeriod4;
			_consecNightRestInPeriod4Extra = consecNightRestInPeriod4Extra;
			_nightRestInPeriod4Extra = nightRestInPeriod4Extra;
            _currentTime = currentTime;
            _period1 = period1;
            _workHourInPeriod1 = workHourInPeriod1;
            _workHourInPeriod1Allowed = workHourInPeriod1Allowed;
            _period2 = period2;
            _workHourInPeriod2 = workHourInPeriod2;
            _workHourInPeriod2Allowed = workHourInPeriod2Allowed;
            _period3 = period3;
            _workHourInPeriod3 = workHourInPeriod3;
            _workHourInPeriod3Allowed = workHourInPeriod3Allowed;
			_roundBackLogoffTime = roundBackLogoffTime;
		}

        /// <summary>
        /// Used to build an empty summary that Decode then fills. The version must be set first
        /// because Decode uses it to choose the layout.
        /// </summary>
        internal FatigueSummary(int version)
        {
            _version = version;
        }

        /// <summary>
        /// Reads fields in order from byteIndex and advances byteIndex past them, so a caller can
        /// decode several items from one buffer. The order and widths must mirror Encode exactly.
        /// </summary>
        public void Decode(byte[] data, ref int byteIndex)
        {
            _schemeID = BaseLayer.Read4ByteInteger(data, ref byteIndex);
            // The scheme name takes a fixed 18-byte slot, so every later field sits at a fixed
            // offset whatever the name's length.
            _schemeName = BaseLayer.ReadString(data, ref byteIndex, 18);   
            _intType = BaseLayer.Read4ByteInteger(data, ref byteIndex);
            _hrsSinceMajorBreak = BaseLayer.Read4ByteInteger(data, ref byteIndex);
            _hrsSinceMajorBreakAllowed = BaseLayer.Read4ByteInteger(data, ref byteIndex);
            _workHrsInLast24Hr = BaseLayer.Read4ByteInteger(data, ref byteIndex);
            _workHrsInLast24HrAllowed = BaseLayer.Read4ByteInteger(data, ref byteIndex);
            _contRestStartBy = BaseLayer.ReadDateTime(data, ref byteIndex);
            _hrsPer4 = BaseLayer.Read4ByteInteger(data, ref byteIndex);
            _hrsAllowedPer4 = BaseLayer.Read4ByteInteger(data, ref byteIndex);
            _per4InDays = BaseLayer.Read4ByteInteger(data, ref byteIndex);
            _hrsPer5 = BaseLayer.Read4ByteInteger(data, ref byteIndex);
            _hrsAllowedPer5 = BaseLayer.Read4ByteInteger(data, ref byteIndex);
            _per5InDays = BaseLayer.Read4ByteInteger(data, ref byteIndex);
            _first24HrStart = BaseLayer.ReadDateTime(data, ref byteIndex);
            _second24HrStart = BaseLayer.ReadDateTime(data, ref byteIndex);
            _hrsSince24HrBreak = BaseLayer.Read4ByteInteger(data, ref byteIndex);
            _hrsSince24HrBreakAllowed = BaseLayer.Read4ByteInteger(data, ref byteIndex);
            _longNightHour = BaseLayer.Read4ByteInteger(data, ref byteIndex);
            _longNightHourPeriodInDays = BaseLayer.Read4ByteInteger(data, ref byteIndex);
            _longNightHourAllowed = BaseLayer.Read4ByteInteger(data, ref byteIndex);
            _nightRestInPeriod4 = BaseLayer.Read4ByteInteger(data, ref byteIndex);
            _nightRestRequiredInPeriod4 = BaseLayer.Read4ByteInteger(data, ref byteIndex);
            _nightRestInPeriod5 = BaseLayer.Read4ByteInteger(data, ref byteIndex);
            _nightRestRequiredInPeriod5 = BaseLayer.Read4ByteInteger(data, ref byteIndex);
            _consecNightRestInPeriod4 = BaseLayer.Read4ByteInteger(data, ref byteIndex);
            _consecNightRestRequiredInPeriod4 = BaseLayer.Read4ByteInteger(data, ref byteIndex);
            _consecNightRestInPeriod4Extra = BaseLayer.Read4ByteInteger(data, ref byteIndex);
            _nightRestInPeriod4Extra = BaseLayer.Read4ByteInteger(data, ref byteIndex);
            _currentTime = BaseLayer.ReadDateTime(data, ref byteIndex);
            // The version 2 block holds nine 2-byte values, 18 bytes in all, after the current
            // time.
            if (_version >= 2)
            {
                _period1 = BaseLayer.Read2ByteInteger(data, ref byteIndex);
                _workHourInPeriod1 = BaseLayer.Read2ByteInteger(data, ref byteIndex);
                _workHourInPeriod1Allowed = BaseLayer.Read2ByteInteger(data, ref byteIndex);
                _period2 = BaseLayer.Read2ByteInteger(data, ref byteIndex);
                _workHourInPeriod2 = BaseLayer.Read2ByteInteger(data, ref byteIndex);
                _workHourInPeriod2Allowed = BaseLayer.Read2ByteInteger(data, ref byteIndex);
                _period3 = BaseLayer.Read2ByteInteger(data, ref byteIndex);
                _workHourInPeriod3 = BaseLayer.Read2ByteInteger(data, ref byteIndex);
                _workHourInPeriod3Allowed = BaseLayer.Read2ByteInteger(data, ref byteIndex);
            }
            // The version 3 flag comes after the version 2 block, so a version 3 reader also
            // expects the period fields.
            if(_version >= 3)
            {
                _roundBackLogoffTime = BaseLayer.ReadBool(data, ref byteIndex);
            }
        }

		/// <summary>
		/// Appends this summary to a stream the caller owns, and does not close it. The layout must
		/// stay in step with Decode.
		/// </summary>
		public void Encode(MemoryStream stream)
		{
			BaseLayer.Write4ByteInteger(stream, _schemeID);
            // The name is written into an 18-byte slot to match the fixed width that Decode reads.
            BaseLayer.WriteString(stream, _schemeName, 18);
			BaseLayer.Write4ByteInteger(stream, _intType);
			BaseLayer.Write4ByteInteger(stream, _hrsSinceMajorBreak);
			BaseLayer.Write4ByteInteger(stream, _hrsSinceMajorBreakAllowed);
			BaseLayer.Write4ByteInteger(stream, _workHrsInLast24Hr);
			BaseLayer.Write4ByteInteger(stream, _workHrsInLast24HrAllowed);
			BaseLayer.WriteDateTime(stream, _contRestStartBy);
			BaseLayer.Write4ByteInteger(stream, _hrsPer4);
			BaseLayer.Write4ByteInteger(stream, _hrsAllowedPer4);
			BaseLayer.Write4ByteInteger(stream, _per4InDays);
			BaseLayer.Write4ByteInteger(stream, _hrsPer5);
			BaseLayer.Write4ByteInteger(stream, _hrsAllowedPer5);
			BaseLayer.Write4ByteInteger(stream, _per5InDays);
			BaseLayer.WriteDateTime(stream, _first24HrStart);
			BaseLayer.WriteDateTime(stream, _second24HrStart);
			BaseLayer.Write4ByteInteger(stream, _hrsSince24HrBreak);
			BaseLayer.Write4ByteInteger(stream, _hrsSince24HrBreakAllowed);
			BaseLayer.Write4ByteInteger(stream, _longNightHour);
            BaseLayer.Write4ByteInteger(stream, _longNightHourPeriodInDays);
            BaseLayer.Write4ByteInteger(stream, _longNightHourAllowed);
			BaseLayer.Write4ByteInteger(stream, _nightRestInPeriod4);
			BaseLayer.Write4ByteInteger(stream, _nightRestRequiredInPeriod4);
			BaseLayer.Write4ByteInteger(stream, _nightRestInPeriod5);
			BaseLayer.Write4ByteInteger(stream, _nightRestRequiredInPeriod5);
			BaseLayer.Write4ByteInteger(stream, _consecNightRestInPeriod4);
			BaseLayer.Write4ByteInteger(stream, _consecNightRestRequiredInPeriod4);
			BaseLayer.Write4ByteInteger(stream, _consecNightRestInPeriod4Extra);
			BaseLayer.Write4ByteInteger(stream, _nightRestInPeriod4Extra);
            BaseLayer.WriteDateTime(stream, _currentTime);
            // The period values go out as 2 bytes each, so values beyond the 2-byte range cannot
            // be carried here.
            if (_version >= 2)
            {
                BaseLayer.Write2ByteInteger(stream, _period1);
                BaseLayer.Write2ByteInteger(stream, _workHourInPeriod1);
                BaseLayer.Write2ByteInteger(stream, _workHourInPeriod1Allowed);
                BaseLayer.Write2ByteInteger(stream, _period2);
                BaseLayer.Write2ByteInteger(stream, _workHourInPeriod2);
                BaseLayer.Write2ByteInteger(stream, _workHourInPeriod2Allowed);
                BaseLayer.Write2ByteInteger(stream, _period3);
                BaseLayer.Write2ByteInteger(stream, _workHourInPeriod3);
                BaseLayer.Write2ByteInteger(stream, _workHourInPeriod3Allowed);
            }
            // Written only from version 3, and always after the version 2 block.
            if (_version >= 3)
            {
                BaseLayer.WriteBool(stream, _roundBackLogoffTime);
            }
		}
	}
}
