/*
 * Declaration row extended with a chosen comment code, its description and free comment text.
 */
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data.IAP
{
    public class DeclarationComment : Declaration
    {
        public int CommentCode { get; set; }
        public string CommentDescription { get; set; }
        public string Comment { get; set; }
    }
}
