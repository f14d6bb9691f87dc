/*
 * Holds one breach record: a start time, an end time and a description. The constructor sets all
 * three once, and the properties only read them.
 */
using System;

namespace MelbeMex.Transport.GenericProtocol.Fatigue
{
	public class DriverBreach
	{
		DateTime _startBreach;
		DateTime _endBreach;
		string _description;

		public DateTime StartBreach { get { return _startBreach; } }
		public DateTime EndBreach { get { return _endBreach; } }
		public string Description { get { return _description; } }

		public DriverBreach(DateTime startBreach, DateTime endBreach, string description)
		{
			_startBreach = startBreach;
			_endBreach = endBreach;
			_description = description;
		}
	}
}
