/*
 * Service contract that exposes the current phone provider, can switch to another by name, and can
 * be enumerated.
 */
using System;
using System.Collections;
using MelbeMex.Sys.Services;
using MelbeMex.Sys;

namespace MelbeMex.Services.Phone
{
	public interface IPhoneService :  IService, IDisposable, IVersion, IEnumerable
	{
		IPhoneProvider Provider { get; }
		bool SwitchProvider(string name);
	}
}
