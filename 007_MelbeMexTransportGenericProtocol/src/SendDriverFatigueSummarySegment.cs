/*
 * Converts a driver's fatigue summary to and from segment bytes: a 4-byte driver number followed
 * by a FatigueSummary that is built with the segment's Version. GetBytes writes the driver number,
 * lets the summary append its own fields to the same stream, stores the result as Data and returns
 * the base class's full segment bytes. Decode and the SegmentLayer constructor both end in
 * DecodeData, which reads Data back in the same order and replaces the summary. SetSummary also
 * replaces the summary, passing in the current Version.
 */
using System;
using System.IO;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.GenericProtocol.Fatigue
{
	public class SendDriverFatigueSummarySegment : SegmentLayer
	{
        #region Property
        private int _driver;
        public int Driver
        {
            get { return _driver; }
            set { _driver = value; }
        }

        private FatigueSummary _summary;
        public FatigueSummary Summary
        {
            // There is no setter, so the summary can only be replaced by SetSummary or by
            // decoding.
            get { return _summary; }
        }
        #endregion

		#region Constructor
		public SendDriverFatigueSummarySegment():base()
		{
			Version = 3;
            // Version is assigned first so that the empty summary is created with version 3.
            _summary = new FatigueSummary(Version);
            
            Type = (byte)FatigueSegmentTypes.SendDriverFatigueSummary;
		}

        public SendDriverFatigueSummarySegment(SegmentLayer segment)
		{
            // Any other segment type is rejected before any field of this instance is set.
            if (segment.Type != (byte)FatigueSegmentTypes.SendDriverFatigueSummary)
                throw new Exception(String.Format("Can only create a segment of type {0}, not {1}",
                    FatigueSegmentTypes.SendDriverFatigueSummary, segment.Type));

			// Version is copied before DecodeData runs, because DecodeData passes it to the new
			// FatigueSummary.
			Version = segment.Version;
            Type = (byte)FatigueSegmentTypes.SendDriverFatigueSummary;

			// DecodeData parses Data from index 0, so Data must be assigned before the call.
			Data = segment.Data;
			DecodeData();
		}
		#endregion

		#region Public methods
		/// <summary>
		/// Returns the entire application layer as a byte array. This sets the data property of
		/// this class prior to calling the base GetBytes method
		/// </summary>
		public override byte[] GetBytes()
		{
			using (MemoryStream stream = new MemoryStream())
			{
                Write4ByteInteger(stream, _driver);
                // The summary appends its fields directly after the four driver bytes, which is
                // the order DecodeData reads them back in.
                _summary.Encode(stream);

				// Now call the base class so we have the fully qualified data
				// so we can calculate the checksum
				Data = stream.ToArray();
				stream.Close();

				// Data now holds only this segment's payload. The base class builds the complete
				// segment bytes from it.
				return base.GetBytes();
			}
		}


		/// <summary>
		/// Decodes the payload with the base class and then decodes the internal data array.
		/// </summary>
		/// <param name="payload">The payload</param>
		/// <returns>The number of bytes that have been decoded</returns>
		public override int Decode(byte[] payload)
		{
			int index = base.Decode(payload);

			// This runs after the base call because it parses the Data left by base.Decode. The
			// index returned is the base class's count, passed through unchanged.
			DecodeData();

			return index;
		}
		#endregion

		#region Private methods
		/// <summary>
		/// Decode the internal data array according to the segment version
		/// </summary>
		private void DecodeData()
		{
			// Set up index variable
			int index = 0;

            // The driver number fills bytes 0 to 3. That leaves index at 4, where the summary
            // starts.
            _driver = Read4ByteInteger(Data, ref index);
            // A new summary is created on every decode, so no values from an earlier summary or
            // from SetSummary survive.
            _summary = new FatigueSummary(Version);
            _summary.Decode(Data, ref index);

        }
		#endregion
        
        #region SetSummary
        /// <summary>
        /// SetSummary
        /// </summary>
        public void SetSummary(
            int schemeID,
            string schemeName,
            int intType,
            int hrsSinceMajorBreak,
            int hrsSinceMajorBreakAllowed,
            int workHrsInLast24Hr,
            int workHrsInLast24HrAllowed,
            DateTime contRestStartBy,
            int hrsPer4,
            int hrsAllowedPer4,
            int per4InDays,
            int hrsPer5,
            int hrsAllowedPer5,
            int per5InDays,
            DateTime first24HrStart,
            DateTime second24HrStart,
            int hrsSince24HrBreak,
            int hrsSince24HrBreakAllowed,
            int longNightHour,
            int longNightHourPeriodInDays,
            int longNightHourAllowed,
            int nightRestInPeriod4,
            int nightRestRequiredInPeriod4,
            int nightRestInPeriod5,
            int nightRestRequiredInPeriod5,
            int consecNightRestInPeriod4,
            int consecNightRestRequiredInPeriod4,
            int consecNightRestInPeriod4Extra,
            int nightRestInPeriod4Extra,
            DateTime currentTime,
            int period1,
            int workHourInPeriod1,
            int workHourInPeriod1Allowed,
            int period2,
            int workHourInPeriod2,
            int workHourInPeriod2Allowed,
            int period3,
            int workHourInPeriod3,
            int workHourInPeriod3Allowed,
            bool roundBackLogoffTime)
        {
            // The previous summary is discarded, and the arguments are passed through in the order
            // received, with the segment's Version added first.
            _summary = new FatigueSummary(Version,
               schemeID,
               schemeName,

               intType,
               hrsSinceMajorBreak,
               hrsSinceMajorBreakAllowed,

               workHrsInLast24Hr,
               workHrsInLast24HrAllowed,
               contRestStartBy,

               hrsPer4,
               hrsAllowedPer4,
               per4InDays,

               hrsPer5,
               hrsAllowedPer5,
               per5InDays,

               first24HrStart,
               second24HrStart,
               hrsSince24HrBreak,
               hrsSince24HrBreakAllowed,

               longNightHour,
               longNightHourPeriodInDays,
               longNightHourAllowed,

               nightRestInPeriod4,
               nightRestRequiredInPeriod4,

               nightRestInPeriod5,
               nightRestRequiredInPeriod5,

               consecNightRestInPeriod4,
               consecNightRestRequiredInPeriod4,

               consecNightRestInPeriod4Extra,
               nightRestInPeriod4Extra,

               currentTime,

               period1,
               workHourInPeriod1,
               workHourInPeriod1Allowed,

               period2,
               workHourInPeriod2,
               workHourInPeriod2Allowed,

               period3,
               workHourInPeriod3,
               workHourInPeriod3Allowed,
               roundBackLogoffTime);
        }
        #endregion
	}
}
