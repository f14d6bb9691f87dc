/*
 * Lists the phone view model's missed calls and offers a Delete All button. While resumed, it
 * listens to the view model's PropertyChanged and replaces the list adapter whenever
 * "MissedCallChanged" is raised. The handler is added in OnResume and removed in OnPause, so each
 * subscription is paired with a removal. Tapping a row marks that call as not new.
 */
using System;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Adapters;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using Android.Widget;
using Android.OS;
using Android.Views;
using Android.App;
using MelbeMex.Transport.Mobile.Logistics.Activities;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
	internal class MissedCallsFragment : Fragment
	{
		private BaseActivity _activity;

		private ListView _lvMissedCalls;

		private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
		private readonly PhoneViewModel _phoneViewModel = ServiceContainer.Resolve<PhoneViewModel>();

		public override void OnAttach(Activity activity)
		{
			base.OnAttach(activity);
     
			this._activity = activity as BaseActivity;
		}
		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
    	{
			return inflater.Inflate (Resource.Layout.MissedCallsFragmentLayout, container, false);
		}

		public override void OnViewCreated (Android.Views.View view, Android.OS.Bundle savedInstanceState)
		{
			var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
			
			_lvMissedCalls = View.FindViewById<ListView>(Resource.Id.lvMissedCalls);
			
			_activity.RunOnUiThread(() =>
				{
					_activity.SetTitleTypeface(tvTitle);
				});

			// The first adapter is built here, before OnResume starts listening for changes.
			UpdateAdapter();
			
			_lvMissedCalls.ItemClick += MissedCalls_ItemClick;
		}

		public override void OnResume()
		{
			base.OnResume();

			_phoneViewModel.PropertyChanged += PhoneViewModelPropertyChanged;

			_buttonsViewModel.RefreshUI(() => {
				
				_buttonsViewModel.ClearButtons();

				_buttonsViewModel.AddButton("Delete All", Resource.Drawable.delete, DeleteAllButton_Click);

			});

		}

		public override void OnPause()
		{
			base.OnPause();

			_phoneViewModel.PropertyChanged -= PhoneViewModelPropertyChanged;
		}

		private void PhoneViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if( e.PropertyName == "MissedCallChanged")
			{
				UpdateAdapter();
			}
		}

		private void DeleteAllButton_Click(object sender, System.EventArgs e)
		{	
			// The confirmation is asked only when at least one missed call exists.
			if (_phoneViewModel.MissedCalls.Count > 0)
			{
				_phoneViewModel.AskSingleQuestion (PhoneViewModel.PhoneQuestions.ConfirmDeleteMissedCalls);
				_activity.ReplaceContentFragment (new QuestionFragment (), "Question");
			}
		}

		private void MissedCalls_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			// The click position indexes MissedCalls directly, because the adapter is built over
			// the same view model.
			_phoneViewModel.SetMissedCallToNotNew(_phoneViewModel.MissedCalls[e.Position]);
		}

		private void UpdateAdapter()
		{
			// A fresh adapter is created on each change, assigned on the UI thread because
			// property changes can be raised from elsewhere.
			this._activity.RunOnUiThread (() => _lvMissedCalls.Adapter = new MissedCallsAdapter(_activity, Resource.Layout.MissedCallsItemLayout, _phoneViewModel ));
		}

	}
		

}
