/*
 * Holds one latitude or longitude as degrees, minutes and seconds, plus a
 * degrees-and-decimal-minutes value and a compass direction. Code in the assembly fills both forms
 * separately, and nothing here keeps them in agreement.
 */
using System;

namespace MelbeMex.Sys.GPS
{
	/// <summary>
	/// A latitude or longitude value with its direction.
	/// </summary>
	public class GPSAxis : System.ICloneable
	{
		public enum CardinalPoint
		{
			North = 0,
			South = 1,
			East = 2,
			West = 3
		};

		internal int _degrees;
		internal int _minutes;
		internal double _seconds;
		internal double _degreesAndDecimalMinutes;
		internal CardinalPoint _direction;

		public int Degrees{ get{ return _degrees;} }
		public int Minutes{ get{ return _minutes;} }
		public double Seconds{ get{ return _seconds;} }
		public double DegreesDecimalMinutes{ get{ return _degreesAndDecimalMinutes;} }
		public CardinalPoint Direction{ get{ return _direction;} }

		#region ICloneable Members

		/// <summary>
		/// Every field is a value type, so this field-by-field copy shares nothing with the
		/// original.
		/// </summary>
		public object Clone()
		{
			GPSAxis axis = new GPSAxis();

			axis._degrees = this._degrees;
			axis._minutes = this._minutes;
			axis._seconds = this._seconds;
			axis._degreesAndDecimalMinutes = this._degreesAndDecimalMinutes;
			axis._direction = this._direction;

			return axis;
		}

		#endregion
	}

}
