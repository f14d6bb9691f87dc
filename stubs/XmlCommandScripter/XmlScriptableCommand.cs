// Stands in for the in-house MelbeMex.XmlCommandScripter assembly, which is not in the code base.
using System;
using System.IO;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;

namespace MelbeMex.XmlCommandScripter
{
    /// <summary>
    /// One step of an XmlCommandScript, named by its element:
    /// &lt;Extract Destination="dir" [ZipFile="$DefaultExtractZipFile"] [Entry="name"]/&gt; unpacks the zip (or one entry),
    /// &lt;Copy Source="file" Destination="file"/&gt;, &lt;Delete Path="file or dir"/&gt;, &lt;CreateDirectory Path="dir"/&gt;.
    /// </summary>
    public class XmlScriptableCommand
    {
        private readonly XmlElement _element;

        public XmlScriptableCommand(XmlElement element)
        {
            _element = element;
        }

        public string Name
        {
            get { return _element.Name; }
        }

        internal string Execute(XmlCommandScript script)
        {
            switch (Name)
            {
                case "Extract":
                    string zipPath = script.Expand(Attribute("ZipFile", "$DefaultExtractZipFile"));
                    string destination = script.Expand(Required("Destination"));
                    string entryName = script.Expand(Attribute("Entry", null));
                    using (ZipFile zip = new ZipFile(zipPath))
                    {
                        foreach (ZipEntry entry in zip)
                        {
                            if (!entry.IsFile || (entryName != null && entry.Name != entryName))
                                continue;
                            string target = Path.Combine(destination, entry.Name);
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            using (Stream input = zip.GetInputStream(entry))
                            using (Stream output = File.Create(target))
                                input.CopyTo(output);
                        }
                    }
                    return String.Format("Extracted {0} to {1}", entryName ?? zipPath, destination);
                case "Copy":
                    string source = script.Expand(Required("Source"));
                    string copyTo = script.Expand(Required("Destination"));
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(copyTo)));
                    File.Copy(source, copyTo, true);
                    return String.Format("Copied {0} to {1}", source, copyTo);
                case "Delete":
                    string path = script.Expand(Required("Path"));
                    if (Directory.Exists(path))
                        Directory.Delete(path, true);
                    else
                        File.Delete(path);
                    return String.Format("Deleted {0}", path);
                case "CreateDirectory":
                    string directory = script.Expand(Required("Path"));
                    Directory.CreateDirectory(directory);
                    return String.Format("Created {0}", directory);
                default:
                    throw new InvalidOperationException(String.Format("Unknown script command {0}", Name));
            }
        }

        private string Attribute(string name, string defaultValue)
        {
            XmlAttribute attribute = _element.Attributes[name];
            return attribute != null ? attribute.Value : defaultValue;
        }

        private string Required(string name)
        {
            string value = Attribute(name, null);
            if (value == null)
                throw new InvalidOperationException(String.Format("Script command {0} needs a {1} attribute", Name, name));
            return value;
        }
    }
}
