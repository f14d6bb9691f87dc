// Stand-in for the MCC server: builds the protocol's own objects from the stand-in's XML files (see Program.cs).
// An element names a class of the protocol (a file's root element the segment, for the "send" command); its attributes
// set the object's properties, or the constructor's parameters for properties that can only be set that way; each
// child element sets the property it names, or is an item of the class it names, added to the list, Add method or
// property of the parent that takes it. Values: times "+N"/"-N" are N minutes from now, an id "new" is allocated,
// lists of values are comma-separated.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using MelbeMex.Transport.GenericProtocol;
using Lists = MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Stubs.MccServer
{
	public class SegmentFile
	{
		private static readonly Type[] _types = typeof(SegmentLayer).Assembly.GetTypes();
		private readonly Func<int> _newId;

		public SegmentFile(Func<int> newId)
		{
			_newId = newId;
		}

		/// <summary>
		/// The segment that the element names.
		/// </summary>
		public SegmentLayer Build(XmlElement e)
		{
			var seg = Create(e, typeof(SegmentLayer)) as SegmentLayer;
			if (seg == null)
				throw new Exception("no segment class " + e.Name);
			return seg;
		}

		/// <summary>
		/// A list file: type, id, version, default and owner (else the given one) on the list element, with the list
		/// class's own properties (question-list type, signature required, severity list id, asset list type...), one
		/// item element a list item of the class the list type names.
		/// </summary>
		public Lists.SendListSegment List(XmlElement e, int owner)
		{
			var listType = (Lists.ListTypes)Parse(typeof(Lists.ListTypes), e.GetAttribute("type"));
			Lists.IList list = Lists.SendListSegment.CreateList(listType);
			list.Id.Id = int.Parse(e.GetAttribute("id"));
			list.Id.Version = int.Parse(e.GetAttribute("version"));
			Fill(list, e);
			foreach (XmlElement item in e.SelectNodes("item"))
				list.ListItems.Add(Fill(Lists.List.CreateListItem(listType), item));
			return new Lists.SendListSegment { List = list, DefaultList = e.GetAttribute("default") != "false",
				OwnerId = e.HasAttribute("owner") ? int.Parse(e.GetAttribute("owner")) : owner };
		}

		/// <summary>
		/// The channel a segment goes on, by its namespace: Fatigue, DriverPoints or Logistics.
		/// </summary>
		public static string Family(SegmentLayer seg)
		{
			string ns = seg.GetType().Namespace;
			return ns.EndsWith(".Fatigue") ? "Fatigue" : ns.EndsWith(".DriverPoints") ? "DriverPoints" : "Logistics";
		}

		/// <summary>
		/// An object of the class the element names, if that class fits the type; null otherwise.
		/// </summary>
		public object Create(XmlElement e, Type fits)
		{
			Type t = _types.FirstOrDefault(x => x.Name == e.Name && !x.IsAbstract && !x.IsInterface && fits.IsAssignableFrom(x));
			if (t == null)
				return null;
			Func<ParameterInfo, bool> ctorOnly = p => Attribute(e, p.Name) != null && !Settable(Property(t, p.Name));
			ConstructorInfo ctor = t.GetConstructors().OrderByDescending(c => c.GetParameters().Count(ctorOnly))
				.ThenBy(c => c.GetParameters().Length).First();
			object[] args = ctor.GetParameters().Select(p => Attribute(e, p.Name) != null ? Parse(p.ParameterType, Attribute(e, p.Name))
				: p.ParameterType == typeof(string) ? "" : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
			return Fill(ctor.Invoke(args), e);
		}

		/// <summary>
		/// Sets the object's public properties from the element's attributes and child elements.
		/// </summary>
		public T Fill<T>(T o, XmlElement e)
		{
			Type t = o.GetType();
			foreach (XmlAttribute a in e.Attributes)
			{
				PropertyInfo p = Property(t, a.Name);
				if (Settable(p) && Convertible(p.PropertyType))
					p.SetValue(o, Parse(p.PropertyType, a.Value), null);
			}
			foreach (XmlElement child in e.ChildNodes.OfType<XmlElement>())
			{
				PropertyInfo p = Property(t, child.Name);
				if (p == null)
				{
					Add(o, child);
					continue;
				}
				object value = p.GetValue(o, null);
				if (value == null)
				{
					value = Activator.CreateInstance(p.PropertyType.IsInterface
						? p.PropertyType.Assembly.GetType(p.PropertyType.Namespace + "." + p.PropertyType.Name.Substring(1)) : p.PropertyType);
					p.SetValue(o, value, null);
				}
				Fill(value, child);
			}
			return o;
		}

		/// <summary>
		/// Adds an item to the first list, Add method or property of the object that takes its class.
		/// </summary>
		private void Add(object o, XmlElement child)
		{
			object item;
			foreach (PropertyInfo p in o.GetType().GetProperties().Where(p => ItemType(p.PropertyType) != null && !p.PropertyType.IsArray))
			{
				if ((item = Create(child, ItemType(p.PropertyType))) == null)
					continue;
				var list = (IList)p.GetValue(o, null);
				if (list == null)
					p.SetValue(o, list = (IList)Activator.CreateInstance(p.PropertyType), null);
				list.Add(item);
				return;
			}
			foreach (MethodInfo m in o.GetType().GetMethods().Where(m => m.Name.StartsWith("Add") && m.GetParameters().Length == 1))
			{
				if ((item = Create(child, m.GetParameters()[0].ParameterType)) != null)
				{
					m.Invoke(o, new[] { item });
					return;
				}
			}
			foreach (PropertyInfo p in o.GetType().GetProperties().Where(p => Settable(p) && !p.PropertyType.IsPrimitive && p.PropertyType != typeof(string)))
			{
				if ((item = Create(child, p.PropertyType)) != null)
				{
					p.SetValue(o, item, null);
					return;
				}
			}
		}

		private static string Attribute(XmlElement e, string name)
		{
			XmlAttribute a = e.Attributes.Cast<XmlAttribute>().FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
			return a == null ? null : a.Value;
		}

		private static PropertyInfo Property(Type t, string name)
		{
			return t.GetProperties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) && p.GetIndexParameters().Length == 0);
		}

		private static bool Settable(PropertyInfo p)
		{
			return p != null && p.GetSetMethod() != null;
		}

		/// <summary>
		/// The item type of a list or array, null for other types.
		/// </summary>
		private static Type ItemType(Type t)
		{
			return t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
		}

		private static bool Convertible(Type t)
		{
			return ItemType(t) != null ? Convertible(ItemType(t)) : TypeDescriptor.GetConverter(t).CanConvertFrom(typeof(string));
		}

		public object Parse(Type type, string text)
		{
			Type item = ItemType(type);
			if (item != null)
			{
				object[] values = text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(v => Parse(item, v.Trim())).ToArray();
				var list = type.IsArray ? (IList)Array.CreateInstance(item, values.Length) : (IList)Activator.CreateInstance(type);
				for (int i = 0; i < values.Length; i++)
				{
					if (type.IsArray)
						list[i] = values[i];
					else
						list.Add(values[i]);
				}
				return list;
			}
			Type plain = Nullable.GetUnderlyingType(type) ?? type;
			if (plain == typeof(DateTime) && (text.StartsWith("+") || text.StartsWith("-")))
				return DateTime.Now.AddMinutes(double.Parse(text, CultureInfo.InvariantCulture));
			if (plain == typeof(int) && text == "new")
				return _newId();
			return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
		}
	}
}
