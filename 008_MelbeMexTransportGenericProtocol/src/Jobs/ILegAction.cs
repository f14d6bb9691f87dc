using System.Collections.Generic;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// One thing to do on a leg (see LegAction).
	/// </summary>
	public interface ILegAction : IPacketEncode
	{
		LegActionTypes LegActionType { get; }
		int LegId { get; set; }
		int LegActionId { get; set; }
		int LegActionNumber { get; set; }
		string Title { get; set; }
		string Notes { get; set; }
		LegActionStatus Status { get; set; }
		string ExternalReference { get; set; }
		Dictionary<string, string> CustomData { get; set; }
		event LegActionEvent OnLegActionStatusChanged;
	}
}
