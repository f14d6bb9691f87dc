/*
 * Shows the phone view model's combined phone book in a list filtered by the search box. The
 * filter matches any entry whose name contains the search text, ignoring case. Every text change
 * refilters the list and shows or hides the clear link. Choosing an entry stores a new PhoneItem
 * built from it as the view model's PhoneNumber, then navigates back. The Edit button appears only
 * when free dialling is allowed; otherwise the button bar is hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelbeMex.Transport.Mobile.Logistics.Adapters;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Fragments.Phone;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using Android.Widget;
using Android.OS;
using Android.Views;
using Android.App;
using Android.Text;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
	public class PhoneBookFragment : Fragment
	{
		private BaseActivity _activity;

		/// <summary>
		/// The list the adapter is currently showing, so click positions index into it rather than
		/// into the full phone book.
		/// </summary>
		private List<IListItem> _phoneBook;

		private ListView _lvPhoneBook;
		private TextView _etSearch;
		private TextView _tvClearSearch;

		/// <summary>
		/// Static, so these are resolved once for the type and shared by every instance.
		/// </summary>
		private static readonly PhoneViewModel _phoneViewModel = ServiceContainer.Resolve<PhoneViewModel>();
		private static readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();

		public override void OnAttach(Activity activity)
		{
			base.OnAttach(activity);
     
			this._activity = activity as BaseActivity;
		}
		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
    	{
			return inflater.Inflate (Resource.Layout.PhoneBookFragmentLayout, container, false);
		}

		public override void OnViewCreated (Android.Views.View view, Android.OS.Bundle savedInstanceState)
		{
			var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
			
			_etSearch = View.FindViewById<TextView>(Resource.Id.etSearch);
			_tvClearSearch = View.FindViewById<TextView>(Resource.Id.tvClearSearch);
			
			_lvPhoneBook = View.FindViewById<ListView>(Resource.Id.lvPhoneBook);
			
			_activity.RunOnUiThread(() =>
				{
					_activity.SetTitleTypeface(tvTitle);
					_activity.SetGeneralTypeface(_etSearch);
					_activity.SetGeneralTypeface(_tvClearSearch);
				});
			
			// If the search box already holds text, the clear link is shown.
			if (_etSearch.Text != "")
			{
				_tvClearSearch.Visibility = ViewStates.Visible;
			}

			DisplayFilteredPhoneBook();
			
			_lvPhoneBook.ItemClick += PhoneBook_ItemClick;
			
			_etSearch.TextChanged += Search_TextChanged;
			_tvClearSearch.Click += ClearSearch_Click;
		}
		
		public override void OnResume()
		{
			base.OnResume();

			if (_phoneViewModel.AllowFreeDial)
			{
				_buttonsViewModel.RefreshUI(() =>
					{
						_buttonsViewModel.ClearButtons();
	
						_buttonsViewModel.AddButton("Edit", Resource.Drawable.edit, Edit_Click);
	
					});
			}
			else
			{
				// Without free dialling there is no Edit action, so the whole button bar is
				// hidden.
				_buttonsViewModel.ButtonsVisible = false;
			}
		}
		
		private void Edit_Click(object sender, EventArgs e)
		{
			_phoneViewModel.InitialiseEditPhonebook();
			this.ReplaceContentFragment(new EditPhonebookFragment(), "EditDriverPhonebook");
		}
		
		private void ClearSearch_Click(object sender, EventArgs e)
		{
			// Setting the text raises TextChanged, which hides the clear link and reloads the full
			// list.
			_etSearch.Text = "";
		}
		
		private void Search_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (_etSearch.Text == "")
			{
				_tvClearSearch.Visibility = ViewStates.Invisible;
			}
			else
			{
				_tvClearSearch.Visibility = ViewStates.Visible;
			}
			
			DisplayFilteredPhoneBook();
		}
		
		private void PhoneBook_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			// The view model is cleared first. It then gets a new PhoneItem copied field by field
			// from the chosen entry, and the keyboard is hidden before navigating back.
			_phoneViewModel.Clear();
			var item = _phoneBook[e.Position] as PhoneItem;
			_phoneViewModel.PhoneNumber = new PhoneItem(item.ItemId, item.Name, item.PhoneNumber);
			_activity.HideKeyboard(_etSearch);
			_activity.OnBackPressed();
		}

		private void DisplayFilteredPhoneBook()
		{	
			// An empty search shows the combined phone book itself. Otherwise, for example, "jo"
			// matches both "John" and "Major Jones".
			if (_etSearch.Text == "")
			{
				_phoneBook = _phoneViewModel.CombinedPhoneBook;
			}
			else
			{
				try
				{
					_phoneBook = _phoneViewModel.CombinedPhoneBook.Where(ph => ph.Name.ToLower().Contains(_etSearch.Text.ToLower())).ToList();
				}
				catch
				{
					// Any exception while filtering, such as from an entry with no name, leaves an
					// empty list rather than failing.
					_phoneBook = new List<IListItem>();
				}
			}
			
			// A new adapter over the current list replaces the old one on the UI thread.
			_activity.RunOnUiThread(() => _lvPhoneBook.Adapter = new PhoneBookAdapter(_activity, Resource.Layout.PhoneBookItemLayout, _phoneBook));
		}
	}

}
