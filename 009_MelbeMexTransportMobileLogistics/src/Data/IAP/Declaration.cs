/*
 * Defines two state enums and the SQLite base row for declarations, which DeclarationComment and
 * DeclarationMass extend with their own columns; each row belongs to a profile and carries both a
 * Status and a State field.
 */
using System;
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data.IAP
{
    /// <summary>
    /// The explicit values make Saved (300) through Declined (505) and Pulled (507) match
    /// DeclarationState numerically, but New here is 506, which DeclarationState gives to Draft, so
    /// a numeric cast turns New into Draft.
    /// </summary>
    public enum SDEntryState { Saved=300, Submitted=400, Updatable=501, Ok, Problem, PendingSubmission, Declined,New, Pulled };

    public enum DeclarationState {New=100, Local=200, Saved=300, Submitted=400, Updatable=501, Ok, Problem, PendingSubmission, Declined, Draft, Pulled, Created, Unknown };

    public class Declaration
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int ProfileId { get; set; }
        [Obsolete("Bug that the status was not being set to submitted once sent to the NEC, replaced by State")]
        public SDEntryState Status { get; set; }
        public DeclarationState State { get; set; }
        public DateTime TimeStamp { get; set; }
        public DateTime DisplayTimeStamp { get; set; }
        public string IapVersion { get; set; }
    }
}
