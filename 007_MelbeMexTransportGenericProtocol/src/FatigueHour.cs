using System;

namespace MelbeMex.Transport.GenericProtocol.Fatigue
{
	/// <summary>
	/// Summary for FatigueHour.
	/// </summary>
	public class FatigueHour
	{
		DateTime _startTime;
		WorkType _type;
		string _location;

		/// <summary>
		/// Initializes a new instance of the <see cref="FatigueHour"/> class.
		/// </summary>
		/// <param name="startTime">The start time.</param>
		/// <param name="type">The fatigue type.</param>
		/// <param name="location">The location.</param>
		public FatigueHour(DateTime startTime, WorkType type, string location)
		{
			_startTime = startTime;
			_type = type;
			_location = location;
		}

		/// <summary>
		/// Gets the start time.
		/// </summary>
		/// <value>The start time.</value>
		public DateTime StartTime
		{
			get {return _startTime;}
		}

		/// <summary>
		/// Gets the type.
		/// </summary>
		/// <value>The type.</value>
		public WorkType Type
		{
			get {return _type;}
		}

		/// <summary>
		/// Gets the location.
		/// </summary>
		/// <value>The location.</value>
		public string Location
		{
			get {return _location;}
		}
	}
}
