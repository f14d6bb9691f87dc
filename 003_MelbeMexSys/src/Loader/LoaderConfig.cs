/*
 * Maps a requested type name to a replacement type name and a config node name, which the Loader
 * consults before resolving a type. When no entry exists, each lookup falls back: the type name
 * comes back unchanged and the node name as null.
 */
using System.Collections;

namespace MelbeMex.Sys.Loader
{
	/// <summary>
	/// Provides a config file for the Loader.
	/// </summary>
	/// 
	public class LoaderConfig
	{
		#region Member Variables
		private Hashtable _typeConversionMap = new Hashtable();

		public bool HasTypeConversions
		{
			get{ return _typeConversionMap.Count > 0; }
		}

		private class ConversionEntry
		{
			private string _typeName;
			private string _targetTypeName;
			private string _targetConfigNode;

			public ConversionEntry(string typeName, string targetTypeName, string targetConfigNode)
			{
				_typeName = typeName;
				_targetTypeName = targetTypeName;
				_targetConfigNode = targetConfigNode;
			}

			public string TypeName{ get{ return _typeName; }}
			public string TargetTypeName{ get{ return _targetTypeName; }}
			public string TargetConfigNode{ get{ return _targetConfigNode; }}
		}

		#endregion


		public LoaderConfig()
		{
		}

		public void AddTypeConversion(string typeName, string targetTypeName, string targetConfigNode)
		{
			// Adding the same typeName again replaces its earlier entry.
			_typeConversionMap[typeName] = new ConversionEntry(typeName, targetTypeName, targetConfigNode);
		}

		public string ConvertTypeName(string typeName)
		{
			ConversionEntry entry = (ConversionEntry)_typeConversionMap[typeName];
			// Because an unmapped name comes back unchanged, a caller can detect a conversion by
			// comparing the result with its input, as the Loader does.
			return entry != null ? entry.TargetTypeName : typeName;
		}

		public string ConvertConfigNodeName(string typeName)
		{
			ConversionEntry entry = (ConversionEntry)_typeConversionMap[typeName];
			return entry != null ? entry.TargetConfigNode : null;
		}

		public string this[string typeName]
		{
			get{ return ConvertTypeName(typeName); }
		}


	}
}
