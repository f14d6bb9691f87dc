/*
 * Holds the product lists that a product job refers to, and copies loaded quantities onto the
 * delivery leg when a load leg completes. GetLists walks the product leg actions and registers
 * each list id once through AddItemList. AddItemList asks FindList for the list and passes
 * ListAdded as the callback, and a later callback replaces the stored entry and raises
 * OnItemListUpdated. LegStatusChanged builds any missing completed actions, copies the quantities,
 * then passes the leg to the base handler.
 */
using System.Collections.Generic;
using System.Linq;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Common;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs
{
	public class ShellConcreteJob : ShellJob, IProductJob
	{
		// private members
		private Dictionary<ListId, IList> _itemsLists;
		// events
		public event UpdateList OnItemListUpdated;

		#region IProductJob
		Dictionary<ListId, IList> IProductJob.Lists
		{
			get { return _itemsLists; }
		}

		ListId IProductJob.ProductListId
		{
			// Reads the list stored under the first key the dictionary enumerates, so First throws
			// when no list has been registered.
			get { return _itemsLists[_itemsLists.Keys.First()].Id; }
		}

		IList IProductJob.GetProductList(ListId listId)
		{
			return _itemsLists[listId];
		}
		#endregion

		public ShellConcreteJob()
		{
			_itemsLists = new Dictionary<ListId, IList>();
		}

		public ShellConcreteJob(IJob job)
			: base(job)
		{
			_itemsLists = new Dictionary<ListId, IList>();
		}

		private void AddItemList(ListId id)
		{
			// Ids of zero or below are skipped, and so are ids already held, so many products on
			// one list and version add a single entry.
			if (id.Id > 0 && !_itemsLists.ContainsKey(id))
			{
				var list = FindList(id, ListAdded);
				_itemsLists.Add(id, list);
			}
		}

		private void ListAdded(IList list)
		{
			// Callbacks for lists that AddItemList never registered are ignored.
			if (_itemsLists.ContainsKey(list.Id))
			{
				_itemsLists[list.Id] = list;
				if (OnItemListUpdated != null)
					OnItemListUpdated(this);
			}
		}

		protected override void LegStatusChanged(ILeg leg)
		{
			if (leg.Status == LegStatus.Completed)
			{
				if (leg.CompletedActions.Count == 0)
					CreateCompleteActions(leg);
				foreach (ICompetedAction completedAction in leg.CompletedActions)
				{
					if (completedAction.LegActionType == LegActionTypes.LoadProducts)
					{
						if (leg.CompletedActions.Count == 0)
							CreateCompleteActions(leg);
						// The leg at index 1 is the delivery leg whichever leg completed, and
						// deliverAction is set only when that leg had no completed actions yet.
						ILeg nextLeg = Job[1];
						ProductsCompletedLegAction deliverAction = null;
						if (nextLeg.CompletedActions.Count == 0)
						{
							CreateCompleteActions(nextLeg);
							foreach (ICompetedAction nextAction in nextLeg.CompletedActions)
							{
								if (nextAction.LegActionType == LegActionTypes.DeliverProducts)
									deliverAction = nextAction as ProductsCompletedLegAction;
							}
						}
						// Copy the loaded quantities onto the delivery leg
						if (deliverAction != null)
						{
							var loadAction = completedAction as ProductsCompletedLegAction;
							var index = 0;
							// Counts are copied by position. With 3 loaded and 2 delivery
							// products, both delivery counts are overwritten and the third loaded
							// product is appended below. With 2 loaded and 4 delivery products,
							// the last two keep their counts.
							foreach (Product product in deliverAction.Products)
							{
								if (index >= loadAction.Products.Count)
									break;
								product.Count = loadAction.Products[index].Count;
								index++;
							}
							for (var i = index; i < loadAction.Products.Count; i++)
							{
								var loadedProduct = loadAction.Products[i];
								var product = new Product();
								product.Count = loadedProduct.Count;
								product.ProductListId = loadedProduct.ProductListId;
								product.ProductId = loadedProduct.ProductId;
								product.ProductListVersion = loadedProduct.ProductListVersion;
								deliverAction.Products.Add(product);
							}
						}
					}
					else if (completedAction.LegActionType == LegActionTypes.DeliverProducts && leg.CompletedActions.Count == 0)
					{
						CreateCompleteActions(leg);
					}
				}
			}
			base.LegStatusChanged(leg);
		}

		public override void GetLists()
		{
			foreach (ILeg leg in Job)
			{
				foreach (ILegAction action in leg)
				{
					var productAction = action as ProductLegAction;
					if (productAction != null)
					{
						foreach (Product product in productAction.Products)
						{
							AddItemList(new ListId(product.ProductListId, product.ProductListVersion));
						}
					}
				}
			}
		}
	}
}
