using System;
using System.Collections;
using log4net;

using MelbeMex.Sys.Formatters;

namespace MelbeMex.Sys.Formatters
{
	/// <summary>
	/// Formatting provider for String.Format that handles the named formats "distance",
	/// "seconds_duration" and "minutes_duration"; any other format string goes to the argument's
	/// own IFormattable, after replacement lookup.
	/// </summary>
	public class FriendlyFormatter : IFormatProvider, ICustomFormatter
	{
		/// <summary>
		/// Shared by every instance and written without a lock, so replacers should be registered
		/// before formatting starts on other threads.
		/// </summary>
		static Hashtable _formatReplacers = new Hashtable();

		public static void AddFormatReplacer(string key, string replace)
		{
			_formatReplacers[key] = replace;
		}

		/// <summary>
		/// Returns an IFormatter if this is the format being requested
		/// </summary>
		public object GetFormat(Type formatType)
		{
			// Returning this makes String.Format route each placeholder back to Format below.
			if (formatType == typeof(ICustomFormatter))
				return this;
			return null;
		}

		/// <summary>
		/// Returns an string containing the formatted value 'arg'. The format is defined by the 'format' string
		/// </summary>
		public string Format(string format, object arg, IFormatProvider  formatProvider)
		{
			string formattedString;
			try
			{
				switch(format)
				{
					// Format Distance friendly
					case "distance":
						// Under 100 stays in metres; from 100 up it switches to kilometres with
						// one decimal, e.g. 99 gives "99 Metres" and 1250 gives "1.3 Kms".
						long nDistance = Convert.ToInt64(arg);
						if (nDistance < 100)
							formattedString = String.Format("{0} Metres", nDistance);
						else
							formattedString = String.Format("{0:0.0} Kms", ((decimal)nDistance / 1000));
						break;

					// Format a seconds duration friendly
					case "seconds_duration":
						long nSecs = Convert.ToInt64(arg);
						// The seconds are placed as ticks from DateTime.MinValue so the
						// time-of-day parts give the breakdown, e.g. 3725 gives "1 Hour 2 Minutes
						// 5 Seconds". A negative count throws and the catch yields an empty
						// string.
						DateTime dt = new DateTime(nSecs * TimeSpan.TicksPerSecond);

						// The hours are counted in total, so a value of a day or more shows
						// every elapsed hour.
						if (nSecs < 60)
							formattedString = String.Format("{0:%s} Seconds", dt);
						else if (nSecs < 120)
							formattedString = String.Format("1 Minute {0:%s} Seconds", dt);
						else if (nSecs < 3600)
							formattedString = String.Format("{0:%m} Minutes {0:%s} Seconds", dt);
						else if (nSecs < 7200)
							formattedString = String.Format("1 Hour {0:%m} Minutes {0:%s} Seconds", dt);
						else
							formattedString = String.Format("{1} Hours {0:%m} Minutes {0:%s} Seconds", dt, nSecs / 3600);
						break;

					// Format a minutes duration friendly
					case "minutes_duration":
						
						DateTime dt1;
						if (!(arg is DateTime))
						{
							long nMins = Convert.ToInt64(arg);
							// Negative minute counts are clamped to zero, unlike the seconds case.
							if (nMins < 0)
								nMins = 0;

							dt1 = new DateTime(nMins * TimeSpan.TicksPerMinute);
						}
						else
						{
							dt1 = (DateTime)arg;
						}

						// Whole days are counted from the ticks, e.g. 2 days gives "2 Days".
						if (dt1.Ticks < TimeSpan.TicksPerHour)
							formattedString = String.Format("{0:%m} Minutes", dt1);
						else if (dt1.Ticks < (2 * TimeSpan.TicksPerHour))
							formattedString = String.Format("1 Hour {0:%m} Minutes", dt1);
						else if (dt1.Ticks < TimeSpan.TicksPerDay)
							formattedString = String.Format("{0:%H} Hours {0:%m} Minutes", dt1);
						else if (dt1.Ticks < (2 * TimeSpan.TicksPerDay))
							formattedString = String.Format("1 Day {0:%H} Hours {0:%m} Minutes", dt1);
						else 
							formattedString = String.Format("{1} Days {0:%H} Hours {0:%m} Minutes", dt1, dt1.Ticks / TimeSpan.TicksPerDay);
						break;

					// Look if this is one of our proper formats
					default:
						// Every key is compared, so a later match may replace a format that was
						// already replaced.
						foreach(string key in _formatReplacers.Keys)
							if (format == key)
								format = (string)_formatReplacers[key];
						
						IFormattable formattable = arg as IFormattable;
						if (formattable != null)
							formattedString = formattable.ToString(format, formatProvider);
						else if (arg != null)
							formattedString = arg.ToString();
						else
							formattedString = String.Empty;

						break;
				}
			}
			catch
			{
				// Any conversion or overflow failure renders as an empty string, never an
				// exception.
				formattedString = String.Empty;
			}

			return formattedString;
		}
	}
}
