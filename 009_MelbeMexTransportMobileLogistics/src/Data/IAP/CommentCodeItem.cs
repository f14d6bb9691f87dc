/*
 * SQLite row holding one comment code and its description for a profile; SQLite assigns Id on
 * insert.
 */
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data.IAP
{
    public class CommentCodeItem
    {
        [AutoIncrement, PrimaryKey]
        public int Id { get; set; }
        public int ProfileId { get; set; }
        public int CommentCode { get; set; }
        public string CommentDescription { get; set; }
    }
}
