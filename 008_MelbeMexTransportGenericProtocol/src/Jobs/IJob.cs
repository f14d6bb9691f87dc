using System.Collections;
using System.Collections.Generic;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// A job sent to the driver (see Job); enumerates its legs.
	/// </summary>
	public interface IJob : IPacketEncode, IEnumerable<ILeg>
	{
		JobTypes JobType { get; set; }
		int DispatchId { get; set; }
		JobStatus Status { get; set; }
		string Title { get; set; }
		string JobReference { get; set; }
		string JobNotes { get; set; }
		string DocketNumber { get; set; }
		bool CanDriverEditDocketNumber { get; set; }
		int LegsCount { get; }
		/// <summary>
		/// A position in the leg list, which SortLegsOnLegNumber reorders. GetLegWithId gives a
		/// lookup that does not depend on order.
		/// </summary>
		ILeg this[int index] { get; }
		int JobReferenceInt { get; set; }
		void SortLegsOnLegNumber();
		List<IJobAction> JobActions { get; }
		List<ICompletedJobAction> CompletedJobActions { get; }
		int JobActionCount { get; }
		event JobEvent OnJobStatusChanged;
		event LegEvent OnLegStatusChanged;
		/// <summary>
		/// Job returns null when no leg has the id.
		/// </summary>
		ILeg GetLegWithId(int legId);
		/// <summary>
		/// Job casts the leg to Leg, so any other ILeg implementation throws there.
		/// </summary>
		void AddLeg(ILeg leg);
		void DeleteLeg(int legId);
		void AddJobAction(IJobAction jobAction);
		IJobAction GetJobActionWithId(int jobActionId);
		ICompletedJobAction GetCompletedJobActionWithId(int jobActionId);
	}
}
