// Stands in for the in-house MelbeMex.XmlCommandScripter assembly, which is not in the code base.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace MelbeMex.XmlCommandScripter
{
    public delegate void ScriptEvent(XmlCommandScript commandScript, XmlScriptableCommand command, string message, int percent);

    /// <summary>
    /// An install script: the root element holds one command element a step, run in order by Execute.
    /// A "$name" in an attribute value is replaced by Args["$name"]. OnScriptEvent reports each finished
    /// command with the percent of the script done; a failing command stops the script with its exception.
    /// </summary>
    public class XmlCommandScript
    {
        private readonly List<XmlScriptableCommand> _commands = new List<XmlScriptableCommand>();
        private readonly Dictionary<string, string> _args = new Dictionary<string, string>();

        public event ScriptEvent OnScriptEvent;

        public XmlCommandScript(Stream stream)
        {
            XmlDocument document = new XmlDocument();
            document.Load(stream);
            foreach (XmlNode node in document.DocumentElement.ChildNodes)
            {
                if (node is XmlElement)
                    _commands.Add(new XmlScriptableCommand((XmlElement)node));
            }
        }

        public Dictionary<string, string> Args
        {
            get { return _args; }
        }

        public void Execute()
        {
            for (int i = 0; i < _commands.Count; i++)
            {
                string message = _commands[i].Execute(this);
                if (OnScriptEvent != null)
                    OnScriptEvent(this, _commands[i], message, (i + 1) * 100 / _commands.Count);
            }
        }

        internal string Expand(string value)
        {
            if (value == null)
                return null;
            foreach (KeyValuePair<string, string> arg in _args.OrderByDescending(a => a.Key.Length))
                value = value.Replace(arg.Key, arg.Value);
            return value;
        }
    }
}
