/*
 * Stores a token and a service URL for a profile as one row with an auto-incremented id.
 */
using System;
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    public class DocumentModel
    {
        [PrimaryKey, AutoIncrement]
        public Int32 Id { get; set; }

        public String Token { get; set; }
        
        public String ServiceUrl { get; set; }

        public int ProfileId { get; set; }
 
    }
}
