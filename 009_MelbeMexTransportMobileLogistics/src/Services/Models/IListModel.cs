using System.Collections.Generic;
using MelbeMex.Sys;
using MelbeMex.Sys.Threading;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    /// <summary>
    /// Called once the asked-for list has arrived.
    /// </summary>
    public delegate void ListDownloaded(IList list);
    /// <summary>
    /// Each handler sets isBeingUsed to true if it still uses the list; because the flag is passed
    /// by ref, handlers share one answer.
    /// </summary>
    public delegate void IsListBeingUsed(ListId listId, ref bool isBeingUsed);

    public interface IListModel : IModel
    {
        /// <summary>
        /// May return before the list is downloaded; the method callback is called when it arrives.
        /// </summary>
        IList GetList(ListId listId, ListDownloaded method);
        IList GetPreTripList(ListId listId, ListDownloaded ListDownloaded);
        /// <summary>
        /// Gives only what is held locally and never starts a download.
        /// </summary>
        IList GetListNoDownload(ListId listId);
        /// <summary>
        /// Adds lists that were already received, without downloading them.
        /// </summary>
        void AddLists(List<IList> lists);
        event IsListBeingUsed CheckListBeingUsed;

        /// <summary>
        /// Re-check all of the lists of a specified type if they are being used
        /// To flag them as such
        /// </summary>
        /// <param name="listType">Type of list, e.g. SEQUENCE_FILE, DIVISION_FILE</param>
        void ReCheckListsOfType(ListTypes listType);
        
    }
}
