/*
 * An edit screen for one profile credential, a key and a password, backed by
 * ProfileCredentialsViewModel. A null SelectedProfileCredential means a new entry: the fields
 * start blank and only Save is offered. Otherwise the fields are filled from the selection and
 * Delete is added. Save builds a new ProfileCredential, awaits the view model's save and reports
 * Result.Ok to the caller. Delete asks a confirmation question through a QuestionFragment, and a
 * "Y" answer also returns Result.Ok. Event subscriptions exist only between OnResume and OnPause.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Fragments;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.Activities
{
	[Activity (LaunchMode=Android.Content.PM.LaunchMode.SingleTop)]
	public class ProfileCredentialDetailsActivity : BaseActivity
	{
		#region Fields
		private LinearLayout _layContent;
    private EditText _username;
    private EditText _password;
				
		/// <summary>
		/// Both view models are resolved when the activity object is constructed, before OnCreate
		/// runs.
		/// </summary>
		private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
    private readonly ProfileCredentialsViewModel _profileCredentialsViewModel = ServiceContainer.Resolve<ProfileCredentialsViewModel>();
		#endregion

		protected override void OnCreate(Bundle bundle)
		{
      // A window feature must be requested before any content view is set, so this comes ahead of
      // base.OnCreate and SetMainContentLayout.
      RequestWindowFeature(WindowFeatures.IndeterminateProgress); 
			base.OnCreate(bundle);
			// The spinner starts hidden; UpdateBusyState sets its real state in OnResume.
			SetProgressBarIndeterminateVisibility(false);

			SetMainContentLayout(Resource.Layout.ProfileCredentialDetailsLayout);
			var tvTitle = FindViewById<TextView>(Resource.Id.tvTitle);
			RunOnUiThread(() => SetTitleTypeface(tvTitle));

			_layContent = FindViewById<LinearLayout>(Resource.Id.layContents);
      _username = FindViewById<EditText>(Resource.Id.profileCredentialDetailsUsername);
      _password = FindViewById<EditText>(Resource.Id.profileCredentialDetailsPassword);
			// The button bar is rebuilt for this screen: Save always, and Delete only when an
			// existing credential is being edited.
			_buttonsViewModel.RefreshUI(() => 
				{
					_buttonsViewModel.ClearButtons();
					_buttonsViewModel.AddButton("Save", Resource.Drawable.save, (sender, e) => SaveProfileCredential());
					if (_profileCredentialsViewModel.SelectedProfileCredential != null)
					  _buttonsViewModel.AddButton("Delete", Resource.Drawable.delete, DeleteButton_Click);
    }); 

      // A null selection is how the list screen's Add button asks for a new credential.
      if (_profileCredentialsViewModel.SelectedProfileCredential == null)
      {
        _username.Text = string.Empty;
        _password.Text = string.Empty;
      }
      else
      {
        _username.Text = _profileCredentialsViewModel.SelectedProfileCredential.Key;
        _password.Text = _profileCredentialsViewModel.SelectedProfileCredential.Password;
      }
		}

		protected override void OnResume()
		{
			base.OnResume();
			// The handlers are attached here and removed in OnPause, so a paused screen neither
			// shows busy changes nor reacts to question answers.
			_profileCredentialsViewModel.IsBusyChanged += ViewModelOnIsBusyChanged;
      _profileCredentialsViewModel.OnQuestionAnswered += ProfilesViewModel_OnQuestionAnswered;
			// Busy changes raised while the screen was paused were not received, so the spinner is
			// synced to the current state.
			UpdateBusyState();
			RunOnUiThread(() => SetTypefaceToSettings(_layContent));
		}

		protected override void OnPause()
		{
			base.OnPause();
			_profileCredentialsViewModel.IsBusyChanged -= ViewModelOnIsBusyChanged;
      _profileCredentialsViewModel.OnQuestionAnswered -= ProfilesViewModel_OnQuestionAnswered;
		}

		#region Action Bar

		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			MenuInflater.Inflate(Resource.Menu.MenuStandard, menu);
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
    
		#region Event Handlers
		private void DeleteButton_Click(object sender, System.EventArgs e)
		{
			// The question is registered first so the fragment has something to show; the answer
			// comes back through OnQuestionAnswered.
			_profileCredentialsViewModel.AskSingleQuestion(ProfileCredentialsViewModel.ProfileCredentialsQuestions.ConfirmDeleteCredential);
			ReplaceContentFragment(new QuestionFragment(), "Question");
		}

		/// <summary>
		/// Only a "Y" to the delete confirmation closes the screen; other answers leave it open. No
		/// deletion happens here; the caller only receives Result.Ok.
		/// </summary>
		private void ProfilesViewModel_OnQuestionAnswered(ProfileCredentialsViewModel.ProfileCredentialsQuestions question, string answer)
		{
			if (question == ProfileCredentialsViewModel.ProfileCredentialsQuestions.ConfirmDeleteCredential && answer == "Y")
			{
				var resultIntent = new Intent();

				SetResult(Result.Ok, resultIntent);
				Finish();
			}
		}
		#endregion

    #region ViewModel Event Handlers
    private void ViewModelOnIsBusyChanged (object sender, System.EventArgs eventArgs)
    {
      UpdateBusyState();
    }

    private void UpdateBusyState()
    {
      if (_profileCredentialsViewModel.IsBusy)
        SetProgressBarIndeterminateVisibility(true);
      else
        SetProgressBarIndeterminateVisibility(false);
    }

    #endregion ViewModel Event Handlers

    /// <summary>
    /// Returns Result.Ok to ProfileCredentialsActivity, which then refreshes its list and closes
    /// with Ok as well.
    /// </summary>
    private void ProfileCredentialSaved()
    {
      var resultIntent = new Intent();

      SetResult(Result.Ok, resultIntent);
      Finish();
    }

    /// <summary>
    /// This is async void because it runs as a button callback; every save failure is caught here,
    /// so no exception escapes to the UI loop.
    /// </summary>
    private async void SaveProfileCredential()
    {
      // A fresh object is built even when editing, so the selected instance is replaced only after
      // a successful save, never changed in place.
      var profileCredential = new ProfileCredential();
      profileCredential.Key = _username.Text;
      profileCredential.Password = _password.Text;

      // Waits for the save without blocking the UI thread; the screen stays open if the save fails.
      try
      {
        await _profileCredentialsViewModel.SaveProfileCredentialAsync(profileCredential);
      }
      catch (System.Exception)
      {
        Message("Profile Credential", "Save failed");
        return;
      }
      // Reached only on success; on failure a message is shown and the screen stays open with the
      // typed values.
      _profileCredentialsViewModel.SelectedProfileCredential = profileCredential;

      ProfileCredentialSaved();
    }
	}
}
