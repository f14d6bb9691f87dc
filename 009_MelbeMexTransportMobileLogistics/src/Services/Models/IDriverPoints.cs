using System.Collections.Generic;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.DriverPoints;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;
using MelbeMex.Sys;
using MelbeMex.Sys.Threading;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    /// <summary>
    /// Passes the whole points object, so a handler reads the score and rules from it.
    /// </summary>
    public delegate void DriverCurrentPointsChanged(IDriverPoints driverPoints);
    public delegate void SpeedLimitRequiredChanged(bool speedLimitRequired);
    /// <summary>
    /// Supplies the full new rule list in place of the old one.
    /// </summary>
    public delegate void MdtRulesChanged(List<MDTRule> mdtRules);

    public interface IDriverPoints
    {
        /// <summary>
        /// Current score for the driver points
        /// </summary>
        int CurrentScore { get; }

        /// <summary>
        /// Speed limit issue with the M16
        /// </summary>
        bool SpeedLimitRequired { get; }

        /// <summary>
        /// Current Mdt rule set
        /// </summary>
        List<MDTRule> MdtRules { get; }

        /// <summary>
        /// For when we get driver points
        /// </summary>
        event DriverCurrentPointsChanged OnDriverPointsChanged;

        /// <summary>
        /// Raised when SpeedLimitRequired flips; the argument is its new value.
        /// </summary>
        event SpeedLimitRequiredChanged OnSpeedLimitRequiredChanged;

        event MdtRulesChanged OnMdtRulesChanged;

        /// <summary>
        /// The driver point rule has been broken.  We will determine the
        /// source M16 vs us later on
        /// </summary>
        /// <param name="ruleBroken">the rule that has been broken</param>
        void MdtRuleBroken(MDTRule ruleBroken);


        /// <summary>
        /// Count of how many lower, mid, highest or higher zone counts there are
        /// </summary>
        int[] OverSpeedCounts { get; }
    }
}
