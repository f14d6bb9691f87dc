using System;
using System.Reflection;



namespace MelbeMex.Sys.Loader
{
	/// <summary>
	/// Helper methods for resolving and instantiating types by name.
	/// </summary>
	public class TypeHelper
	{
		public delegate void TypeHelperEvent(string typeName);

		#region Events
		/// <summary>
		/// Raised when a type cannot be loaded
		/// </summary>
		public static event TypeHelperEvent UnableToLoadType;
		#endregion


		private TypeHelper()
		{
		}


		/// <summary>
		/// Gets a type instance from an assembly-qualified name
		/// </summary>
		/// <param name="typeName"></param>
		/// <returns></returns>
		public static Type GetType(string typeName)
		{
			// Falls back to loading "<assembly>.dll" by relative path when normal resolution
			// fails; any load error raises UnableToLoadType and returns null.
			Type	type = Type.GetType(typeName);
			if (type == null)
			{
				string[]  parts = typeName.Split(',');
				if (parts.Length > 1)
				{
					try
					{
						Assembly assembly = Assembly.LoadFrom(parts[1].Trim() + ".dll");
						if (assembly != null)
							type = assembly.GetType(parts[0].Trim(), true);

					}
					catch(Exception)
					{
						if (UnableToLoadType != null)
							UnableToLoadType(typeName);
					}
				}
			}

			return type;
		}

		/// <summary>
		/// Compares two objects
		/// </summary>
		/// <param name="a"></param>
		/// <param name="b"></param>
		/// <returns></returns>
		public static bool Equals(object a, object b)
		{
			// Reference-equal or both null is true; one null is false; otherwise the object's own
			// Equals decides.
			if (a == b)
				return true;
			else if (a == null)
				return false;
			else if (b == null)
				return false;
			else
				return a.Equals(b);
		}

		/// <summary>
		/// Creates an instance of an object from a configSection that contains (keyed by configKey) the object's type in
		/// assembly qualified format (classname, assemblyname)
		/// </summary>
		/// <param name="configSection"></param>
		/// <param name="configKey"></param>
		/// <returns></returns>
		public static object CreateConfiguredInstance(Config.IConfigSection configSection, string configKey)
		{
			// The second indexer argument is passed as a default, so a missing key yields that
			// text as the type name and fails in CreateInstance.
			return CreateInstance(configSection[configKey, configKey + " not defined"]);
		}

		/// <summary>
		/// Creates an instance of an object from an assembly qualified name (classname, assemblyname)
		/// </summary>
		/// <param name="typeName"></param>
		/// <returns></returns>
		public static object CreateInstance(string typeName)
		{
			Type type = GetType(typeName);
			if (type == null)
				throw new	System.TypeLoadException("Unable to create Instance of '" + typeName + "'");

			return System.Activator.CreateInstance(type);
		}
	}
}
