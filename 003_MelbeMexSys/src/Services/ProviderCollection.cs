using System.Collections;
using System.Collections.Generic;

namespace MelbeMex.Sys.Services
{
	/// <summary>
	/// Providers in the order added, found by name; a provider added under a name already held replaces it there.
	/// </summary>
	public class ProviderCollection : IEnumerable<IProvider>
	{
		private List<IProvider> _providers = new List<IProvider>();

		public void Add(IProvider provider)
		{
			int index = IndexOf(provider.Name);
			if (index >= 0)
				_providers[index] = provider;
			else
				_providers.Add(provider);
		}

		public bool ContainsProvider(string name)
		{
			return IndexOf(name) >= 0;
		}

		/// <summary>
		/// The provider of that name, or null.
		/// </summary>
		public IProvider this[string name]
		{
			get
			{
				int index = IndexOf(name);
				return index >= 0 ? _providers[index] : null;
			}
		}

		public IEnumerator<IProvider> GetEnumerator()
		{
			return _providers.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		private int IndexOf(string name)
		{
			return _providers.FindIndex(p => p.Name == name);
		}
	}
}
