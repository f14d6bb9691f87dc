/*
 * Shows the job view model's predefined messages as a radio list and lets the user pick one to
 * send or to reply with. OnViewCreated builds one radio button per message and tags each with its
 * list position. Message_Click stores that position as SelectedPredefinedMessageIndex, the state
 * shared with the view model. LoadButtons runs on resume and after every pick, and rebuilds the
 * bottom button bar so Send appears only once an index of zero or more is selected. Write clears
 * the selection and opens a free-text fragment, while Send sends the chosen template or uses its
 * text as a reply.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Graphics;

using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

using System;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
	public class MessagesPredefinedFragment : Fragment
	{
		protected readonly JobsViewModel    _jobsViewModel = ServiceContainer.Resolve<JobsViewModel> ();
		private   readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve <ButtonsViewModel> ();

		/// <summary>
		/// Set in OnAttach and used by every later handler; it is null if the hosting activity is
		/// not a BaseActivity.
		/// </summary>
		BaseActivity _activity;

		RadioGroup _rgMessages;

		ButtonsViewModel.Button _sendButton;

		public override void OnAttach (Activity activity)
		{
			base.OnAttach (activity);

			_activity = activity as BaseActivity;
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			return inflater.Inflate (Resource.Layout.MessagesPredefinedFragmentLayout, container, false);
		}

		public override void OnViewCreated (View view, Bundle savedInstanceState)
		{
			TextView tvTitle = view.FindViewById<TextView> (Resource.Id.tvTitle);

			_rgMessages = view.FindViewById <RadioGroup> (Resource.Id.rgMessages);

			// Built once per view, so LoadButtons adds this same Send button instance each time
			// the bar is rebuilt.
			_sendButton = new ButtonsViewModel.Button ("Send", Resource.Drawable.play, SendButton_Click, null);

			_activity.RunOnUiThread (() => {
				_activity.SetTitleTypeface (tvTitle) ;
			});

			//load templates
			_rgMessages.RemoveAllViews ();

			// Position of the message in PredefinedMessages. It is stored in the button's Tag so
			// Message_Click can recover it.
			int index = 0;

			foreach (IListItem item in _jobsViewModel.JobsModel.PredefinedMessages)
			{
				RadioButton button;

				button = new RadioButton (_activity);
				button.Text         = "  " + item.Name;
				button.Tag          = index;
				button.SetBackgroundColor (Color.ParseColor ("#272B34"));
				button.LayoutParameters = new LinearLayout.LayoutParams (LinearLayout.LayoutParams.MatchParent, _activity.ViewModelMain.ListItemHeight);

				_activity.SetGeneralTypeface (button);

				// A spacer of ListSpacerHeight comes before every button, so the group alternates
				// spacer and button.
				_rgMessages.AddView (new Space (_activity), 10, _activity.ViewModelMain.ListSpacerHeight);
				_rgMessages.AddView (button, LinearLayout.LayoutParams.MatchParent, _activity.ViewModelMain.ListItemHeight);

				// Restores an earlier choice. A stored index of -1 matches no button and leaves
				// all of them unchecked.
				if(index == _jobsViewModel.SelectedPredefinedMessageIndex)
				{
					button.Checked = true;
				}

				button.Click += Message_Click;

				index++;
			}
		}

		public override void OnResume ()
		{
			base.OnResume ();

			LoadButtons ();
		}

		void CancelButton_Click (object sender, EventArgs e)
		{
			_activity.OnBackPressed ();
		}

		void WriteButton_Click (object sender, EventArgs e)
		{
			// -1 marks that no template is chosen, which LoadButtons reads as a reason to hide
			// Send.
			_jobsViewModel.SelectedPredefinedMessageIndex = -1;

			_activity.ReplaceContentFragment( new MessageNewFragment(), "MessageNew");
		}

		void SendButton_Click (object sender, EventArgs e)
		{
			// With no selected message, the template is sent by index as a new message. Otherwise
			// its Name becomes the reply text for the selected message.
			if (_jobsViewModel.SelectedMessage == null)
			{
				_jobsViewModel.SendPredefinedMessage (_jobsViewModel.SelectedPredefinedMessageIndex);
			}
			else
			{
				string message = _jobsViewModel.PredefinedMessages.ListItems [_jobsViewModel.SelectedPredefinedMessageIndex].Name;

				_jobsViewModel.ReplyToMessage (message);

				_activity.OnBackPressed ();
			}

			ServiceContainer.Resolve<StatusBarViewModel> ().UpdateStatusText ("Message Sent", true);

			_activity.OnBackPressed ();
		}

		void Message_Click (object sender, EventArgs e)
		{
			RadioButton rbMessage = sender as RadioButton;

			// The Tag holds the boxed index set in OnViewCreated, so the unboxing cast to int
			// matches.
			_jobsViewModel.SelectedPredefinedMessageIndex = (int) rbMessage.Tag;

			LoadButtons ();
		}

		void LoadButtons()
		{
			// load buttons
			_buttonsViewModel.RefreshUI (() => {

				_buttonsViewModel.ClearButtons ();

				// Send is offered only after a pick, and inserting it at position 0 puts it ahead
				// of Write and Cancel.
				if (_jobsViewModel.SelectedPredefinedMessageIndex > -1)
				{
					_buttonsViewModel.AddButton (_sendButton, 0);
				}

				_buttonsViewModel.AddButton ("Write",  Resource.Drawable.message, WriteButton_Click, null);
				_buttonsViewModel.AddButton ("Cancel",  Resource.Drawable.cancel, CancelButton_Click, null);
			});
		}
	}
}
