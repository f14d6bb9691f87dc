using System;
using MelbeMex.Sys.Config;

namespace MelbeMex.Sys.Services
{
	/// <summary>
	/// A named provider that a service holds.
	/// </summary>
	public interface IProvider : IDisposable
	{
		string Name { get; }
		string Description { get; }
		void Initialise(string name, IConfigSection configSection);
	}
}
