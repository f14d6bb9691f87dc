/*
 * Runs the login and logout screens by choosing a content fragment from the login view model's
 * state each time the activity resumes. OnResume shows a logout question, the disclaimer or the
 * login fragment, then subscribes to the view model's events, and OnPause unsubscribes them, so
 * the handlers only run while the activity is in the foreground. Logout either sets ConfirmLogout,
 * which OnResume reads to show a question, or ends any fatigue break and vehicle usage before
 * performing the logout. Answers and property changes raised by the view model either swap the
 * question fragment or finish the activity.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using MelbeMex.Transport.Mobile.Logistics.Fragments;
using MelbeMex.Transport.Mobile.Logistics.Fragments.NDW;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Activities
{
    [Activity (Label = "LoginActivity")]			
    public class LoginActivity : BaseActivity
    {
        private readonly IProfilesViewModel _profilesViewModel = Utilities.ServiceContainer.Resolve<IProfilesViewModel>();

        protected override void OnCreate (Bundle bundle)
        {

            // Android requires window features to be requested before content is set, so this
            // comes before base.OnCreate and SetContentView.
            RequestWindowFeature(WindowFeatures.IndeterminateProgress);
            
            
            base.OnCreate (bundle);

            // The progress spinner is enabled as a feature but starts hidden.
            SetProgressBarIndeterminateVisibility (false);
            
            SetContentView (Resource.Layout.MainLayout);
        }


        protected override void OnResume ()
        {            

            base.OnResume ();

            // if there is no text to display, it's probably because this is an auto login. 
            // push the disclaimer event to move it along
            if (String.IsNullOrEmpty(_loginViewModel.DisclaimerText) && _loginViewModel.LoginStep == LoginStep.Disclaimer) {
                _loginViewModel.MoveToNextLoginStep ();
            }

            if (_loginViewModel.ConfirmLogout)
            {
                // With no question chosen yet, a pending logout falls back to the plain
                // confirmation question.
                if (_loginViewModel.LoginQuestionType == LoginViewModel.LogoutQuestions.None)
                {
                    _loginViewModel.LoginQuestionType = LoginViewModel.LogoutQuestions.ConfirmLogout;
                }

                // The fragment is chosen from the question type read before AskSingleQuestion
                // runs, not from any value it leaves afterwards.
                var single = _loginViewModel.LoginQuestionType;

                _loginViewModel.AskSingleQuestion();

                // NDWDuration has its own fragment; every other question type uses the generic
                // QuestionFragment.
                if (single == LoginViewModel.LogoutQuestions.NDWDuration)
                {
                    ReplaceContentFragment(new NDWQuestionFragment(), "Question");
                }
                else
                {
                    ReplaceContentFragment(new QuestionFragment(), "Question");
                }
            }
            else if (_loginViewModel.LoginStep == LoginStep.Disclaimer)
            {
                // always default to the disclaimer fragment
                ReplaceContentFragment (new DisclaimerFragment (), "Disclaimer");
            } 
            else if (_loginViewModel.LoginStep == LoginStep.LogoutOdometer)
            {
                // The odometer step at logout reuses LoginFragment, told apart only by its
                // "Logout" tag.
                ReplaceContentFragment (new LoginFragment (), "Logout");
            }
            else
            {
                ReplaceContentFragment (new LoginFragment (), "Login");
            }

            // These subscriptions pair with the removals in OnPause; without them, each resume
            // would add another handler and events would fire more than once.
            _loginViewModel.OnLogoutConfirmAnswered += OnLogoutConfirmAnswered;
            _loginViewModel.PropertyChanged += LoginViewModel_PropertyChanged;
            
        }					
        
        public override void OnBackPressed ()
        {
            // The login step is reset before the activity closes.
            _loginViewModel.ResetLoginStep ();
            Finish ();
        }
        
        protected override void OnPause ()
        {
            _loginViewModel.OnLogoutConfirmAnswered -= OnLogoutConfirmAnswered;
            _loginViewModel.PropertyChanged -= LoginViewModel_PropertyChanged;

            base.OnPause ();
        }			
        
        public override bool OnCreateOptionsMenu (IMenu menu)
        {
            MenuInflater.Inflate (Resource.Menu.MenuStandard, menu);
            
            SetStatusIcon ();
            
            return true;
        }
        
        public override bool OnOptionsItemSelected (IMenuItem item)
        {
            if (item.ItemId == Resource.Id.menuStandardItemAbout) {
                var aboutActivity = new Intent (this, typeof(AboutActivity));
                StartActivityForResult (aboutActivity, 0);
                
                return true;
            }
            // The action bar's home button behaves exactly like the back button.
            if (item.ItemId == Android.Resource.Id.Home) {
                OnBackPressed ();

                return true;
            }
            
            return base.OnOptionsItemSelected (item);
        }
        
        /// <summary>
        /// Swaps the disclaimer for the login fragment under the same "Login" tag that OnResume
        /// uses.
        /// </summary>
        public void AcceptDisclaimer ()
        {
            ReplaceContentFragment (new LoginFragment (), "Login");
        }
        
        /// <summary>
        /// A true answer logs out without skipping the odometer. Either way, ConfirmLogout is
        /// cleared so a later resume does not ask again, and the activity closes.
        /// </summary>
        private void OnLogoutConfirmAnswered (bool logout)
        {
            if (logout) {
                PerformLogout (false);
            }

            _loginViewModel.ConfirmLogout = false;
            // The property handler is detached here, ahead of OnPause, so no further question
            // changes act on a finishing activity.
            _loginViewModel.PropertyChanged -= LoginViewModel_PropertyChanged;

            Finish ();
        }

        private void LoginViewModel_PropertyChanged (object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Dispatches on property names raised by the view model; names other than these two
            // are ignored.
            switch (e.PropertyName) {
                case "LogoutCancelled":
                    _loginViewModel.ConfirmLogout = false;
                    Finish ();
                    break;

                case "LogoutQuestionChanged":
                    // Repeats the fragment choice from OnResume for the newly selected question.
                    var single = _loginViewModel.LoginQuestionType;
                    
                    _loginViewModel.AskSingleQuestion();

                    if (single == LoginViewModel.LogoutQuestions.NDWDuration)
                    {
                        ReplaceContentFragment(new NDWQuestionFragment(), "Question");
                    }
                    else
                    {
                        ReplaceContentFragment(new QuestionFragment(), "Question");
                    }
                    break;
            }
        }

        /// <summary>
        /// With showConfirm set, only the flag changes and the question appears on the next
        /// OnResume. Otherwise the break and vehicle usage are ended first, and skipOdo is passed
        /// on to PerformLogout.
        /// </summary>
        public override void Logout (bool showConfirm = true, bool skipOdo = false)
        {            
            if (showConfirm) {
                _loginViewModel.ConfirmLogout = true;
            } else {
                // end the current fatigue break
                if (_fatigueBreakViewModel.IsOnBreak) {
                    _fatigueBreakViewModel.EndBreak ();
                }

                if (_vehicleUsageViewModel.UsageStarted) {
                    _vehicleUsageViewModel.EndUsage (true);
                }
                
                PerformLogout (skipOdo);
            }
        }
    }
}
