using System.Text;
using MelbeMex.Sys.ContextProvider;

namespace MelbeMex.Sys.Template
{
	/// <summary>
	/// Fills a parsed template from a context provider. A reference the provider does not know (or no provider)
	/// is left in the text as written.
	/// </summary>
	public class TemplateProcessor
	{
		private TemplateStringParser _parser;

		public TemplateProcessor(TemplateStringParser parser)
		{
			_parser = parser;
		}

		public string Evaluate(IContextProvider contextProvider)
		{
			StringBuilder result = new StringBuilder();
			foreach (TemplateStringParser.Part part in _parser.Parts)
			{
				string value = part.IsReference && contextProvider != null ? contextProvider.GetValue(part.Value) : null;
				if (!part.IsReference)
					result.Append(part.Value);
				else if (value != null)
					result.Append(value);
				else
					result.Append("${").Append(part.Value).Append('}');
			}
			return result.ToString();
		}
	}
}
