/*
 * Installs an update for the WinCE target by executing an XML command script taken from the
 * downloaded zip archive. The script's entry name comes from the config section, or from a
 * ScriptFile attribute passed to Configure. StartInstall sets State to InstallingFile and hands
 * the work to ExecuteScript on a separate thread. ExecuteScript opens the archive, runs the script
 * with progress forwarded, and then fires a complete or error event. Its finally block always sets
 * State back to Nothing.
 */
#region Using Directives

using System;
using System.IO;
using System.Threading;
using System.Xml;

using log4net;

using MelbeMex.Sys.Config;
using MelbeMex.XmlCommandScripter;

using ICSharpCode.SharpZipLib.Zip;

#endregion

namespace MelbeMex.Services.DownloadUpdates
{
    public class WinCEDownloadUpdate : AbstractDownloadUpdateProvider
    {
        #region Private Members

        #region Initialise

        ///<summary>
        /// Name of xml script file within zip file.
        ///</summary>
        private string _veltevexScriptXml;

        #endregion

        private static ILog _log = LogManager.GetLogger(typeof (WinCEDownloadUpdate));

        #endregion

        #region IDownloadUpdateProvider Members

        public override void StartInstall()
        {
            // Marked busy on the calling thread, before the worker exists, and cleared only by the
            // finally block in ExecuteScript.
            State = DownloadUpdateState.InstallingFile;
            Thread t = new Thread(ExecuteScript);
            t.Start();
        }

        #endregion

        #region IDownloadUpdateProvider Members

        public override string Description
        {
            get { return "DownloadUpdater for WinCE files"; }
        }

        #endregion

        #region IProvider Members

        public override void Initialise(string name, IConfigSection configSection)
        {
            base.Initialise(name, configSection);
            // Uses VELTEVEXScript.xml when the section holds no ScriptFile value.
            _veltevexScriptXml = configSection["ScriptFile", "VELTEVEXScript.xml"];
        }

        #endregion

        #region IProvider Members

        public override void Configure(object context, Config config, string path, XmlNode configNode)
        {
            base.Configure(context, config, path, configNode);
            // Changes the name only when the attribute is present, so otherwise the value from
            // Initialise stands.
            if (configNode != null && configNode.Attributes.GetNamedItem("ScriptFile") != null)
                _veltevexScriptXml = configNode.Attributes.GetNamedItem("ScriptFile").Value;
        }

        #endregion

        #region IDisposable Members

        public override void Dispose()
        {
        }

        #endregion

        #region Private Methods

        private void OnScriptEvent(XmlCommandScript commandScript, XmlScriptableCommand command, string message,
                                   int percent)
        {
            // Converts the script's callback into a progress event, reordering the arguments to
            // percent then message.
            FireInstallProgressEvent(percent, message);
        }

        private void ExecuteScript()
        {
            Thread.Sleep(2500);
            try
            {
                // A missing installation file throws straight into the catch below, so no archive
                // is opened.
                if (File.Exists(CurrentVersion.Path) == false)
                    throw (new Exception(string.Format("Installation File {0} does not exist.", CurrentVersion.Path)));

                var file = new ZipFile(CurrentVersion.Path);
                if (file == null)
                    throw(new Exception(string.Format("Invalid ZIP File {0}.", CurrentVersion.Path)));

                try
                {
                    // A null entry means the archive has no entry under that exact name.
                    var entry = file.GetEntry(_veltevexScriptXml);
                    if (entry == null)
                        throw(new Exception(string.Format("{0} not Found in root of ZIP File.", _veltevexScriptXml)));

                    Stream stream = file.GetInputStream(entry);
                    if (stream == null)
                        throw(new Exception(string.Format("{0} stream not Found in root of ZIP File.", _veltevexScriptXml)));

                    var command = new XmlCommandScript(stream);
                    command.OnScriptEvent += OnScriptEvent;

                    // Makes the archive path available to the script under this argument key.
                    command.Args["$DefaultExtractZipFile"] = CurrentVersion.Path;

                    try
                    {
                        command.Execute();
                        // Fires only if Execute completes without an exception.
                        FireInstallCompleteEvent();
                    }
                    finally
                    {
                        stream.Close();
                    }
                }
                finally
                {
                    // Runs after the stream's own finally block, so the entry stream is closed
                    // before its archive on every path.
                    file.Close();
                }
            }
            catch (Exception ex)
            {
                // Catches every exception from the steps above and reports its message through
                // both the log and the error event.
                _log.ErrorFormat("Install Update failed. {0}", ex.Message);
                FireInstallErrorEvent(ex.Message);
            }
            finally
            {
                State = DownloadUpdateState.Nothing;
            }
        }

        #endregion
    }
}
