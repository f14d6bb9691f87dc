namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	using System.Collections.Generic;

	/// <summary>
	/// Protocol list interface. The name hides System.Collections.IList inside this namespace. It
	/// enumerates its items.
	/// </summary>
	public interface IList : IEnumerable<IListItem>, IPacketEncode
	{
		/// <summary>
		/// The ID of this list.
		/// </summary>
		ListId Id
		{
			// Identifies the list on the wire, together with ListType.
			get;
		}

		ListTypes ListType
		{
			get;
		}

		/// <summary>
		/// All of the items in this list.
		/// </summary>
		List<IListItem> ListItems
		{
			// Read-only property, but it exposes the mutable backing list to callers.
			get;
		}

		/// <summary>
		/// Gets the list item based on the name.
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		IListItem this[string name]
		{
			// Looks an item up by its display name. What happens on a missing name or a duplicate
			// name depends on the implementation.
			get;
		}
	
		/// <summary>
		/// Gets the list item based on an item id.
		/// </summary>
		/// <param name="itemId"></param>
		/// <returns></returns>
		IListItem this[int itemId]
		{
			// Looks an item up by ItemId. This overload and the string one are chosen by the
			// argument type.
			get;
		}
	}

	/// <summary>
	/// The actual item in the list.
	/// </summary>
	public interface IListItem : IPacketEncode, System.IComparable<IListItem>
	{
		/// <summary>
		/// The ID of this item.
		/// </summary>
		int ItemId
		{
			// ItemId is the key that the int indexer looks up.
			get;
		}

		/// <summary>
		/// The name of this item.
		/// </summary>
		string Name
		{
			get;
		}

		/// <summary>
		/// An External Reference contained in a field this object.
		/// </summary>
		string ExternalRef
		{
			get;
		}

		/// <summary>
		/// The hash code for this object so as to determine uniqueness in a collection.
		/// </summary>
		int UniqueKey
		{
			// UniqueKey is the value used for uniqueness in a collection. ItemId on its own is not
			// necessarily unique.
			get;
		}
	}
}
