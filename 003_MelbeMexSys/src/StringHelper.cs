/*
 * Converts byte buffers to and from a bracketed, comma-separated hex text. GetBufferHexString
 * writes upper-case two-digit hex, optionally prefixed by the count and followed by the bytes read
 * as ASCII. GetStringBufferHex parses the same bracketed list back into bytes, ignoring letter
 * case.
 */
using System;
using System.Text;

namespace MelbeMex.Sys
{
	public class StringHelper
	{
		#region utility Methods
		private const string HEXVALUES = "0123456789abcdef";

		StringHelper()
		{}

		static public string GetBufferHexString(byte[] buffer)
		{
			return GetBufferHexString(buffer, true, true);
		}

		static public string GetBufferHexString(byte[] buffer, bool includeLength, bool includeASCII)
		{
			return GetBufferHexString(buffer, buffer.Length, includeLength, includeASCII);
		}

		static public string GetBufferHexString(byte[] buffer, int count, bool includeLength, bool includeASCII)
		{
			// A null buffer or a count of zero yields an empty string rather than "0 []".
			if (buffer == null || (buffer != null && count == 0))
			{
				return ""; 
			}
			else
			{
				StringBuilder sb = new StringBuilder();
			
				if (includeLength)
				{
					sb.Append(count);
					sb.Append(" ");
				}
				sb.Append("[");
				for(int i = 0; i < count; i++)
				{
					if (i > 0)
					{
						sb.Append(",");
					}
					// For example, bytes 0x48,0x69 with both options give "2 [48,69] 'Hi'".
					sb.Append(buffer[i].ToString("X2"));
				}
				sb.Append("]");

				if (includeASCII)
				{
					sb.Append(" '");
					sb.Append(Encoding.ASCII.GetString(buffer, 0, count));
					sb.Append("'");
				}
				return sb.ToString();
			}
		}

		static public byte[] GetStringBufferHex(string bufferString)
		//[nn,nn,nn,nn,nn,nn]
		{
			// Lower-casing lets upper-case digits match HEXVALUES; an empty string throws
			// IndexOutOfRangeException at the first index check.
			string data = bufferString.ToLower();
			int startPos=0;
			if (data[startPos] == '[')
				startPos++;
			int endPos = data.Length -1 ;
			if (data[endPos] == ']')
				endPos--;

			// The buffer size is the number of comma-separated fields between the brackets, e.g.
			// "[0a,ff]" gives 2.
			byte[] buffer = new byte[data.Substring(startPos, endPos-startPos+1).Split(new char[]{','}).Length];

			int j=-1;
			// Stage 0 reads the high nibble and starts a new byte, stage 1 ORs in the low nibble,
			// and stage 2 requires a comma. A space or a third digit in an entry therefore throws.
			int stage = 0;

			for(; startPos <= endPos; startPos ++)
			{
				switch(stage)
				{
					case 0:
						int hexVal = HEXVALUES.IndexOf(data[startPos]);
						if (hexVal < 0)
						{
							throw new Exception(string.Format("Hex expression error at index {0}, character {1}", startPos, data[startPos]));
						}
						j++;
						buffer[j] = Convert.ToByte(hexVal<<4);
						stage = 1;
						break;
					case 1:
						int hexValB = HEXVALUES.IndexOf(data[startPos]);
						if (hexValB < 0)
						{
							throw new Exception(string.Format("Hex expression error at index {0}, character {1}", startPos, data[startPos]));
						}
						buffer[j] |= Convert.ToByte(hexValB);
						stage = 2;
						break;
					case 2:
						if (data[startPos] != ',')
						{
							throw new Exception(string.Format("Hex expression error at index {0}, character {1}", startPos, data[startPos]));
						}
						stage = 0;
						break;
				}
			}
			return buffer;
		}
		#endregion
	}									   
}
