using log4net;
using MelbeMex.Sys.Services;

namespace MelbeMex.Services.DownloadUpdates
{
    public class Firmware4000DownloadUpdate : AbstractDownloadUpdateProvider
    {
        private static ILog _log = LogManager.GetLogger(typeof (Firmware4000DownloadUpdate));

        /// <summary>
        /// Goes back to Nothing before returning and raises no install progress, complete or error
        /// event.
        /// </summary>
        public override void StartInstall()
        {
            State = DownloadUpdateState.InstallingFile;

            object necService = ServicesList.Instance["NEC"];

            State = DownloadUpdateState.Nothing;


        }

        public override string Description
        {
            get { return "DownloadUpdater for 4000 files"; }
        }


        public override void Dispose()
        {
            return;
        }
    }
}
