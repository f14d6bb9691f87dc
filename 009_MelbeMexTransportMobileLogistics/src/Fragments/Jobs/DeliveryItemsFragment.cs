/*
 * Lists the pickup or delivery items held by DeliveryItemsViewModel, one row per item. From this
 * list the driver can edit an item's actual quantity or add a new item, and both are done by
 * asking a question in a QuestionFragment that replaces this fragment. Each row's edit icon
 * carries its item in a Holder tag, so the shared click handler can tell which item was tapped.
 * While resumed, the fragment listens to both view models: a new item rebuilds the adapter, and a
 * deleted or reloaded job pops back to the "Jobs" back stack entry. OnPause removes both
 * subscriptions.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.Adapters;
using Android.Views.InputMethods;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
	public class DeliveryItemsFragment : GenericListFragment<DeliveryItemsViewModel.DeliveryItem>
	{
		// Logger
		private ILog _log = LogManager.GetLogger(typeof(DeliveryItemsFragment));

		// ViewModels 
		protected readonly DeliveryItemsViewModel _viewModel = ServiceContainer.Resolve<DeliveryItemsViewModel>();
		protected readonly JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();

		private MelbeMex.Transport.Mobile.Logistics.ViewModels.ButtonsViewModel.Button _addButton = null;
		private MelbeMex.Transport.Mobile.Logistics.ViewModels.ButtonsViewModel.Button _cancelButton = null;

		/// <summary>
		/// Both buttons are built once here and reused each time InitialiseButtons rebuilds the
		/// bar. Cancel simply pops this fragment off the back stack.
		/// </summary>
		public DeliveryItemsFragment()
		{
			_addButton = new MelbeMex.Transport.Mobile.Logistics.ViewModels.ButtonsViewModel.Button("Add", Resource.Drawable.plus, (sender, e) =>
				{
					AddButtonClick();
				});


			_cancelButton = new MelbeMex.Transport.Mobile.Logistics.ViewModels.ButtonsViewModel.Button("Cancel", Resource.Drawable.cancel, (sender, e) =>
			{
				FragmentManager.PopBackStack();
			});
		}

		protected override void InitialiseButtons()
		{
			// The bar is cleared first so repeated calls do not stack buttons. Add appears only
			// when actuals are editable (ShowActuals is Yes), and Cancel is always present.
			_buttonsViewModel.RefreshUI(() =>
			{
				// Remove existing buttons
				_buttonsViewModel.ClearButtons();

				if (_viewModel.ShowActuals == ShowActualsEnum.Yes)
				{
					_buttonsViewModel.AddButton(_addButton);
				}


				_buttonsViewModel.AddButton(_cancelButton);
			});

		}


		/// <summary>
		/// Subscriptions made here are removed again in OnPause, so the handlers run only while
		/// this fragment is resumed.
		/// </summary>
		public override void OnResume()
		{
			// Register for that job changes
			_jobsViewModel.PropertyChanged += JobsViewModelOnPropertyChanged;

			// Listen for updates
			_viewModel.PropertyChanged += ItemsViewModelOnPropertyChanged;

			base.OnResume();

			// If we have a question we need to ask then replace the fragment with the 
			// question fragment
			if (_viewModel.QuestionToAsk != DeliveryItemsViewModel.DeliveryItemQuestions.None)
			{
				// A pending question takes over at once: the question is registered and the list
				// is replaced by QuestionFragment, so the title is set only when no question is
				// pending.
				_viewModel.AskSingleQuestion(_viewModel.QuestionToAsk);
				Activity.ReplaceContentFragment(new QuestionFragment(), "Question");
			}
			else
			{
				if (_viewModel.IsPickup == true)
				{
					_tvTitle.Text = "PICKUP  ITEMS";
				}
				else
				{
					_tvTitle.Text = "DELIVERY  ITEMS";
				}
			}
		}

		protected override int ListViewItemResourceID
		{
			get { return Resource.Layout.DeliveryItemLayout; }
		}

		protected override IList<DeliveryItemsViewModel.DeliveryItem> ListViewItems
		{

			get { return _viewModel.Items; }
		}

		protected override String Title
		{
			get
			{
				return "Pickup Items";
			}
		}

		/// <summary>
		/// Every item view gets the same Edit_Click handler. The item it refers to is found through
		/// the ivEdit tag that UpdateItemViewValue sets.
		/// </summary>
		protected override void InitialiseItemView(View view)
		{
			// Sets the typeface to the settings we have for the app
			BaseActivity.SetGeneralTypeface(view);

			view.FindViewById<ImageView>(Resource.Id.ivEdit).Click += Edit_Click;
		}

		/// <summary>
		/// The optional arguments default to the item layout and to _viewModel.Items. Failures are
		/// logged and not rethrown.
		/// </summary>
		protected override void InitialiseAdapter(int? resourcdID = null, IList<DeliveryItemsViewModel.DeliveryItem> items = null)
		{
			try
			{
				_adapter = new GenericArrayAdapter<DeliveryItemsViewModel.DeliveryItem>(BaseActivity, resourcdID ?? ListViewItemResourceID, items ?? ListViewItems);
				// Rows are produced through Adapter_GetView rather than the adapter's own view
				// creation.
				_adapter.GetViewHandler = this.Adapter_GetView;
				_listView.Adapter = _adapter;
			}
			catch (Exception ex)
			{
				_log.Error(ex);
			}
		}

		protected override void UpdateItemViewValue(DeliveryItemsViewModel.DeliveryItem item, View view)
		{
			view.Tag = new Holder<DeliveryItemsViewModel.DeliveryItem>(item);

			// Update the edit icon
			ImageView ivEdit = view.FindViewById<ImageView>(Resource.Id.ivEdit);

			// Update the title
			TextView tvDeliveryItemTitle = view.FindViewById<TextView>(Resource.Id.deliveryItemTitle);

			// Update the ref number
			TextView tvDeliveryItemRef = view.FindViewById<TextView>(Resource.Id.deliveryItemRef);

			// Update the notes
			TextView tvDeliveryItemNotes = view.FindViewById<TextView>(Resource.Id.deliveryItemNotes);

			// Update the actual
			TextView tvDeliveryItemActual = view.FindViewById<TextView>(Resource.Id.deliveryItemActual);

			

			// In No mode the actual count is removed from the layout and the edit icon is hidden.
			// In ReadOnly mode only the icon is hidden. In Yes mode both keep whatever visibility
			// the view already has.
			if (_viewModel.ShowActuals == ShowActualsEnum.No)
			{
				tvDeliveryItemActual.Visibility = ViewStates.Gone;
				ivEdit.Visibility = ViewStates.Invisible;
			}
			else if (_viewModel.ShowActuals == ShowActualsEnum.ReadOnly)
			{
				ivEdit.Visibility = ViewStates.Invisible;
			}

			ivEdit.Tag = new Holder<DeliveryItemsViewModel.DeliveryItem>(item);

			tvDeliveryItemTitle.Text = item.FirstLine;

			tvDeliveryItemRef.Text = item.SecondLine;

			tvDeliveryItemNotes.Text = item.Notes;

			// For example, an ActualCount of 5 shows "Actual Quantity:  5".
			tvDeliveryItemActual.Text = "Actual Quantity:  " + item.ActualCount;

			// A row is normally two list-item heights tall. When both the reference and the notes
			// are empty, those lines are removed and the row shrinks to 1.3 heights, truncated to
			// an int. With a ListItemHeight of 50 that is 100 normally, or 65 when shrunk.
			int height = BaseActivity.ViewModelMain.ListItemHeight * 2;

			if (tvDeliveryItemRef.Text == string.Empty && tvDeliveryItemNotes.Text == string.Empty)
			{
				height = (int)(BaseActivity.ViewModelMain.ListItemHeight * 1.3);
				tvDeliveryItemRef.Visibility = ViewStates.Gone;
				tvDeliveryItemNotes.Visibility = ViewStates.Gone;
			}
			else
			{
				tvDeliveryItemRef.Visibility = ViewStates.Visible;
				tvDeliveryItemNotes.Visibility = ViewStates.Visible;
			}

			view.LayoutParameters = new AbsListView.LayoutParams(
				AbsListView.LayoutParams.MatchParent, height);
		}

		/// <summary>
		/// Tapping a row does nothing; quantities are edited only through the edit icon.
		/// </summary>
		protected override void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
		}

		public override void OnPause()
		{
			base.OnPause();

			// Register for that job changes
			_jobsViewModel.PropertyChanged -= JobsViewModelOnPropertyChanged;

			// Listen for updates
			_viewModel.PropertyChanged -= ItemsViewModelOnPropertyChanged;
		}


		/// <summary>
		/// SelectedDeliveryItem must be set before AskSingleQuestion so the quantity question
		/// applies to the tapped item.
		/// </summary>
		private void Edit_Click(object sender, EventArgs e)
		{
			ImageView icon = sender as ImageView;

			_viewModel.SelectedDeliveryItem = ((Holder<DeliveryItemsViewModel.DeliveryItem>)icon.Tag).Value;
			_viewModel.AskSingleQuestion(DeliveryItemsViewModel.DeliveryItemQuestions.DeliveryItemQuantity);
			Activity.ReplaceContentFragment(new QuestionFragment(), "Question");
		}

		public void AddButtonClick()
		{
			// When AnyDeliveryPickupItems reports nothing left to add, the driver gets a message
			// and no question is asked.
			if (_viewModel.AnyDeliveryPickupItems() == true)
			{
				_viewModel.AskSingleQuestion(DeliveryItemsViewModel.DeliveryItemQuestions.AddNewDeliveryItem);
				Activity.ReplaceContentFragment(new QuestionFragment(), "Question");
			}
			else
			{
				BaseActivity.Message("NO ITEMS", "All item types already picked up");
			}
		}

		private void JobsViewModelOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
		{
			// Both a deleted job and a reloaded job pop back to the "Jobs" entry. Flags of 0 keep
			// that entry on the stack and remove everything above it.
			if (propertyChangedEventArgs.PropertyName == "JobDeleted")
			{
				FragmentManager.PopBackStack("Jobs", (PopBackStackFlags)0);
			}
			else if (propertyChangedEventArgs.PropertyName == "JobReloaded")
			{
				FragmentManager.PopBackStack("Jobs", (PopBackStackFlags)0);
			}
		}

		private void ItemsViewModelOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
		{
			// Rebuilding the adapter from _viewModel.Items makes the newly added item appear.
			if (propertyChangedEventArgs.PropertyName == "NewItemAdded")
			{
				InitialiseAdapter();
			}
		}
	}
}
