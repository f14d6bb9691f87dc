/*
 * Lists the selected job's products through a ProductAdapter over ProductsViewModel, and lets the
 * driver add a product picked from the job's product list. The host window pans for the soft
 * keyboard while this fragment is attached and is reset on detach. The adapter is built in OnStart
 * and rebuilt whenever the view model reports NewItemAdded. The Add button is put back on each
 * resume only when ShowActuals is Yes, and the handlers hooked in OnResume are removed in OnPause.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using Android.Widget;
    using log4net;
    using MelbeMex.Transport.Mobile.Logistics.ViewModels;
    using MelbeMex.Transport.Mobile.Logistics.Activities;
    using MelbeMex.Transport.Mobile.Logistics.Dialogs;
    using MelbeMex.Transport.Mobile.Logistics.Services.Models;
    using MelbeMex.Transport.Mobile.Logistics.Utilities;
    using Android.App;
    using Android.OS;
    using Android.Views;
    using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

    public class ProductsFragment : Fragment
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(ProductsFragment));
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();

        protected readonly ProductsViewModel _viewModel
            = ServiceContainer.Resolve<ProductsViewModel>();

        protected readonly JobsViewModel _jobsViewModel
            = ServiceContainer.Resolve<JobsViewModel>();

        private BaseActivity _activity;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.ProductsFragmentLayout, container, false);
        }

        public override void OnAttach(Activity activity)
        {
            _log.Debug("ProductItemsFragment OnAttach");
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
            // AdjustPan pans the window to keep the focused field visible when the soft keyboard
            // opens, instead of resizing it.
            _activity.Window.SetSoftInputMode(Android.Views.SoftInput.AdjustPan);
        }

        public override void OnDetach()
        {
            // The soft input mode is reset while _activity is still set, before base detach.
            _activity.Window.SetSoftInputMode(Android.Views.SoftInput.Unspecified);
            base.OnDetach();
        }

        private ListView _itemsListView;
        private ButtonsViewModel.Button _addButton;

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            _itemsListView = View.FindViewById<ListView>(Resource.Id.productItemsListView);

            var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);

            // The two lists are filled in the same order, so a dialog index maps straight to its
            // list item: selecting index 2 adds originalItems[2]. A null product list gives an
            // empty dialog.
            _addButton = new ButtonsViewModel.Button("Add", Resource.Drawable.plus,
                (sender, e) =>
                {
                    var productNames = new List<string>();
                    var originalItems = new List<IListItem>();
                    var productJob = _jobsViewModel.SelectedJob as IProductJob;
                    var productList = productJob.GetProductList(productJob.ProductListId);
                    if (productList != null)
                    {
                        foreach (IListItem productItem in productList)
                        {
                            productNames.Add(productItem.Name);
                            originalItems.Add(productItem);
                        }
                    }

                    // -1 means no row is preselected; the popup is made non-cancelable after it is
                    // created.
                    var popup = _activity.ListSingleSelect("Add Product", productNames.ToArray(), -1, null);
                    popup.SetRightButtonClick((s, e1, c) =>
                    {
                        var listPopup = s as ListDialog;
                        // A negative index means nothing was chosen, and then no product cell is
                        // added.
                        if (listPopup.SelectedItemIndex >= 0)
                        {
                            _viewModel.AddNewProductCell(productJob.ProductListId, originalItems[listPopup.SelectedItemIndex]);
                        }
                    });
                    popup.Cancelable = false;
                });

            _activity.RunOnUiThread(() => _activity.SetTitleTypeface(tvTitle));

            // This runs before OnResume, whose RefreshUI clears the buttons and then adds Add only
            // when ShowActuals is Yes.
            if (_jobsViewModel.JobsModel.DisableSendMessage)
            {
                _buttonsViewModel.RemoveButton(_addButton);
            }
        }

        public override void OnStart()
        {
            _log.Debug("ProductItemsFragment OnStart");
            base.OnStart();
            // The adapter is rebuilt each time the fragment starts, so returning to this screen
            // shows the current products.
            UpdateItemsAdapter();
        }

        public override void OnResume()
        {
            _log.Debug("ProductItemsFragment OnResume");
            // The handlers are hooked before base.OnResume and removed in OnPause, so new-item and
            // job events only reach this fragment while it is resumed.
            _jobsViewModel.PropertyChanged += JobsViewModelOnPropertyChanged;
            _viewModel.PropertyChanged += ItemsViewModelOnPropertyChanged;
            base.OnResume();

            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                if (_viewModel.ShowActuals == ShowActualsEnum.Yes)
                {
                    _buttonsViewModel.AddButton(_addButton);
                }
            });

        }

        public override void OnPause()
        {
            _log.Debug("ProductItemsFragment OnPause");
            base.OnPause();
            _jobsViewModel.PropertyChanged -= JobsViewModelOnPropertyChanged;
            _viewModel.PropertyChanged -= ItemsViewModelOnPropertyChanged;
        }

        private void UpdateItemsAdapter()
        {
            // The list view is set in OnViewCreated; the check skips the rebuild if it is not set
            // yet. A new adapter replaces the old one on the UI thread, since the PropertyChanged
            // handlers can call this.
            if (_itemsListView != null)
            {
                _activity.RunOnUiThread(() =>
                    _itemsListView.Adapter = new ProductAdapter(_activity, Resource.Layout.ProductLayout, _viewModel));
            }
        }

        private void JobsViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // A deleted or reloaded job pops back to the "Jobs" entry, which stays on the stack
            // because the flag is 0.
            if (propertyChangedEventArgs.PropertyName == "JobDeleted")
            {
                FragmentManager.PopBackStack("Jobs", 0);
            }
            else if (propertyChangedEventArgs.PropertyName == "JobReloaded")
            {
                FragmentManager.PopBackStack("Jobs", 0);
            }
        }

        private void ItemsViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == "NewItemAdded")
            {
                UpdateItemsAdapter();
            }
        }

    }
}
