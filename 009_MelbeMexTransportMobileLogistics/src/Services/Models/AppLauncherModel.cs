/*
 * Maintains the package names the launcher allows and blocks. Initialise reads a fixed allow list
 * from the build configuration. Run then rebuilds both lists for the current profile, and again
 * whenever its configuration changes, merging the build list, the profile's third-party app table,
 * its third-party and browser apps and an optional document viewer override. Each successful
 * rebuild ends by raising AllowedPackagesUpdated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using log4net;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Sys;
using System.Threading;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    public class AppLauncherModel : BaseModel, IAppLauncherModel, IRunnable
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(AppLauncherModel));
        /// <summary>
        /// Kept apart from AllowedPackages so each profile rebuild starts from these packages
        /// again.
        /// </summary>
        private readonly List<string> _allowedPackagesInBuildConfig = new List<string>();
        public List<string> AllowedPackages
        {
            get;
            private set;
        }
        public List<string> BlockedPackages
        {
            get;
            private set;
        }
        private int _profileId;


        public event Action<List<string>> AllowedPackagesUpdated;

        public override void Initialise(string name, IConfigSection configSection)
        {
            // Creates a fresh AllowedPackages holding only the build-config packages;
            // BlockedPackages stays null until ProfileUpdated runs.
            base.Initialise(name, configSection);

            _allowedPackagesInBuildConfig.Clear();
            if (configSection.CustomNode != null && configSection.CustomNode.HasChildNodes)
            {
                foreach (XmlNode node in configSection.CustomNode.ChildNodes)
                {
                    if (node.NodeType != XmlNodeType.Element)
                        continue;
                    // Every child element must have a packageName attribute.
                    _allowedPackagesInBuildConfig.Add(node.Attributes["packageName"].Value);
                }
            }

            AllowedPackages = new List<string>();
            AllowedPackages.AddRange(_allowedPackagesInBuildConfig);

            if (AllowedPackagesUpdated != null)
                AllowedPackagesUpdated(AllowedPackages);
        }

        public void Run()
        {
            // Run must follow Initialise; the direct ProfileUpdated call fills the lists straight
            // away instead of waiting for the first change.
            var profileService = (CurrentProfileService)ServicesList.Instance["CurrentProfile"];
            _profileId = profileService.CurrentProfileId;
            profileService.OnProfileConfigChanged += ProfileUpdated;
            ProfileUpdated();
        }

        private void ProfileUpdated()
        {
            var profileService = (CurrentProfileService)ServicesList.Instance["CurrentProfile"];
            try
            {
                // Wait blocks until the query completes, so the table rows are read before the
                // lists are rebuilt; a query failure lands in the catch below.
                var thirdPartyTask = Database.GetConnection(new CancellationToken()).Table<ThirdPartyApps>()
                    .Where(c => c.ProfileId == profileService.CurrentProfileId)
                    .ToListAsync();
                thirdPartyTask.Wait();
                List<ThirdPartyApps> apps = thirdPartyTask.Result;


                // Lists are cleared and refilled in place, so a subscriber holding a list from an
                // earlier AllowedPackagesUpdated sees the new contents.
                if (AllowedPackages == null)
                    AllowedPackages = new List<string>();
                else
                    AllowedPackages.Clear();
                if (BlockedPackages == null)
                    BlockedPackages = new List<string>();
                else
                    BlockedPackages.Clear();
                // Rebuilt order: build config, unblocked table rows, profile apps, then the
                // document viewer. Only the document viewer is checked for duplicates, so a
                // package found in several sources appears several times.
                AllowedPackages.AddRange(_allowedPackagesInBuildConfig);

                if (apps.Count > 0)
                {
                    AllowedPackages.AddRange(apps.Where(n => !n.Blocked).Select(n => n.PackageName));
                    BlockedPackages.AddRange(apps.Where(n => n.Blocked).Select(n => n.PackageName));
                }

                var allowedApp = profileService.Apps.Where(n => (n.AppName == AppNames.ThirdParty || n.AppName ==
                                                                 AppNames.Browser) && !string.IsNullOrWhiteSpace(n.PackageName))
                    .Select(n => n.PackageName);

                AllowedPackages.AddRange(allowedApp);

                var documentViewerPackageName = profileService.GetOverrideString("DocumentViewerPackageName", string.Empty);

                if (!string.IsNullOrWhiteSpace(documentViewerPackageName) && !AllowedPackages.Contains(documentViewerPackageName))
                    AllowedPackages.Add(documentViewerPackageName);


                if (AllowedPackagesUpdated != null)
                    AllowedPackagesUpdated(AllowedPackages);

            }
            catch (Exception e)
            {
                // On failure the event is not raised, and the lists may already be cleared and
                // partly refilled.
                _log.Error(e.Message, e);
            }
        }
    }
}
