/*
 * Holds one GPS reading's date, time, position, speed, heading and quality values. Its fields are
 * internal, so only code in the same assembly fills them, and callers read them through get-only
 * properties. UTCDateTime builds a DateTime from the separate date and time parts each time it is
 * read. Clone gives an independent copy, including fresh copies of both GPSAxis objects.
 */
using System;

namespace MelbeMex.Sys.GPS
{
	/// <summary>
	/// Position, time and speed information taken from GPS sentences.
	/// </summary>
	public class GPRMCPosition : System.ICloneable
	{
		internal int _fix = 0;
		internal double _geoidalHeight;
		internal int _year;
		internal int _month;
		internal int _day;
		internal int _hour;
		internal int _minute;
		internal int _second;
		internal int _millisecond;
		internal double _altitude;
		internal double _heading = 0;
		internal double _HDOP = 0;
		internal UInt32 _satelliteCount;
		internal GPSAxis _latitude = new GPSAxis();
		internal GPSAxis _longitude = new GPSAxis();
		internal int _localZoneHours;
		internal int _localZoneMinutes;
		internal double _speedAsKmh;
		internal double _speedAsKnots;		
		internal double _magneticHeading;
		internal double _magneticVariation;
		/// <summary>
		/// Reads as East until code in the assembly sets it, even when no variation has been
		/// received.
		/// </summary>
		internal GPSAxis.CardinalPoint _magneticVariationDirection = GPSAxis.CardinalPoint.East;
		/// <summary>
		/// Starts as Unknown, which is also the enum's zero value, so an unset position and an
		/// explicitly unknown mode look the same.
		/// </summary>
		internal ModeIndicatorTypes _modeIndicator = ModeIndicatorTypes.Unknown;
		
		public int Fix
		{
			get{ return _fix; }
		}

		public double Geoidalheight{ get{ return _geoidalHeight;} }
		public DateTime UTCDateTime
		{ 
			get
			{
				// The DateTime constructor throws on out-of-range parts. For example, a position
				// whose date was never set has year, month and day all 0. The catch turns any such
				// failure into DateTime.MinValue, so callers test for that value instead of
				// handling an exception.
				try
				{
                    return new DateTime(_year, _month, _day, _hour, _minute, _second, _millisecond);
				}
				catch
				{
					return DateTime.MinValue;
				}
			}
		}

		public int Year{ get{ return _year;} }
		public int Month{ get{ return _month;} }
		public int Day{ get{ return _day;} }
		public int Hour{ get{ return _hour;} }
		public int Minute{ get{ return _minute;} }
		public int Second{ get{ return _second;} }
		public int Millisecond{ get{ return _millisecond;} }
		public double HDOP{ get{ return _HDOP; } } // Horizontal dilution of precision http://en.wikipedia.org/wiki/Dilution_of_precision_%28GPS%29
		public double Altitude{ get{ return _altitude;} }
		public double Heading{ get{ return _heading;} }
		public UInt32 SatelliteCount{ get{ return _satelliteCount;} }
		public GPSAxis Latitude{ get{ return _latitude;} }
		public GPSAxis Longitude{ get{ return _longitude;} }
		public int LocalZoneHours{ get{ return _localZoneHours;} }
		public int LocalZoneminutes{ get{ return _localZoneMinutes;} }
		public double SpeedAsKmh{ get{ return _speedAsKmh;} }
		public double SpeedAsKnots{ get{ return _speedAsKnots;} }
		public ModeIndicatorTypes ModeIndicator{ get{ return _modeIndicator;} }

		public enum ModeIndicatorTypes
		{
			/// <summary>
			/// Mode Unknown
			/// </summary>
			Unknown = 0,
			/// <summary>
			/// Autonomous Mode
			/// </summary>
			Autonomous = 1,
			/// <summary>
			/// Differential Mode
			/// </summary>
			Differential = 2,
			/// <summary>
			/// Estimated Mode
			/// </summary>
			Estimated = 3,
			/// <summary>
			/// Data Not Valid - don't use
			/// </summary>
			DataNotValid = 4
		};

		#region ICloneable Members

		/// <summary>
		/// Copies every field one by one. A field added to the class must also be copied here, or
		/// clones will silently keep its default value.
		/// </summary>
		public object Clone()
		{
			GPRMCPosition position = new GPRMCPosition();
	
			position._fix = this._fix;
			position._geoidalHeight = this._geoidalHeight;
			position._year = this._year;
			position._month = this._month;
			position._day = this._day;
			position._hour = this._hour;
			position._minute = this._minute;
			position._second = this._second;
			position._millisecond = this._millisecond;
			position._altitude = this._altitude;
			position._heading = this._heading;
			position._HDOP = this._HDOP;
			position._satelliteCount = this._satelliteCount;
			// The axes are cloned rather than shared, so later changes to the copy's latitude or
			// longitude leave this instance unchanged.
			position._latitude= (GPSAxis)this._latitude.Clone();
			position._longitude= (GPSAxis)this._longitude.Clone();
			position._localZoneHours = this._localZoneHours;
			position._localZoneMinutes = this._localZoneMinutes;
			position._speedAsKmh = this._speedAsKmh;
			position._speedAsKnots = this._speedAsKnots;
			position._magneticHeading = this._magneticHeading;
			position._magneticVariation = this._magneticVariation;
			position._magneticVariationDirection = this._magneticVariationDirection;
			position._modeIndicator = this._modeIndicator;
			
			return position;
		}

		#endregion
	}
}
