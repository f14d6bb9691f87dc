using System.Collections.Generic;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.Mobile.Logistics.Utilities
{
    public static class ListExtensions
    {
        /// <summary>
        /// The item of the given id in the list of the given id; null when either is missing.
        /// </summary>
        public static IListItem FindItemDefinition(this Dictionary<ListId, IList> lists, ListId listId, int itemId)
        {
            IList list;
            if (lists == null || listId == null || !lists.TryGetValue(listId, out list) || list == null)
            {
                return null;
            }
            foreach (IListItem item in list)
            {
                if (item.ItemId == itemId)
                {
                    return item;
                }
            }
            return null;
        }
    }
}
