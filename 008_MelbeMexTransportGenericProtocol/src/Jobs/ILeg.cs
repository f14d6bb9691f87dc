using System.Collections;
using System.Collections.Generic;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// A section of a job (see Leg); enumerates its actions.
	/// </summary>
	public interface ILeg : IPacketEncode, IEnumerable<ILegAction>, System.IComparable<ILeg>
	{
		LegTypes LegType { get; set; }
		int DispatchId { get; set; }
		int LegId { get; set; }
		int LegNumber { get; set; }
		string Title { get; set; }
		ILegLocation Location { get; set; }
		string Notes { get; set; }
		/// <summary>
		/// Job treats AtSite and InProgress as being at the leg when it derives its own status.
		/// </summary>
		LegStatus Status { get; set; }
		ILegTime Time { get; set; }
		List<ICompetedAction> CompletedActions { get; }
		List<int> PreviousCompletedLegs { get; }
		string ExternalReference { get; set; }
		string OrderNumber { get; set; }
		int ActionsCount { get; }
		ILegAction this[int index] { get; }
		/// <summary>
		/// Job counts the job as finished only when this is true for every leg.
		/// </summary>
		bool IsLegComplete { get; }
		event LegEvent OnLegStatusChanged;
		void AddLegAction(ILegAction legAction);
		ILegAction GetLegActionWithId(int legActionId);
		ICompetedAction GetCompletedLegActionWithId(int legActionId);
		void DeleteLegAction(int legActionId);
	}
}
