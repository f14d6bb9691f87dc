using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Sys.IO
{
    /// <summary>
    /// Given a stream of data, extract out the individual packets which are seperated by the given end of line marks. This allowed
    /// for streams to not contains complete packets, with the remaining data forming the begining of the next call
    /// </summary>
    public class DataLineParser
    {
        byte[] _endOfLineMarkers;
        /// <summary>
        /// Keeps the bytes of a line that has not ended yet, across calls to Parse.
        /// </summary>
        MemoryStream _overflow = new MemoryStream();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="endOfLineMarkers">things that mark the end of a line/packet.
        /// Tipically these will be 0x0D, 0x0A</param>
        public DataLineParser(byte[] endOfLineMarkers)
        {
            _endOfLineMarkers = endOfLineMarkers;
        }

        /// <summary>
        /// Parse the old overflow data and the new data for any complete data lines
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public List<byte[]> Parse(byte[] data)
        {
            return Parse(data, 0, data.Length);
        }

        /// <summary>
        /// Parse the old overflow data and the new data for any complete data lines
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public List<byte[]> Parse(byte[] data, int offset, int count)
        {
            List<byte []> lines = new List<byte[]>();
            for (int i = 0; i < count; ++i)
            {
                byte b = data[i + offset];
                bool isEndOfLine = false;
                // Each marker byte ends a line by itself. A CR LF pair counts as two separate
                // ends.
                foreach(byte eol in _endOfLineMarkers)
                {
                    if (eol == b)
                    {
                        isEndOfLine = true;
                        break;
                    }
                }
                if (isEndOfLine)
                {
                    //End of line - we have a packet
                    if (_overflow.Length > 0) //Only add packets > 0 length
                    {
                        byte[] line = _overflow.ToArray();
                        lines.Add(line);
                        Reset();
                    }
                }
                else
                {
                    //Add the character
                    _overflow.Write(data, i + offset, 1);
                }
            }

            return lines;
        }

        /// <summary>
        /// REset the overflow stream
        /// </summary>
        public void Reset()
        {
            // Also used to drop a partial line, for example after a broken connection.
            _overflow.Close();
            _overflow = new MemoryStream();
        }
    }
}
