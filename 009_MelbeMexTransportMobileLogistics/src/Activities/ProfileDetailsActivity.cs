/*
 * Shows one profile, the profiles view model's EditProfile: its title, plus either its unit serial
 * number and id or "UNREGISTERED". The only button is Delete, which asks a confirmation question
 * through a QuestionFragment. A "Y" answer finishes with Result.Ok, and no deletion happens in
 * this screen. The busy spinner follows the jobs view model, not the profiles one, and the event
 * handlers are attached only while the screen is resumed.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Fragments;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.Activities
{
	[Activity (LaunchMode=Android.Content.PM.LaunchMode.SingleTop)]
	public class ProfileDetailsActivity : BaseActivity
	{
		#region Fields
		private LinearLayout _layContent;
		private TextView _unitTitle;
		private TextView _unitDetails;
				
		private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        /// <summary>
        /// The service is resolved through its interface and cast with "as". The registered
        /// implementation must be a ProfilesViewModel; otherwise the field is null and OnCreate
        /// throws a NullReferenceException.
        /// </summary>
        private readonly ProfilesViewModel _profilesViewModel = ServiceContainer.Resolve<IProfilesViewModel>() as ProfilesViewModel;
		#endregion

		protected override void OnCreate(Bundle bundle)
		{
			RequestWindowFeature(WindowFeatures.IndeterminateProgress); 
			base.OnCreate(bundle);
			SetProgressBarIndeterminateVisibility(false);

			SetMainContentLayout(Resource.Layout.ProfileDetailsLayout);
			var tvTitle = FindViewById<TextView>(Resource.Id.tvTitle);
			RunOnUiThread(() => SetTitleTypeface(tvTitle));

			_layContent = FindViewById<LinearLayout>(Resource.Id.layContents);
			_unitTitle = FindViewById<TextView>(Resource.Id.profileDetailsItemTitle);
			_unitDetails = FindViewById<TextView>(Resource.Id.profileDetailsItemDetails);

			// The button bar is replaced with a single Delete button for this screen.
			_buttonsViewModel.RefreshUI(() => 
				 {
					_buttonsViewModel.ClearButtons();
					_buttonsViewModel.AddButton("Delete", Resource.Drawable.delete, DeleteButton_Click);
			}); 

			// With no EditProfile, both text views keep whatever the layout gives them.
			if (_profilesViewModel.EditProfile != null)
			{
				_unitTitle.Text = _profilesViewModel.EditProfile.Title;
				// A UnitId of 0 marks a profile with no unit. For example, a serial of "S1" with
				// UnitId 17 shows "S1 - 17".
				if (_profilesViewModel.EditProfile.UnitId == 0)
					_unitDetails.Text = "UNREGISTERED";
				else
					_unitDetails.Text = string.Format("{0} - {1}", _profilesViewModel.EditProfile.UnitSerialNumber, _profilesViewModel.EditProfile.UnitId);
			}
		}

		protected override void OnResume()
		{
			base.OnResume();
			// Busy state is taken from the jobs view model; only the question handler comes from
			// the profiles view model.
			_jobsViewModel.IsBusyChanged += ViewModelOnIsBusyChanged;
			_profilesViewModel.OnQuestionAnswered += ProfilesViewModel_OnQuestionAnswered;
			UpdateBusyState();
			RunOnUiThread(() => SetTypefaceToSettings(_layContent));
		}

		protected override void OnPause()
		{
			base.OnPause();
			_jobsViewModel.IsBusyChanged -= ViewModelOnIsBusyChanged;
			_profilesViewModel.OnQuestionAnswered -= ProfilesViewModel_OnQuestionAnswered;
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
			// The question is registered before the fragment appears, and the answer returns
			// through OnQuestionAnswered.
			_profilesViewModel.AskSingleQuestion(ProfilesViewModel.ProfilesQuestions.ConfirmDeleteProfile);
			ReplaceContentFragment(new QuestionFragment(), "Question");
		}

		private void ProfilesViewModel_OnQuestionAnswered(ProfilesViewModel.ProfilesQuestions question, string answer)
		{
			// Any answer other than "Y", or a different question, leaves the screen open.
			if (question == ProfilesViewModel.ProfilesQuestions.ConfirmDeleteProfile && answer == "Y")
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
			// The spinner reflects only the jobs view model's IsBusy.
			if (_jobsViewModel.IsBusy)
				SetProgressBarIndeterminateVisibility(true);
			else
				SetProgressBarIndeterminateVisibility(false);
		}

		#endregion ViewModel Event Handlers
		}
}
