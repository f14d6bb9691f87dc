/*
 * Supplies custom format names for string.Format. GetFormat returns the instance itself as the
 * ICustomFormatter, and Format handles "distance", "seconds_duration_short", "seconds_duration",
 * "minutes_duration" and "OnOff". Any other name is first looked up in the static _formatReplacers
 * table, which all instances share, and the resulting format string goes to the argument's own
 * IFormattable.ToString. An exception thrown during formatting yields an empty string.
 */
using System;
using System.Collections;

namespace MelbeMex.Sys
{
	/// <summary>
	/// Summary description for FriendlyFormatter.
	/// </summary>
	public class FriendlyFormatter : IFormatProvider, ICustomFormatter
	{
		/// <summary>
		/// Maps a custom format name to the standard format string used in its place;
		/// AddFormatReplacer overwrites an existing key.
		/// </summary>
		static private Hashtable _formatReplacers = new Hashtable();

		static public void AddFormatReplacer(string key, string replace)
		{
			_formatReplacers[key] = replace;
		}

		#region IFormatProvider Members

		public object GetFormat(Type formatType)
		{
			if (formatType == typeof(ICustomFormatter))
			{
				return this;
			}
			else
				return null;
		}

		#endregion

		#region ICustomFormatter Members
		/// <summary>
		/// A count of zero returns an empty string, which leaves its slot blank in the callers'
		/// joined output.
		/// </summary>
		private string pluralise(int count, string text)
		{
			switch(count)
			{
				case 0:
					return string.Empty;
				case 1:
					return "1 " + text;
				default :
					return count + " " + text + "s";
			}
		}

		public string Format(string format, object arg, IFormatProvider formatProvider)
		{
			string returnValue;

			try
			{
				switch(format)
				{
					case "distance":
						long metres = (long)Convert.ToInt64(arg);
						// Below 100 shows whole metres; from 100 up shows kilometres to one
						// decimal place, e.g. 1234 gives "1.2 Kms".
						if (metres < 100)
						{
							returnValue = string.Format("{0} Metres", metres);
						}
						else
						{
							returnValue = string.Format("{0:0.0} Kms", ((decimal)metres/1000));
						}
						break;
					case "seconds_duration_short":
						TimeSpan t = TimeSpan.MinValue;

						if (arg is TimeSpan)
						{
							t = (TimeSpan)arg;
						}
						else
						{
							t = new TimeSpan(Convert.ToInt64(arg)*TimeSpan.TicksPerSecond);
						}
						// Days appear only once the span reaches a whole day: 90061 seconds gives
						// "1 days 01:01:01", while 3661 gives "01:01:01".
						if ((int)t.TotalDays > 0)
						{
							returnValue = string.Format("{0:0} days {1:00}:{2:00}:{3:00}",
								(int)t.TotalDays, t.Hours, t.Minutes, t.Seconds);
						}
						else
						{
							returnValue = string.Format("{1:00}:{2:00}:{3:00}",
								(int)t.TotalDays, t.Hours, t.Minutes, t.Seconds);
						}
						break;
					case "seconds_duration":
						TimeSpan t2 = TimeSpan.MinValue;

						if (arg is TimeSpan)
						{
							t2 = (TimeSpan)arg;
						}
						else
						{
							t2 = new TimeSpan(Convert.ToInt64(arg)*TimeSpan.TicksPerSecond);
						}
						// Hours come from TotalHours, so they are not capped at 24, and zero parts
						// leave their slot blank: 65 seconds gives " 1 Minute 5 Seconds".
						returnValue = string.Format("{0} {1} {2}", 
							pluralise((int)t2.TotalHours, "Hour"),
							pluralise((int)t2.Minutes, "Minute"),
							pluralise(t2.Seconds, "Second"));
						break;
					case "minutes_duration":
						TimeSpan t3 = TimeSpan.MinValue;

						if (arg is TimeSpan)
						{
							t3 = (TimeSpan)arg;
						}
						else
						{
							// Here a non-TimeSpan argument counts minutes, not seconds.
							t3 =new TimeSpan(Convert.ToInt64(arg)*TimeSpan.TicksPerMinute);
						}
						returnValue = string.Format("{0} {1}", 
							pluralise((int)t3.TotalHours, "Hour"),
							pluralise(t3.Minutes, "Minute"));
						break;
					case "OnOff":
						if (Convert.ToBoolean(arg))
						{
							returnValue = "On";
						}
						else
						{
							returnValue = "Off";
						}
						break;
					default:
						// A matching key swaps the format name for its stored format string; an
						// unknown name passes through unchanged.
						foreach(string key in _formatReplacers.Keys)
						{
							if (format == key)
							{
								format = (string)_formatReplacers[key];
							}
						}

						if (arg is IFormattable)
						{
							returnValue = ((IFormattable)arg).ToString(format, formatProvider);
						}
						else
						{
							// A null arg throws here, and the catch turns it into an empty string.
							returnValue = arg.ToString();
						}
						break;
				}
			}
			catch
			{
				returnValue = string.Empty;
			}
			return returnValue;
		}

		#endregion
	}
}
