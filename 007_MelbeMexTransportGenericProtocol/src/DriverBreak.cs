/*
 * Holds one break record: a start time, a length and, optionally, a continuous flag and a break
 * type. A constructor sets every value, and the properties only read them.
 */
using System;

namespace MelbeMex.Transport.GenericProtocol.Fatigue
{
	public class DriverBreak
	{
		DateTime _startBreak;
        int _breakLength;
        readonly bool _isContinuousBreak;
        readonly int _breakType;        

		public DateTime StartBreak { get { return _startBreak; } }

		public int BreakLength { get { return _breakLength; } }

        public bool IsContinuousBreak { get { return _isContinuousBreak; } }

        public int BreakType { get { return _breakType; } }

		/// <summary>
		/// This short form leaves IsContinuousBreak false and BreakType at 0.
		/// </summary>
		public DriverBreak(DateTime startTime, int length)
            : this(startTime, length, false, 0)
        {            
		}

        public DriverBreak(DateTime startTime, int length, bool isContinuousBreak, int breakType)
        {
            _startBreak = startTime;
            _breakLength = length;
            _isContinuousBreak = isContinuousBreak;
            _breakType = breakType;    
        }
	}
}
