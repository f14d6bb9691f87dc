/*
 * Shows one received SMS from PhoneViewModel.SelectedSmsMessage, marks it read, and offers Play,
 * Reply and Delete. Play speaks the text through AlertViewModel, Reply opens SmsReplyFragment on
 * the same selection, and Delete asks for confirmation through QuestionFragment. The answer comes
 * back through PhoneViewModel.OnQuestionAnswered, which stays subscribed from attach to detach. A
 * yes returns either to the previous screen or, if the conversation is missing or empty, to the
 * back-stack entry named Smses.
 */
using System;

using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;

using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    internal class SmsViewFragment : Android.App.Fragment
    {
        private BaseActivity _activity;
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        private readonly PhoneViewModel _phoneViewModel = ServiceContainer.Resolve<PhoneViewModel>();
        private LinearLayout _layFrom;
        private LinearLayout _layDate;
        private TextView _tvMessageLabel;
        private TextView _tvMessage;
        /// <summary>
        /// Resolved once when the fragment is constructed, and passed to GetFriendlyDateTime to
        /// format the message date.
        /// </summary>
        private readonly Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
            // Subscribed here and removed in OnDetach, not in resume and pause, because
            // DeleteButton_Click replaces this screen with QuestionFragment and the answer is
            // raised while this fragment is no longer resumed.
            _phoneViewModel.OnQuestionAnswered += ViewModel_OnQuestionAnswered;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.SmsViewFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            _tvMessageLabel = View.FindViewById<TextView>(Resource.Id.tvMessageLabel);
            _tvMessage = View.FindViewById<TextView>(Resource.Id.tvMessage);
            _layFrom = View.FindViewById<LinearLayout>(Resource.Id.layFrom);
            _layDate = View.FindViewById<LinearLayout>(Resource.Id.layDate);
            var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            var tvFrom = View.FindViewById<TextView>(Resource.Id.tvFrom);
            var tvDate = View.FindViewById<TextView>(Resource.Id.tvDate);

            _activity.RunOnUiThread(() =>
            {
                _activity.SetTitleTypeface(tvTitle);
            });

            // With no selected message, the labels keep their layout text and nothing is marked
            // read.
            if (_phoneViewModel.SelectedSmsMessage != null)
            {
                tvFrom.Text = _phoneViewModel.SelectedSmsMessage.Person;
                // An empty Person falls back to the raw Number, the same as in SmsReplyFragment.
                if (tvFrom.Text == string.Empty)
                {
                    tvFrom.Text = _phoneViewModel.SelectedSmsMessage.Number;
                }
                tvDate.Text = Utility.GetFriendlyDateTime(_phoneViewModel.SelectedSmsMessage.MessageDateTime, locality);
                // Opening the message is what marks it read, and this happens before its text is
                // shown.
                _phoneViewModel.SetSmsMessageToRead(_phoneViewModel.SelectedSmsMessage);
                // Appends to any text the layout already gives the view instead of replacing it.
                _tvMessage.Text += _phoneViewModel.SelectedSmsMessage.Message;
            }
        }

        public override void OnResume()
        {
            base.OnResume();

            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton("Play", Resource.Drawable.play, PlayButton_Click);
                _buttonsViewModel.AddButton("Reply", Resource.Drawable.reply, ReplyButton_Click);
                _buttonsViewModel.AddButton("Delete", Resource.Drawable.delete, DeleteButton_Click);
            });

            _activity.RunOnUiThread(() =>
            {
                _activity.SetTypefaceToSettings(_layFrom);
                _activity.SetTypefaceToSettings(_layDate);
                _activity.SetTypefaceToSettings(_tvMessageLabel);
                _activity.SetTypefaceToSettings(_tvMessage);
            });
        }

        public override void OnPause()
        {
            base.OnPause();
        }

        public override void OnDetach()
        {
            base.OnDetach();
            _phoneViewModel.OnQuestionAnswered -= ViewModel_OnQuestionAnswered;
        }

        private void ViewModel_OnQuestionAnswered(PhoneViewModel.PhoneQuestions phoneQuestion, string answer)
        {
            // Answers to other questions, and any answer other than "Y", are ignored, and this
            // screen stays in place.
            if (phoneQuestion == PhoneViewModel.PhoneQuestions.ConfirmDeleteSms)
            {
                if (answer == "Y")
                {
                    // If the conversation is null or has no messages left, the back stack is
                    // popped to the entry named Smses. With flags 0 that entry itself stays.
                    // Otherwise a single back press returns to the previous screen.
                    if (_phoneViewModel.SelectedConversation == null || _phoneViewModel.SelectedConversation.Smses.Count == 0)
                    {
                        FragmentManager.PopBackStack("Smses", 0);
                    }
                    else
                    {
                        _activity.OnBackPressed();
                    }
                }
            }
        }

        private void ReplyButton_Click(object sender, EventArgs e)
        {
            _activity.ReplaceContentFragment(new SmsReplyFragment(), "SmsReply");
        }

        private void DeleteButton_Click(object sender, EventArgs e)
        {
            // Does nothing when SavedSms is empty, so no confirmation question is raised.
            if (_phoneViewModel.SavedSms.Count > 0)
            {
                _phoneViewModel.AskSingleQuestion(PhoneViewModel.PhoneQuestions.ConfirmDeleteSms);
                _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
            }
        }

        private void PlayButton_Click(object sender, EventArgs e)
        {
            // Without a selected message there is no text to speak, so the click is ignored.
            if (_phoneViewModel.SelectedSmsMessage == null)
            {
                return;
            }
            ServiceContainer.Resolve<AlertViewModel>().PlaySpeech(_phoneViewModel.SelectedSmsMessage.Message, true);
        }
    }
}
