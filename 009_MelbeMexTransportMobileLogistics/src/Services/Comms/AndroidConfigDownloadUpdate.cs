/*
 * Installs a downloaded Android config package: it marks itself Active, loads the XML file at the
 * current version's path, gives it to the CurrentProfile service, then raises the complete or
 * error event, and returns to InActive either way.
 */
using System;
using System.IO;
using log4net;
using MelbeMex.Services.DownloadUpdates;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Sys.Services;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms
{
    public class AndroidConfigDownloadUpdate : AbstractDownloadUpdateProvider
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(AndroidConfigDownloadUpdate));
        public override void StartInstall()
        {
            try
            {
                State = DownloadUpdateState.Active;

                // The XML is loaded whole from the path in CurrentVersion and passed as one
                // document to the profile service.
                var xmlPackage = System.Xml.Linq.XDocument.Load(File.OpenRead(CurrentVersion.Path));
                (ServicesList.Instance["CurrentProfile"] as CurrentProfileService).NewConfigDownloaded(xmlPackage);

                FireInstallCompleteEvent();
            }
            catch (Exception exception)
            {
                // If the CurrentProfile entry isn't a CurrentProfileService, the as-cast yields
                // null and the call throws, which also lands here.
                _log.Error("Install Update failed", exception);
                FireInstallErrorEvent(exception.Message);
            }
            finally
            {
                // Runs after success or failure, so an install attempt never leaves the provider
                // Active.
                State = DownloadUpdateState.InActive;
            }
        }
        public override string Description { get { return "DownloadUpdater for Android Config files"; } }
        public override void Dispose()
        {
        }

    }
}
