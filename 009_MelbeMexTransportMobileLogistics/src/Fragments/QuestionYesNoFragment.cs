/*
 * Lets the user answer a yes/no question by tapping one of two layouts. The choice is stored as
 * "Y" or "N" on the question view model's CurrentQuestionAnswered. OnViewCreated sizes the two
 * buttons and the gap between them from the device width, then checks the radio button that
 * matches any saved answer. The radio buttons are made unclickable, so the layouts' click handlers
 * alone set both the stored answer and which button is checked.
 */
using System;

using Android.App;
using Android.Views;
using Android.OS;
using Android.Widget;

using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Activities;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
	public class QuestionYesNoFragment : Fragment
	{
		private readonly QuestionsViewModel _viewModel = ServiceContainer.Resolve<QuestionsViewModel> ();

		BaseActivity _activity;

		RadioButton  _rbYes;
		RadioButton  _rbNo;

		public override void OnAttach (Activity activity)
		{
			base.OnAttach (activity);

			_activity = activity as BaseActivity;
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			return inflater.Inflate (Resource.Layout.QuestionYesNoLayout, container, false);
		}

		public override void OnViewCreated (View view, Bundle savedInstanceState)
		{
			float    textSize;
			int      pxButton, pxButtonHeight, pxSpace;

			LinearLayout   layTop, layYes, layNo;
			Space          spcButtons;

			textSize     = Utility.GetPercent (_activity.DeviceHeight, 3);
			// Each button is 35% of the device width wide and 27% of it high, and the gap between
			// them is a square 15% of the width.
			pxButton     = Utility.GetPercent (_activity.DeviceWidth, 35);
			pxButtonHeight = Utility.GetPercent (_activity.DeviceWidth, 27);
			pxSpace      = Utility.GetPercent (_activity.DeviceWidth, 15);

			// Loading Controls
			layTop  = view.FindViewById <LinearLayout> (Resource.Id.layTop);
			layYes = view.FindViewById <LinearLayout> (Resource.Id.layYes);
			layNo = view.FindViewById <LinearLayout> (Resource.Id.layNo);
			spcButtons = view.FindViewById <Space> (Resource.Id.spcButtons);

			_rbYes = view.FindViewById <RadioButton> (Resource.Id.rbYes);
			_rbNo = view.FindViewById <RadioButton> (Resource.Id.rbNo);

			// Setting Layouts
			layYes.LayoutParameters = new LinearLayout.LayoutParams (pxButton, pxButtonHeight);
			layNo.LayoutParameters = new LinearLayout.LayoutParams (pxButton, pxButtonHeight);
			spcButtons.LayoutParameters = new LinearLayout.LayoutParams (pxSpace, pxSpace);

			// The radio buttons only display state, and taps go to their parent layouts.
			_rbYes.Clickable = false;
			_rbNo.Clickable = false;

			if (_viewModel.CurrentQuestionAnswered != null)
			{
				Answer answered = _viewModel.CurrentQuestionAnswered.Answer;

				// Any saved value other than "Y" or "N" leaves both buttons unchecked.
				if (answered != null && answered.QuestionAnswer.Equals("Y")){
					_rbYes.Checked = true;
				}
				else if (answered != null && answered.QuestionAnswer.Equals("N")){
					_rbNo.Checked = true;
				}
			}

			// Setting Controls
			_activity.SetTypeface (layTop, "fonts/effra_regular.ttf", textSize);

			layYes.Click += Yes_Click;
			layNo.Click += No_Click;
		}

		void Yes_Click (object sender, EventArgs e)
		{
			// The answer is replaced with a new one keyed by the question's ItemId. Both buttons
			// are then set explicitly so exactly one stays checked.
			_viewModel.CurrentQuestionAnswered.Answer = new Answer (_viewModel.CurrentQuestionAnswered.Question.ItemId, "Y");

			_rbYes.Checked = true;
			_rbNo.Checked = false;
		}

		void No_Click (object sender, EventArgs e)
		{
			// Mirrors Yes_Click, storing "N" and checking only the No button.
			_viewModel.CurrentQuestionAnswered.Answer = new Answer (_viewModel.CurrentQuestionAnswered.Question.ItemId, "N");

			_rbYes.Checked = false;
			_rbNo.Checked = true;
		}
	}
}
