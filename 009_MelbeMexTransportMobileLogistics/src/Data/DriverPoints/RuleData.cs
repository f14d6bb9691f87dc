/*
 * Stores one configured rule for a profile: its points, name, expiry value, alert text and audio
 * settings, and an optional reason code. Rules holds these in DriverRules.
 */
using SQLite;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Services;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Data.DriverPoints{
    public class RuleData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int ProfileId { get; set; }
        public int RulesId { get; set; }
        public int RuleId { get; set; }
        public int Points { get; set; }
        public string Name { get; set; }
        public int ExpiresIn { get; set; }
        public string AlertMessage { get; set; }
        public byte AutoDismissAfter { get; set; }
        public bool AudioAlert { get; set; }
        public string AudioMessage { get; set; }
        public int? ReasonCode { get; set; }
    }
}
