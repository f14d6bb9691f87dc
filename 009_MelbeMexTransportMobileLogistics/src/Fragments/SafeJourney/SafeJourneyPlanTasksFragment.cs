/*
 * Lets the user reorder, delete and add the tasks of a safe journey plan held in
 * SafeJourneyViewModel.TasksToAmend, using the list, row and button hooks of GenericListFragment.
 * The up, down and delete icons on each row edit TasksToAmend in place and ask the view model to
 * reorder its sequence. The adapter is then refilled on the UI thread. Add sets the declare step
 * to the first add-task step and hands over to QuestionFragment. On resume, LoadStep returns to
 * that question flow if an add-task step is still set, or otherwise reloads the list. Next saves
 * the amended tasks and pops back to the previous screen.
 */
using System;
using System.Collections.Generic;
using System.Text;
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
	public class SafeJourneyPlanTasksFragment : GenericListFragment<SafeJourneyTask>
	{
		protected ButtonsViewModel.Button _nextButton;
		protected ButtonsViewModel.Button _addButton;
		private readonly SafeJourneyViewModel _safeJourneyViewModel = ServiceContainer.Resolve<SafeJourneyViewModel>();

		public SafeJourneyPlanTasksFragment()
		{
			// The buttons are built once here and reused each time InitialiseButtons runs.
			_nextButton = new ButtonsViewModel.Button("Next", Resource.Drawable.nextarrow, Next_Click);
			_addButton = new ButtonsViewModel.Button("Add", Resource.Drawable.plus, Add_Click);
		}

		public override void OnResume()
		{
			base.OnResume();
			// Passing true means that, when no add-task step is pending, the list is refilled from
			// TasksToAmend as it stands after any question screens.
			LoadStep(true);
		}

		protected override int ListViewItemResourceID
		{
			get
			{
				// Uses the trailer row layout, which supplies the up, down and delete icons wired
				// in InitialiseItemView.
				return Resource.Layout.SafeJourneyPlanTrailerItemLayout;
			}
		}

		protected override string Title
		{
			get { return "SAFE JOURNEY PLAN TASKS"; }
		}

		protected override void InitialiseItemView(View view)
		{
			// The handlers look up their task from the clicked icon's parent row at click time,
			// not from a captured item. That keeps them correct if this row view is later bound to
			// another task.
			ImageView iconUp = view.FindViewById<ImageView>(Resource.Id.iconUp);
			ImageView iconDown = view.FindViewById<ImageView>(Resource.Id.iconDown);
			ImageView iconDelete = view.FindViewById<ImageView>(Resource.Id.iconDelete);

			iconUp.Click += IconUp_Click;
			iconDown.Click += IconDown_Click;
			iconDelete.Click += IconDelete_Click;
		}

		protected override IList<SafeJourneyTask> ListViewItems
		{
			get { return _safeJourneyViewModel.TasksToAmend; }
		}

		protected override void UpdateItemViewValue(SafeJourneyTask item, View view)
		{
			TextView listItemTitle = view.FindViewById<TextView>(Resource.Id.listItemTitle);

			// The row text is "<Sequence> - <Description>", with the address display name on a
			// second line when the task has an address, e.g. "2 - Refuel" followed by "Depot".
			StringBuilder details = new StringBuilder(item.Description);
			if (item.Address != null)
			{
				details.AppendLine();
				details.Append(item.Address.DispayName);
			}

			listItemTitle.Text = String.Format("{0} - {1}", item.Sequence, details.ToString());
		}

		private void IconDown_Click(object sender, EventArgs e)
		{
			ImageView iconView = sender as ImageView;
			if (iconView != null)
			{
				// The icon's direct parent is taken as the row view, which the ListView can map
				// back to a position.
				View parentView = iconView.Parent as View;

				int selectedPosition = _listView.GetPositionForView(parentView);
				SafeJourneyTask task = _adapter.GetItem(selectedPosition);

				int index = _safeJourneyViewModel.TasksToAmend.IndexOf(task);
				// Swaps with the next task unless this one is already last. With [A, B, C], down
				// on A gives [B, A, C], while down on C leaves the list unchanged.
				if (index < _safeJourneyViewModel.TasksToAmend.Count - 1)
				{
					// move down
					SafeJourneyTask taskToMoveUp = _safeJourneyViewModel.TasksToAmend[index + 1];
					_safeJourneyViewModel.TasksToAmend[index + 1] = task;
					_safeJourneyViewModel.TasksToAmend[index] = taskToMoveUp;

					// The view model reorders the sequence after the swap and before the reload,
					// so the rows are rebuilt from the updated list.
					_safeJourneyViewModel.ReorderTasksToAmendSequence();

					ReloadTasks();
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
				SafeJourneyTask trailer = _adapter.GetItem(selectedPosition);

				int index = _safeJourneyViewModel.TasksToAmend.IndexOf(trailer);
				// Swaps with the previous task unless this one is first. With [A, B, C], up on C
				// gives [A, C, B], while up on A does nothing.
				if (index > 0)
				{
					// move up
					SafeJourneyTask trailerToMoveUp = _safeJourneyViewModel.TasksToAmend[index - 1];
					_safeJourneyViewModel.TasksToAmend[index - 1] = trailer;
					_safeJourneyViewModel.TasksToAmend[index] = trailerToMoveUp;

					_safeJourneyViewModel.ReorderTasksToAmendSequence();

					ReloadTasks();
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
				SafeJourneyTask task = _adapter.GetItem(selectedPosition);
				// Only a task still in TasksToAmend is removed; the sequence reorder then runs on
				// the remaining tasks before the rows are rebuilt.
				if (_safeJourneyViewModel.TasksToAmend.Contains(task))
				{
					_safeJourneyViewModel.TasksToAmend.Remove(task);
					_safeJourneyViewModel.ReorderTasksToAmendSequence();
					ReloadTasks();
				}
			}
		}

        private void ReloadTasks()
        {
            // Clear and AddAll run on the UI thread; a null TasksToAmend leaves the list empty.
            this.Activity.RunOnUiThread(new Action(() =>
            {
                _adapter.Clear();

                if (_safeJourneyViewModel.TasksToAmend != null)
                {
                    _adapter.AddAll(_safeJourneyViewModel.TasksToAmend);
                }
            }));
        }

		/// <summary>
		/// Tapping a row does nothing; editing goes through the row icons and the buttons.
		/// </summary>
		protected override void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
		}

		protected void Next_Click(object sender, EventArgs e)
		{
			// Saving comes before popping the back stack, so the previous screen resumes only
			// after the amended tasks are saved.
			_safeJourneyViewModel.SaveAmendedTasks();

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
			// The step set here always takes the question branch of LoadStep, so the reload flag
			// has no effect on this call.
			_safeJourneyViewModel.SJPDeclareStep = SafeJourneyViewModel.DeclareStep.AddNewTaskDescription;
			LoadStep(false);
		}

		private void LoadStep(bool reloadTasks = false)
		{
			// Any add-task step, from description through postcode, asks the next question and
			// opens QuestionFragment. Every other step only reloads the list, and only when asked
			// to.
			switch (_safeJourneyViewModel.SJPDeclareStep)
			{
				case SafeJourneyViewModel.DeclareStep.AddNewTaskDescription:
				case SafeJourneyViewModel.DeclareStep.AddNewTaskAddressRequired:
				case SafeJourneyViewModel.DeclareStep.AddNewTaskAddressName:
				case SafeJourneyViewModel.DeclareStep.AddNewTaskAddressStreet:
				case SafeJourneyViewModel.DeclareStep.AddNewTaskAddressSuburb:
				case SafeJourneyViewModel.DeclareStep.AddNewTaskAddressState:
				case SafeJourneyViewModel.DeclareStep.AddNewTaskAddressPostcode:
					_safeJourneyViewModel.AskQuestion();
					BaseActivity.ReplaceContentFragment(new QuestionFragment(), "Question");
					break;
				default:
                    if (reloadTasks)
                    {
                        ReloadTasks();
                    }
					break;
			}
		}
	}
}
