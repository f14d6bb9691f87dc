/*
 * Lets the user reorder, delete and add the trailers of a safe journey plan held in
 * SafeJourneyViewModel.TrailersToAmend, built on GenericListFragment. The up, down and delete
 * icons on each row change TrailersToAmend in place and have the view model reorder its sequence.
 * The adapter is then refilled. Add sets the declare step to AddNewTrailer and hands over to
 * QuestionFragment. Next saves the amended trailers and pops back to the previous screen. Unlike
 * the task screen, this class adds no reload step of its own on resume.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Adapters;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.SafeJourney;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.SafeJourney
{
	public class SafeJourneyPlanTrailersQuestionFragment : GenericListFragment<SafeJourneyTrailer>
	{
		private readonly SafeJourneyViewModel _safeJourneyViewModel = ServiceContainer.Resolve<SafeJourneyViewModel>();
		protected ButtonsViewModel.Button _addButton;
		protected ButtonsViewModel.Button _nextButton;

		public SafeJourneyPlanTrailersQuestionFragment()
		{
			// The buttons are built once and reused whenever InitialiseButtons runs.
			_addButton = new ButtonsViewModel.Button("Add", Resource.Drawable.plus, Add_Click);
			_nextButton = new ButtonsViewModel.Button("Next", Resource.Drawable.nextarrow, Next_Click);
		}

		protected override int ListViewItemResourceID
		{
			get
			{
				return Resource.Layout.SafeJourneyPlanTrailerItemLayout;
			}
		}

		protected override string Title
		{
			get { return "SAFE JOURNEY PLAN TRAILERS"; }
		}

		protected override void InitialiseItemView(View view)
		{
			ImageView iconUp = view.FindViewById<ImageView>(Resource.Id.iconUp);
			ImageView iconDown = view.FindViewById<ImageView>(Resource.Id.iconDown);
			ImageView iconDelete = view.FindViewById<ImageView>(Resource.Id.iconDelete);

			// Each handler resolves its trailer from the clicked icon's parent row at click time,
			// so it stays correct if the row view later shows another trailer.
			iconUp.Click += IconUp_Click;
			iconDown.Click += IconDown_Click;
			iconDelete.Click += IconDelete_Click;
		}

		protected override IList<SafeJourneyTrailer> ListViewItems
		{
			get { return _safeJourneyViewModel.TrailersToAmend; }
		}

		protected override void UpdateItemViewValue(SafeJourneyTrailer item, View view)
		{
			TextView listItemTitle = view.FindViewById<TextView>(Resource.Id.listItemTitle);
			// The row text is "<Sequence> - <Name>", with no second line.
			listItemTitle.Text = String.Format("{0} - {1}", item.Sequence, item.Name);
		}

		private void IconDown_Click(object sender, EventArgs e)
		{
			ImageView iconView = sender as ImageView;
			if (iconView != null)
			{
				View parentView = iconView.Parent as View;

				int selectedPosition = _listView.GetPositionForView(parentView);
				SafeJourneyTrailer trailer = _adapter.GetItem(selectedPosition);

				int index = _safeJourneyViewModel.TrailersToAmend.IndexOf(trailer);
				// Swaps with the next trailer unless this one is already last. With [T1, T2, T3],
				// down on T2 gives [T1, T3, T2], while down on T3 does nothing.
				if (index < _safeJourneyViewModel.TrailersToAmend.Count - 1)
				{
					// move down
					SafeJourneyTrailer trailerToMoveUp = _safeJourneyViewModel.TrailersToAmend[index + 1];
					_safeJourneyViewModel.TrailersToAmend[index + 1] = trailer;
					_safeJourneyViewModel.TrailersToAmend[index] = trailerToMoveUp;

					_safeJourneyViewModel.ReorderTrailersToAmendSequence();

					ReloadTrailers();
				}
			}
		}

		private void IconUp_Click(object sender, EventArgs e)
		{
			ImageView iconView = sender as ImageView;
			if (iconView != null)
			{
				View parentView = iconView.Parent as View;

				int selectedPosition = _listView.GetPositionForView(parentView);
				SafeJourneyTrailer trailer = _adapter.GetItem(selectedPosition);

				int index = _safeJourneyViewModel.TrailersToAmend.IndexOf(trailer);
				// Swaps with the previous trailer unless this one is already first. Up on T2 in
				// [T1, T2, T3] gives [T2, T1, T3].
				if (index > 0)
				{
					// move up
                    SafeJourneyTrailer trailerToMoveUp = _safeJourneyViewModel.TrailersToAmend[index - 1];
                    _safeJourneyViewModel.TrailersToAmend[index - 1] = trailer;
                    _safeJourneyViewModel.TrailersToAmend[index] = trailerToMoveUp;

					_safeJourneyViewModel.ReorderTrailersToAmendSequence();

					ReloadTrailers();
				}
			}
		}

		private void IconDelete_Click(object sender, EventArgs e)
		{
			ImageView iconView = sender as ImageView;
			if (iconView != null)
			{
				View parentView = iconView.Parent as View;

				int selectedPosition = _listView.GetPositionForView(parentView);
				SafeJourneyTrailer trailer = _adapter.GetItem(selectedPosition);
                // A trailer no longer in TrailersToAmend is left alone. Otherwise it is removed,
                // and the sequence reorder runs on the rest before the rows are rebuilt.
                if (_safeJourneyViewModel.TrailersToAmend.Contains(trailer))
				{
                    _safeJourneyViewModel.TrailersToAmend.Remove(trailer);
					_safeJourneyViewModel.ReorderTrailersToAmendSequence();
					ReloadTrailers();
				}
			}
		}

        private void ReloadTrailers()
        {
            // Runs on the calling thread, which for the icon click handlers is the UI thread.
            _adapter.Clear();

            // A null TrailersToAmend leaves the list empty.
            if (_safeJourneyViewModel.TrailersToAmend != null)
            {
                _adapter.AddAll(_safeJourneyViewModel.TrailersToAmend);
            }
        }

		protected override void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
		}

		protected void Next_Click(object sender, EventArgs e)
		{
			// The amended trailers are saved before the back stack is popped, so the earlier
			// screen resumes after the save.
			_safeJourneyViewModel.SaveAmendedTrailers();

			FragmentManager.PopBackStack();
		}

		protected override void InitialiseButtons()
		{
			// Clears the shared buttons, then adds Next followed by Add.
			_buttonsViewModel.RefreshUI(() =>
				{
					_buttonsViewModel.ClearButtons();

					_buttonsViewModel.AddButton(_nextButton);
					_buttonsViewModel.AddButton(_addButton);
				});
		}

		private void Add_Click(object sender, EventArgs e)
		{
			// LoadStep acts only on AddNewTrailer, so this always asks the trailer question and
			// opens QuestionFragment.
			_safeJourneyViewModel.SJPDeclareStep = SafeJourneyViewModel.DeclareStep.AddNewTrailer;
			LoadStep();
		}

		private void LoadStep()
		{
			// Any step other than AddNewTrailer leaves the screen as it is.
			switch (_safeJourneyViewModel.SJPDeclareStep)
			{
				case SafeJourneyViewModel.DeclareStep.AddNewTrailer:
					_safeJourneyViewModel.AskQuestion();
					BaseActivity.ReplaceContentFragment(new QuestionFragment(), "Question");
					break;
				default:
					break;
			}
		}
	}
}
