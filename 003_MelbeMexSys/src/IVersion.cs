using System;

namespace MelbeMex.Sys
{
	/// <summary>
	/// Version details of a component.
	/// </summary>
	public interface IVersion
	{
		string VersionNumber { get; }
		int MajorNumber { get; }
		int MinorNumber { get; }
		DateTime Date { get; }
	}
}
