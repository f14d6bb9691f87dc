/*
 * Maps between database field values and .NET types, using DBNull.Value as the null marker in both
 * directions. Each ToX method returns the caller's default when the field is DBNull, and otherwise
 * converts the value with System.Convert or a cast. Each FromX method turns a value equal to the
 * caller's default back into DBNull, so a value equal to the default is stored as null. Using a To
 * and From pair with the same default therefore keeps a null as a null.
 */
using System;

namespace MelbeMex.Sys
{
	/// <summary>
	/// Summary description for DataConvert.
	/// </summary>
	public class DataConvert
	{
		/// <summary>
		/// A null returnedValue is not DBNull and goes to Convert.ToInt64, which returns 0 for
		/// null; strings are parsed, so "42" gives 42, and values outside the long range throw
		/// OverflowException.
		/// </summary>
		public static long ToLong(object returnedValue, long defaultValue)
		{
			if ((returnedValue == DBNull.Value))
			{
				return defaultValue;
			}
			else
				return System.Convert.ToInt64(returnedValue);
		}

		/// <summary>
		/// Equality with defaultValue is the only test: with default -1, FromLong(-1, -1) gives
		/// DBNull and FromLong(0, -1) gives 0 boxed as a long.
		/// </summary>
		public static object FromLong(long fieldValue, long defaultValue)
		{
			if (fieldValue == defaultValue)
				return DBNull.Value;
			else
				return fieldValue;
		}

		public static ulong ToULong(object returnedValue, ulong defaultValue)
		{
			if ((returnedValue == DBNull.Value))
			{
				return defaultValue;
			}
			else
				return System.Convert.ToUInt64(returnedValue);
		}

		/// <summary>
		/// Values other than the default come back as a signed long, and Convert.ToInt64 throws
		/// OverflowException for values above long.MaxValue.
		/// </summary>
		public static object FromULong(ulong fieldValue, ulong defaultValue)
		{
			if (fieldValue == defaultValue)
				return DBNull.Value;
			else
				return System.Convert.ToInt64(fieldValue);
		}

		public static uint ToUInt(object returnedValue, uint defaultValue)
		{
			if ((returnedValue == DBNull.Value))
			{
				return defaultValue;
			}
			else
				return System.Convert.ToUInt32(returnedValue);
		}

		public static int ToInt(object returnedValue, int defaultValue)
		{
			if ((returnedValue == DBNull.Value))
			{
				return defaultValue;
			}
			else
				return Convert.ToInt32(returnedValue);
		}

		public static object FromInt(int fieldValue, int defaultValue)
		{
			if (fieldValue == defaultValue)
				return DBNull.Value;
			else
				return fieldValue;
		}

		public static short ToShort(object returnedValue, short defaultValue)
		{
			if ((returnedValue == DBNull.Value))
			{
				return defaultValue;
			}
			else
				return Convert.ToInt16(returnedValue);
		}

		/// <summary>
		/// This overload of FromInt takes short values, and its result stays boxed as a short.
		/// </summary>
		public static object FromInt(short fieldValue, short defaultValue)
		{
			if (fieldValue == defaultValue)
				return DBNull.Value;
			else
				return fieldValue;
		}

		public static ushort ToUShort(object returnedValue, ushort defaultValue)
		{
			if ((returnedValue == DBNull.Value))
			{
				return defaultValue;
			}
			else
				return Convert.ToUInt16(returnedValue);
		}

		public static object FromUShort(ushort fieldValue, ushort defaultValue)
		{
			if (fieldValue == defaultValue)
				return DBNull.Value;
			else
				return fieldValue;
		}

		public static double ToDouble(object returnedValue, double defaultValue)
		{
			if ((returnedValue == DBNull.Value))
			{
				return defaultValue;
			}
			else
				return Convert.ToDouble(returnedValue);
		}

		public static object FromDouble(double fieldValue, double defaultValue)
		{
			// The test is exact double equality, so a value that differs from the default only by
			// rounding is stored as it is.
			if (fieldValue == defaultValue)
				return DBNull.Value;
			else
				return fieldValue;
		}

		/// <summary>
		/// Converts the value to a byte, then widens the result to double on return.
		/// </summary>
		public static double ToByte(object returnedValue, byte defaultValue)
		{
			if ((returnedValue == DBNull.Value))
			{
				return defaultValue;
			}
			else
				return Convert.ToByte(returnedValue);
		}

		public static object FromByte(byte fieldValue, byte defaultValue)
		{
			if (fieldValue == defaultValue)
				return DBNull.Value;
			else
				return fieldValue;
		}

		/// <summary>
		/// No conversion is done: anything other than DBNull must already be a byte array or the
		/// cast throws InvalidCastException, and a null returnedValue returns null.
		/// </summary>
		public static byte[] ToByteArray(object returnedValue, byte[]defaultValue)
		{
			if ((returnedValue == DBNull.Value))
			{
				return defaultValue;
			}
			else
				return (byte[])returnedValue;
		}

		/// <summary>
		/// The comparison is by reference, so only the very instance passed as defaultValue maps to
		/// DBNull; an array with equal contents is returned as it is.
		/// </summary>
		public static object FromByteArray(byte[]fieldValue, object defaultValue)
		{
			if (fieldValue == defaultValue)
				return DBNull.Value;
			else
				return fieldValue;
		}

		public static decimal ToDecimal(object returnedValue, decimal defaultValue)
		{
			if ((returnedValue == DBNull.Value))
			{
				return defaultValue;
			}
			else
				return Convert.ToDecimal(returnedValue);
		}

		public static object FromDecimal(decimal fieldValue, decimal defaultValue)
		{
			if (fieldValue == defaultValue)
				return DBNull.Value;
			else
				return fieldValue;
		}

		public static DateTime ToDateTime(object returnedValue, DateTime defaultValue)
		{
			if ((returnedValue == DBNull.Value))
			{
				return defaultValue;
			}
			else
				return Convert.ToDateTime(returnedValue);
		}

		/// <summary>
		/// DateTime equality compares ticks, so only the exact default instant becomes DBNull.
		/// </summary>
		public static object FromDateTime(DateTime fieldValue, DateTime defaultValue)
		{
			if (fieldValue == defaultValue)
				return DBNull.Value;
			else
				return fieldValue;
		}

		/// <summary>
		/// A cast is used rather than Convert: a non-string value throws InvalidCastException, and
		/// null passes through as null.
		/// </summary>
		public static string ToString(object returnedValue, string defaultValue)
		{
			if ((returnedValue == DBNull.Value))
			{
				return defaultValue;
			}
			else
				return (String)returnedValue;
		}

		/// <summary>
		/// Strings compare by value. With a null default, a null fieldValue becomes DBNull; with
		/// any other default, a null fieldValue is returned as null.
		/// </summary>
		public static object FromString(string fieldValue, string defaultValue)
		{
			if (fieldValue == defaultValue)
				return DBNull.Value;
			else
				return fieldValue;
		}

		/// <summary>
		/// Convert.ToBoolean accepts booleans, numbers (non-zero is true) and strings such as
		/// "true" or "False".
		/// </summary>
		public static bool ToBool(object returnedValue, bool defaultValue)
		{
			if ((returnedValue == DBNull.Value))
			{
				return defaultValue;
			}
			else
				return Convert.ToBoolean(returnedValue);
		}
	}
}
