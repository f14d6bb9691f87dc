/*
 * Builds the rows of a product list for a job leg by pairing each planned product with its
 * recorded actual product, and lets new actual products be added. Intialise must run first: it
 * stores the leg actions and resolves the shared JobsViewModel, which every ProductCell
 * constructor reads to look up its item definition. Cells hold the actual Product objects from the
 * completed action, so edits to a row change that action's list directly.
 */
using System;
using System.Collections.Generic;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Common;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
  public class ProductsViewModel : ViewModelBase
  {
    /// <summary>
    /// One display row; the dispatch product is null for rows that exist only as actuals, while the
    /// actual product is expected to be present.
    /// </summary>
    public class ProductCell
    {
      private readonly Product _dispatchItem;
      private readonly Product _actualItem;
      private readonly IListItem _itemDefinition;

      public float Count
      {
        // Planned count; a row with no dispatch product shows 0.
        get { return _dispatchItem != null ? _dispatchItem.Count : 0; }
      }

      public float ActualCount
      {
        get { return _actualItem != null ? _actualItem.Count : 0; }
        set
        {
          // Writes straight into the completed action's Product, so the setter assumes the row has
          // an actual item.
          _actualItem.Count = value;
          ServiceContainer.Resolve<ProductsViewModel>().UpdateTotalWeight();
        }
      }

      public string FirstLine
      {
        get
        {
          const string unknowDesc = "Unknown";

          string itemDesc = unknowDesc;
          if (_itemDefinition != null)
            itemDesc = _itemDefinition.Name;

          // For example, a dispatch count of 4 with no definition found renders "4 Unknown".
          return String.Format("{0} {1}", Count, itemDesc);
        }
      }

      public string SecondLine
      {
        get
        {
          if (_dispatchItem != null)
          {
            // Reference and dimensions are combined when both are set; otherwise whichever one
            // exists is shown alone.
            if (!String.IsNullOrEmpty(_dispatchItem.ExternalReference) && !String.IsNullOrEmpty(_dispatchItem.Dimensions))
              return String.Format("Ref: {0}, Dimensions: {1}",
                                   _dispatchItem.ExternalReference, _dispatchItem.Dimensions);
            if (!String.IsNullOrEmpty(_dispatchItem.ExternalReference))
              return String.Format("Ref: {0}", _dispatchItem.ExternalReference);
            if (!String.IsNullOrEmpty(_dispatchItem.Dimensions))
              return String.Format("Dimensions: {0}", _dispatchItem.Dimensions);
          }
          return string.Empty;
        }
      }

      public string Notes
      {
        get
        {
          if (_dispatchItem != null && !string.IsNullOrEmpty(_dispatchItem.Notes))
            return String.Format("Notes - {0}", _dispatchItem.Notes);
          return string.Empty;
        }
      }

      public ProductCell(Product originalItem, Product actualItem)
      {
        _dispatchItem = originalItem;
        _actualItem = actualItem;
        _itemDefinition = FindItemDescription();

      }

      /// <summary>
      /// Looks the item up in the selected job's lists by list id, version and product id, using
      /// the dispatch product's keys and falling back to the actual product's when there is no
      /// dispatch item; it relies on _jobsViewModel having been resolved by Intialise.
      /// </summary>
      public IListItem FindItemDescription()
      {
        var jobAction = _jobsViewModel.SelectedJob as IProductJob;
        if (_dispatchItem != null)
          return jobAction.Lists.FindItemDefinition(new ListId(_dispatchItem.ProductListId, _dispatchItem.ProductListVersion), _dispatchItem.ProductId);
        return jobAction.Lists.FindItemDefinition(new ListId(_actualItem.ProductListId, _actualItem.ProductListVersion), _actualItem.ProductId);
      }
    }

    #region Private Members

    private ProductLegAction _currentAction;
    private ProductsCompletedLegAction _completedAction;

    /// <summary>
    /// Static, so it is resolved once and shared by all instances and by the nested ProductCell.
    /// </summary>
    private static JobsViewModel _jobsViewModel;

    #endregion

    #region Properties
    private List<ProductCell> _products;

    public List<ProductCell> Products { get { return _products; } }

    public ShowActualsEnum ShowActuals
    {
      get
      {
        // A completed leg is read-only even if its status is still on site.
        if (_jobsViewModel.SelectedLeg.IsLegComplete)
          return ShowActualsEnum.ReadOnly;
        if (_jobsViewModel.SelectedLeg.Status == LegStatus.OnSite)
          return ShowActualsEnum.Yes;
        return ShowActualsEnum.No;
      }
    }
    #endregion

    #region Constructor
    public ProductsViewModel()
    {
      _products = new List<ProductCell>();
    }
    #endregion
    public void Intialise(ProductLegAction action, ProductsCompletedLegAction completedAction)
    {
      _currentAction = action;
      _completedAction = completedAction;

      if (_jobsViewModel == null)
        _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();

      _products = new List<ProductCell>();

      int i = 0;
      // Pairs by position, so the completed list needs at least as many entries as the dispatch
      // list; with 3 dispatch and 5 completed products, 3 paired rows are made and the remaining 2
      // become rows without a dispatch item.
      foreach (Product originalItem in _currentAction.Products)
      {
        _products.Add(new ProductCell(originalItem, _completedAction.Products[i]));
        i++;
      }
      for (int index = i; index < _completedAction.Products.Count; index++)
      {
        _products.Add(new ProductCell(null, _completedAction.Products[index]));
      }   
    }

    public void AddNewProductCell(ListId listId, IListItem item)
    {
      Product newItem = new Product();
      newItem.Count = 1;
      newItem.ProductId = item.ItemId;
      newItem.ProductListId = listId.Id;
      newItem.ProductListVersion = listId.Version;
      // The item must be a PalletTypeItem, otherwise the cast throws before anything is added.
      newItem.Weight = (float)((PalletTypeItem)item).Weight;

      // Added to both the completed action and the row list, so a later Intialise would rebuild it
      // as a row without a dispatch item.
      _completedAction.Products.Add(newItem);
      _products.Add(new ProductCell(null, newItem));
      OnPropertyChanged("NewItemAdded");
    }

    public void UpdateTotalWeight()
    {
      float totalWeight = 0;
      // Sums count times weight over the actual products; for example, counts 2 and 3 with weights
      // 10 and 5 give 35.
      foreach (var item in _completedAction.Products)
      {
        totalWeight = totalWeight + (item.Count * item.Weight);
      }
    }
  }
}
