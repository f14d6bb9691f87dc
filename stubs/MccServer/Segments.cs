// Stand-in for the MCC server: reads the unit's segments into the protocol's own classes and prints them
// (SegmentFile.cs builds the protocol's objects from the stand-in's XML data files).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Stubs.MccServer
{
	public static class Segments
	{
		private static readonly Dictionary<int, List<Type>> _byType = new Dictionary<int, List<Type>>();

		static Segments()
		{
			foreach (Type t in typeof(SegmentLayer).Assembly.GetTypes())
			{
				if (t.IsAbstract || !typeof(SegmentLayer).IsAssignableFrom(t) || t == typeof(SegmentLayer)
					|| t.GetConstructor(new[] { typeof(SegmentLayer) }) == null || t.GetConstructor(Type.EmptyTypes) == null)
					continue;
				try
				{
					int type = ((SegmentLayer)Activator.CreateInstance(t)).Type;
					if (!_byType.ContainsKey(type))
						_byType[type] = new List<Type>();
					_byType[type].Add(t);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// The segment read into the protocol class of its type, preferring classes whose namespace holds the family
		/// name (Fatigue, DriverPoints, Logistics...); the plain segment when no class reads it.
		/// </summary>
		public static SegmentLayer Decode(SegmentLayer seg, string family)
		{
			List<Type> types;
			if (!_byType.TryGetValue(seg.Type, out types))
				return seg;
			foreach (Type t in types.OrderBy(t => (t.Namespace ?? "").Contains(family) ? 0 : 1))
			{
				try
				{
					return (SegmentLayer)Activator.CreateInstance(t, seg);
				}
				catch (Exception)
				{
				}
			}
			return seg;
		}

		public static string Describe(object o, int depth = 0)
		{
			if (o == null)
				return "null";
			Type t = o.GetType();
			if (t.IsPrimitive || t.IsEnum || o is string || o is DateTime || o is decimal)
				return o is string ? "\"" + o + "\"" : Convert.ToString(o, CultureInfo.InvariantCulture);
			if (o is byte[])
				return BitConverter.ToString((byte[])o);
			if (depth > 5)	// deep enough for a trip template's answers
				return t.Name;
			string items = o is IEnumerable ? "[" + string.Join(", ", ((IEnumerable)o).Cast<object>().Select(x => Describe(x, depth + 1))) + "]" : null;
			if (o is ICollection)
				return items;
			var sb = new StringBuilder(t.Name).Append(" {");
			foreach (PropertyInfo p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
			{
				if (p.GetIndexParameters().Length > 0 || p.DeclaringType == typeof(BaseLayer) || p.DeclaringType == typeof(SegmentLayer))
					continue;
				string value;
				try { value = Describe(p.GetValue(o, null), depth + 1); }
				catch (Exception ex) { value = "(" + (ex.InnerException ?? ex).Message + ")"; }
				sb.Append(' ').Append(p.Name).Append('=').Append(value);
			}
			if (items != null)
				sb.Append(" items=").Append(items);
			return sb.Append(" }").ToString();
		}
	}
}
