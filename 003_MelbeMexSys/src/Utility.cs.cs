/*
 * Checks text for numeric form and sums bytes into checksums. IsNumeric accepts an optional
 * leading minus, digits, commas anywhere and at most one full stop. The checksum methods add bytes
 * into a 16-bit short, which wraps on overflow.
 */
using System;
using System.IO;

namespace MelbeMex.Sys
{
	public class Utility
	{
		private const string NUMERIC_CHARS = "0123456789";
		private const string NUMERIC_SEPARATORS = ".,";
		private const string NUMERIC_DECIMALCHAR = ".";

		public static bool IsNumeric(string stringToCheck, int NumberOfCharsToTest)
		{
			bool TheResult = true;
			// Returns false when the string is shorter than the requested count, and true for a
			// count of zero; each character is then checked on its own.
			if (NumberOfCharsToTest <= stringToCheck.Length)
			{
				for (int i=0;i<NumberOfCharsToTest;i++)
				{
					TheResult = IsNumeric(stringToCheck[i].ToString());
					if (!TheResult)
						break;
				}
			}
			else
			{
				return false;
			}
			return TheResult;
		}

		public static bool IsNumeric(string stringNumber)
		{
			bool TheResult = true;
			int numDecimals = 0;
			int iSkip=0;
			
			// Check for negative too
			if ((stringNumber.Length>0) && (stringNumber[0]=='-'))
			{
				iSkip = 1;
			}

			// An empty string is not numeric, but a lone "-" is, since nothing follows to reject
			// it.
			if (stringNumber.Length == 0)
				TheResult = false;;

			for (int i = iSkip; i < stringNumber.Length; ++i )
			{
				// Commas pass anywhere and are not counted: "1,2,,3.5" is numeric, while "1.2.3"
				// is not.
				if ( NUMERIC_CHARS.IndexOf(stringNumber[i]) == -1 )
				{
					if ( NUMERIC_SEPARATORS.IndexOf(stringNumber[i]) == -1 )
					{
						TheResult = false;
						break;
					}
					else if ( NUMERIC_DECIMALCHAR.IndexOf(stringNumber[i]) != -1)
					{
						numDecimals++;
						if (numDecimals > 1)
						{
							TheResult = false;
							break;
						}
					}
				}
			}
			return TheResult;
		}

		/// <summary>
		/// Performs the MedTrac checksum calculation, sum of the bytes from
		/// iStartPos up to but not including iEndPos
		/// </summary>
		public static short CalculateCheckSum(byte[] tBuffer, int iStartPos, int iEndPos)
		{
			short cs = 0;
			for (int iLoop = iStartPos; iLoop < iEndPos; iLoop ++)
			{
				// In an unchecked context the cast wraps the running sum, e.g. 200 bytes of 255
				// add up to 51000, which is stored as 51000 - 65536 = -14536.
				cs = (short)(cs + tBuffer[iLoop]);
			}
			return cs;
		}

		public static short CalculateCheckSum(Stream stream)
		{
			short cs = 0;
			byte[] buffer = new byte[1024];
			int read;
			do
			{
				// Reads until Read returns 0, consuming the stream from its current position.
				read = stream.Read(buffer, 0, buffer.Length);
				for(int i = 0; i < read; i++)
				{
					cs += (short)buffer[i];
				}
			}while (read > 0);
			return cs;
		}
	}
}
