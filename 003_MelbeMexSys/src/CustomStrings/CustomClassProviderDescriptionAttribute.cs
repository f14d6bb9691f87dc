using System;

namespace MelbeMex.Sys.CustomStrings
{
	/// <summary>
	/// The readable description of a class that config can name as a service or provider.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public class CustomClassProviderDescriptionAttribute : Attribute
	{
		public CustomClassProviderDescriptionAttribute(string description)
		{
			Description = description;
		}

		public string Description { get; private set; }
	}
}
