/*
 * Stores, per profile, which phone book list is held as id, type and version columns. The list
 * object itself is not saved.
 */
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data.Phone
{
	public class PhoneBook
	{
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        public int ListId { get; set; }
        public ListTypes Type { get; set; }
        public int Version { get; set; }
        public int OwnerId { get; set; }

	    private List _phoneBookList;

        [Ignore]
	    public List PhoneBookList
	    {
	        get { return _phoneBookList; }
	        // Copies the list's id, type and version into the stored columns, so they stay in step
	        // with the list. Setting null throws when its Id is read.
	        set { 
                _phoneBookList = value;
                ListId = _phoneBookList.Id.Id;
                Type = _phoneBookList.ListType;
                Version = _phoneBookList.Id.Version;
	        }
	    }
	}
}
