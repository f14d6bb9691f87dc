/*
 * Stores, for each profile, which mass scheme list and version is held locally. Save first stamps
 * the current profile ID from the service registry. It then upserts the row without waiting for
 * the write to finish.
 */
using System;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.Mobile.Logistics.Data.Mass
{
    public class MassSchemeData
    {
        [SQLite.PrimaryKey]
        public int ProfileId { get; set; }
        public int ListId { get; set; }
        public int Version { get; set; }

        public void Save()
        {
            ProfileId = ((CurrentProfileService)(object)MelbeMex.Sys.Services.ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
            Database.GetConnection().ExecuteAsync("INSERT OR REPLACE INTO MassSchemeData (ProfileId, ListId, Version) VALUES (?, ?, ?)", ProfileId, ListId, Version);
        }
    }
}
