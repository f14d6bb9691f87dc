/*
 * Ties a job to its product lists, keyed by ListId, with a lookup by id and an event raised with
 * the job when its item list updates.
 */
using System.Collections.Generic;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    public delegate void UpdateList(IProductJob job);

    public interface IProductJob
    {
        event UpdateList OnItemListUpdated;

        Dictionary<ListId, IList> Lists { get; }
        ListId ProductListId { get; }

        IJob Job { get; }

        IList GetProductList(ListId listId);
    }
}
