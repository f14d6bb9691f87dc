using System;
using System.Collections.Generic;

namespace MelbeMex.Sys.Template
{
	/// <summary>
	/// Splits a template into text and ${name} references. An unclosed "${" stays text.
	/// </summary>
	public class TemplateStringParser
	{
		/// <summary>
		/// One part of a template: text, or a reference when IsReference.
		/// </summary>
		public struct Part
		{
			public string Value;
			public bool IsReference;
		}

		private List<Part> _parts = new List<Part>();

		public TemplateStringParser(string template)
		{
			int position = 0;
			while (template != null && position < template.Length)
			{
				int start = template.IndexOf("${", position, StringComparison.Ordinal);
				int end = start < 0 ? -1 : template.IndexOf('}', start + 2);
				if (end < 0)
				{
					Add(template.Substring(position), false);
					break;
				}
				Add(template.Substring(position, start - position), false);
				Add(template.Substring(start + 2, end - start - 2), true);
				position = end + 1;
			}
		}

		public IList<Part> Parts
		{
			get { return _parts; }
		}

		private void Add(string value, bool isReference)
		{
			if (isReference || value.Length > 0)
				_parts.Add(new Part { Value = value, IsReference = isReference });
		}
	}
}
