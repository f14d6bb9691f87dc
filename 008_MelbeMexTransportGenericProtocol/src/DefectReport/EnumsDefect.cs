namespace MelbeMex.Transport.GenericProtocol.Logistics.DefectReport
{
	using System;
	using System.ComponentModel;

	#region Enum

	/// <summary>
	/// Defect assessment result.
	/// </summary>
	[Flags]
	public enum AssessmentResult : byte
	{
		/// <summary>
		/// No assessment yet.
		/// </summary>
		None = 0,

		/// <summary>
		/// The fault can be repaired at next service.
		/// </summary>
		[Description("Repair At Next Service")]
		RepaireAtNextService = 1,

		/// <summary>
		/// The fault must be repaired immediately, a workorderis needed.
		/// </summary>
		[Description("Work Order Required")]
		WorkOrderRequired = 2,

		/// <summary>
		/// The fault can't be fixed, the vehicle must be decommissioned.
		/// </summary>
		[Description("Decommission Vehicle")]
		[Obsolete]
		DecommissionVehicle = 4,
		Undecided = 8,
	}

	/// <summary>
	/// Defect status.
	/// </summary>
	public enum DefectStatus : byte
	{
		/// <summary>
		/// Defect has been reported.
		/// </summary>
		Reported,

		/// <summary>
		/// Defect has been assessed.
		/// </summary>
		Assessed,

		/// <summary>
		/// Defect work order has been created, waiting mechanic to attend to.
		/// </summary>
		[Description("On Work Order")]
		OnWorkOrder,

		/// <summary>
		/// Defect has been closed for here is no further action.
		/// </summary>
		Closed,
		Open,
	}

	#endregion

	/// <summary>
	/// These are stored as a byte and numbered from 0, with None meaning no answer. Keep the order
	/// fixed, because the values are serialised.
	/// </summary>
	public enum InspectionResults : byte
	{
		/// <summary>
		/// No answer.
		/// </summary>
		None,

		/// <summary>
		/// Yes
		/// </summary>
		Yes,

		/// <summary>
		/// No
		/// </summary>
		No,

		/// <summary>
		/// Not applicable
		/// </summary>
		N_A,
		Initial = None,
		Unchecked = None,
		Pass = Yes,
		Okay = Yes,
		Fail = No,
		Failed = No,
		Defect = No,
		NA = N_A,
		NotAchecked = N_A,
		NotInspected = N_A,
	}
}
