using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Container;
using SQLite;
using System;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
	/// <summary>
	/// Timed alert for one leg action, stored locally.
	/// </summary>
	public class AlertAction : IEquatable<AlertAction>
	{
		/// <summary>
		/// The Id in the Database, SQLite implementation detail that is required if we want to support local Index and protection of duplicates across multiple fields
		/// </summary>
		[PrimaryKey, AutoIncrement]
		public int Id { get; set; }

		/// <summary>
		/// To which job/leg/action does this alert pertain
		/// Useful for later
		/// </summary>
		public int ProfileId { get; set; }
		public int DispatchId { get; set; }
		public int LegId { get; set; }
		public int LegActionId { get; set; }
		public DateTime StartTime { get; set; }
		public int TimeLength { get; set; }
		public bool Repeat { get; set; }

		public AlertAction()
		{

		}

		public AlertAction(int dispatchId, AlertLegAction legAction)
		{
			DispatchId = dispatchId;
			LegId = legAction.LegId;
			LegActionId = legAction.LegActionId;
			StartTime = DateTime.UtcNow;
			TimeLength = legAction.TimeLimit;
			Repeat = legAction.Repeat;
		}

		/// <summary>
		/// The cookie uses the same three ids as Equals, so equal alerts share one timer cookie.
		/// </summary>
		private static readonly string ALERT_ACTION = "ALERT_ACTION:{0}:{1}:{2}";

		public string TimerCookie
		{
			get { return String.Format(ALERT_ACTION, DispatchId, LegId, LegActionId); }
		}

		/// <summary>
		/// Identity is dispatch, leg and leg action only; Id, times and profile are ignored.
		/// </summary>
		public bool Equals(AlertAction other)
		{
			if (DispatchId == other.DispatchId && LegId == other.LegId && LegActionId == other.LegActionId)
				return true;
			else
				return false;
		}

		/// <summary>
		/// Start time automatically adds time limit
		/// therefore repeating requires that we add the time limit to the start time;
		/// Which isnt ideal for testing
		/// </summary>
		public void RepeatAlert()
		{
			// TimeLength is in milliseconds. Example: a 09:00 start with 60000 gives 09:01.
			StartTime = StartTime.AddMilliseconds(TimeLength);

			// If the alert was missed while already overdue, it is scheduled one period from now
			// so that it does not fire again at once.
			if (StartTime < DateTime.UtcNow)
				StartTime = DateTime.UtcNow.AddMilliseconds(TimeLength);
		}
	}
}
