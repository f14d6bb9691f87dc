using System;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;
using MelbeMex.Sys;
using MelbeMex.Sys.Threading;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
	/// <summary>
	/// The fatigue break state shown to the driver, kept in step with the unit through
	/// SendFatigueStartBreak and its related calls.
	/// </summary>
	public interface IFatigueModel : IModel
	{
		/// <summary>
		/// Is the driver on a fatigue break
		/// </summary>
		bool IsOnBreak { get; }

		/// <summary>
		/// The filter of what should trigger a break
		/// </summary>
		BreakType FatigueBreakType { get; }

		/// <summary>
		/// Is fatigue enables at all
		/// </summary>
		bool FatigueEnabled { get; }

		/// <summary>
		/// If we are on a non driving break and now have missed it (breach of maximum non-driving minutes per 24 hours)
		/// </summary>
		bool IsBreakOverDue { get; }

		/// <summary>
		/// What to show in time to break text in the tool bar
		/// Chooses whether to show NextBreakIn or E.g. warning/OverDue
		/// </summary>
		string TimeToNextBreakStatusText { get; }

		/// <summary>
		/// Including what kind of break it is (once filters are implimented)
		/// </summary>
		int? BreakFor { get; }

		/// <summary>
		/// When the driver is supposed to perform the next break
		/// </summary>
		DateTime? BreakDue { get; }

		/// <summary>
		/// In Mdt and Server speed limits mode, the amount of time the vehicle can
		/// remain stationary (with input1 off) before an alert is raised.
		/// </summary>
		int VehicleStationaryAlertTimeout { get; }

		/// <summary>
		/// Set if we are on break or not, if start of break, send break start time to the M16, which
		/// seems to handle the time correction
		/// </summary>
		/// <param name="onBreak">true if the driver is on break, false or they are stopping the break</param>
		/// <param name="breakTime">break start time if they are on break</param>
		void SetOnBreak(bool onBreak, DateTime breakTime);

		/// <summary>
		/// The driver has either started to work off a job, or has logged in or out, or similar
		/// </summary>
		/// <param name="startWork"></param>
		/// <param name="workTime"></param>
		void SetOnNonDrivingWork(bool startWork, DateTime workTime);

		/// <summary>
		/// Forces the end of current break
		/// </summary>
		void ForceEndBreak();

		/// <summary>
		/// When the next break has been updated
		/// </summary>
		event NextBreakStatusTextChangedDelegate OnNextBreakStatusTextChanged;

		/// <summary>
		/// Start and end of a stationary period; they should be called in pairs, start first.
		/// </summary>
		void SetStationaryPeriodStart(DateTime startTime);
		void SetStationaryPeriodEnd(DateTime endTime);
		
		/// <summary>
		/// Determines if in a coverage free area
		/// </summary>
		bool IsOutOfCoverage { get; }
	}

	/// <summary>
	/// overDue and outOfCoverage come with the text so the display can style it without checking
	/// the model again.
	/// </summary>
	public delegate void NextBreakStatusTextChangedDelegate(string text, bool overDue, bool outOfCoverage);
}

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models.Fatigue
{
	/// <summary>
	/// Live is the default. CoverageLostAgain is separate from OutOfCoverage, so a drop after
	/// recovery can be handled on its own.
	/// </summary>
	public enum FatigueCoverageState
	{
		Live,
		LosingCoverage,
		OutOfCoverage,
		CoverageRecovered,
		CoverageLostAgain
	}

	/// <summary>
	/// Severity rises in declared order, so the states can be compared with &lt; and &gt;.
	/// </summary>
	public enum FatigueState
	{
		None,
		Notice,
		Warning,
		Breach
	}
}
