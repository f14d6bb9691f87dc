/*
 * Lists the stored profile credentials through a ProfileCredentialAdapter over the view model's
 * ProfileCredentials. Add clears the selection and opens ProfileCredentialDetailsActivity for a
 * result. The adapter is rebuilt whenever the view model raises PropertyChanged or a child screen
 * returns Ok, Canceled or FirstUser. A child's Ok closes this screen with Ok as well, passing the
 * outcome one level up. The busy spinner combines the credentials and jobs view models.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Adapters;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.Activities
{
	[Activity]
  public class ProfileCredentialsActivity : BaseActivity
	{
		private ListView _profileCredentialsListView;
		
		private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
    private readonly ProfileCredentialsViewModel _profileCredentialsViewModel = ServiceContainer.Resolve<ProfileCredentialsViewModel>();

		protected override void OnCreate(Bundle bundle)
		{
      RequestWindowFeature(WindowFeatures.IndeterminateProgress); 
			base.OnCreate(bundle);
			SetProgressBarIndeterminateVisibility(false);

			SetMainContentLayout(Resource.Layout.ProfileCredentialsLayout);
			_profileCredentialsListView = FindViewById<ListView>(Resource.Id.lvProfileCredentials);
			var tvTitle = FindViewById<TextView>(Resource.Id.tvTitle);
			RunOnUiThread(() => SetTitleTypeface(tvTitle));

			_buttonsViewModel.RefreshUI(() => 
				{
					 _buttonsViewModel.ClearButtons();
					 _buttonsViewModel.AddButton("Add", Resource.Drawable.plus, AddButton_Click);
			}); 

			// The adapter holds the collection it was given, so changes are shown by building a
			// new adapter rather than updating this one.
			_profileCredentialsListView.Adapter = new ProfileCredentialAdapter(this, Resource.Layout.ProfileCredentialItemLayout, _profileCredentialsViewModel.ProfileCredentials);
		}

		protected override void OnResume()
		{
			base.OnResume();
			_profileCredentialsViewModel.IsBusyChanged += ViewModelOnIsBusyChanged;
      // Every property change rebuilds the adapter, not only changes to ProfileCredentials.
      _profileCredentialsViewModel.PropertyChanged += ProfileCredentialsViewModelOnPropertyChanged;
			UpdateBusyState();
		}

		protected override void OnPause()
		{
			base.OnPause();
			_profileCredentialsViewModel.IsBusyChanged -= ViewModelOnIsBusyChanged;
      _profileCredentialsViewModel.PropertyChanged -= ProfileCredentialsViewModelOnPropertyChanged;
		}

		#region Action Bar

		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			MenuInflater.Inflate(Resource.Menu.MenuStandard, menu);
			SetStatusIcon();
			return true;
		}

		public override bool OnOptionsItemSelected (IMenuItem item)
		{
			if (item.ItemId == Resource.Id.menuStandardItemAbout)
			{
				var intent = new Intent (this, typeof(AboutActivity));
				StartActivityForResult(intent, 0);

				return true;
			}
			else if (item.ItemId == Android.Resource.Id.Home) 
			{
				OnBackPressed ();
				return true; 
			}
			return base.OnOptionsItemSelected (item);
		}
		#endregion Action Bar
    
  protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);

			// The request code is not checked, so an Ok from any child started here takes the
			// first branch, the About screen included, since it is also started with code 0. Any
			// other result code does nothing.
			switch (resultCode)
			{
        case Result.Ok:
          _profileCredentialsListView.Adapter = new ProfileCredentialAdapter(this, Resource.Layout.ProfileCredentialItemLayout, _profileCredentialsViewModel.ProfileCredentials);

					var resultIntent = new Intent();

					SetResult(Result.Ok, resultIntent);
					Finish();

					break;

				// Cancelled or custom results refresh the list and keep this screen open.
				case Result.FirstUser:
				case Result.Canceled:
					_profileCredentialsListView.Adapter = new ProfileCredentialAdapter(this, Resource.Layout.ProfileCredentialItemLayout, _profileCredentialsViewModel.ProfileCredentials);
					break;
			}
		}

		#region Button EventHandlers
		private void AddButton_Click(object sender, System.EventArgs e)
		{
			var intent = new Intent (this, typeof(ProfileCredentialDetailsActivity));
			// The selection is cleared before launch, so the details screen opens blank and offers
			// only Save.
			_profileCredentialsViewModel.SelectedProfileCredential = null;		
			StartActivityForResult(intent, 0);
		}
		#endregion Button EventHandlers

    private void ViewModelOnIsBusyChanged (object sender, System.EventArgs eventArgs)
    {
      UpdateBusyState();
    }

    private void UpdateBusyState()
    {
      // The spinner shows while either view model is busy. It is re-evaluated only on resume and
      // on the credentials view model's IsBusyChanged, because no jobs busy event is subscribed
      // here.
      if (_profileCredentialsViewModel.IsBusy || _jobsViewModel.IsBusy)
        SetProgressBarIndeterminateVisibility(true);
      else
        SetProgressBarIndeterminateVisibility(false);
    }

    private void ProfileCredentialsViewModelOnPropertyChanged (object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
    {
      // The adapter swap touches a view, so it is marshalled to the UI thread.
      RunOnUiThread(() => _profileCredentialsListView.Adapter = new ProfileCredentialAdapter(this, Resource.Layout.ProfileCredentialItemLayout, _profileCredentialsViewModel.ProfileCredentials));
    }
	}
}
