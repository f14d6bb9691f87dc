using System;
using System.Collections;
using MelbeMex.Sys.Config;

namespace MelbeMex.Sys.Services
{
	/// <summary>
	/// A named service, created from config by ServicesList; enumerating it gives its providers.
	/// </summary>
	public interface IService : IDisposable, IVersion, IEnumerable
	{
		string Name { get; }
		void Initialise(string name, IConfigSection configSection);
		void AddProvider(IProvider provider);
	}
}
