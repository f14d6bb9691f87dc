/*
 * Shows a spinner dialog while a background task runs and ties the task's lifetime to the dialog.
 * SetOnTask starts the work with a fresh cancellation source, and SetOnTaskContinue attaches
 * continuations. SetOnTaskRunning waits up to a timeout, cancels on failure or timeout, runs the
 * post handler and dismisses. Task, handler and result state sits in a DialogViewModel, and
 * OnAttach registers the fragment there so Dismiss can reset it. The calls depend on that order,
 * because DialogTask must exist before continuations or the wait are attached.
 */
using System;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Dialogs
{
    using System.Threading;
    using System.Threading.Tasks;

    using Android.App;
    using Android.Content;
    using Android.OS;
    using Android.Views;
    using Android.Views.Animations;
    using Android.Widget;

    using MelbeMex.Transport.Mobile.Logistics.Activities;

    public class WaitDialog : DialogFragment
	{
		private readonly DialogViewModel _viewModel = ServiceContainer.Resolve<DialogViewModel>();

		private BaseActivity _activity;
		private Dialog _dialog;

		private TextView _tvTitle;
		private TextView _tvMessage;
		private ImageView _ivSpinner;

		#region - DialogTask -

		public Task DialogTask
		{
			get { return _viewModel.DialogTask; }
			set { _viewModel.DialogTask = value; }
		}

		public Task TaskResultWithContinue
		{
			get { return _viewModel.TaskResultForContinue; }
		}

		public bool TaskResultFinal
		{
			get { return _viewModel.TaskResultFinal; }
		}

		public Task TaskResultWithContinueWithRanToCompletion
		{
			get { return _viewModel.TaskResultForContinueWithRanToCompletion; }
		}

		public Task TaskResultWithContinueWithoutRanToCompletion
		{
			get { return _viewModel.TaskResultForContinueWithoutRanToCompletion; }
		}

		#endregion

		public override void OnAttach(Android.App.Activity activity)
		{
			base.OnAttach(activity);
			this._activity = activity as BaseActivity;

			// Registering here lets Dismiss find the current wait dialog, even when it is another
			// instance.
			_viewModel.WaitDialog = this;
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			_dialog = base.OnCreateDialog(savedInstanceState);
			_dialog.Window.RequestFeature(WindowFeatures.NoTitle);
			return _dialog;
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			View view = inflater.Inflate(Resource.Layout.WaitDialogLayout, container, false);

			_tvTitle = view.FindViewById<TextView>(Resource.Id.tvTitle);

			_tvMessage = view.FindViewById<TextView>(Resource.Id.tvMessage);
			_ivSpinner = view.FindViewById<ImageView>(Resource.Id.ivSpinner);

			_tvTitle.Text = Arguments.GetString("title");
			_tvMessage.Text = Arguments.GetString("message");

			_activity.SetTitleTypeface(_tvTitle);
			_activity.SetGeneralTypeface(_tvMessage);

			StartSpin();
			_dialog.SetCanceledOnTouchOutside(false);
			return view;
		}

		public override void OnResume()
		{
			base.OnResume();

			var width = Utility.GetPercent(_activity.DeviceWidth, 75);
			var height = Utility.GetPercent(_activity.DeviceWidth, 25);

			_dialog.Window.SetLayout(width, height);
		}

		/// <summary>
		/// Back-button cancellation cancels the running task first, then notifies the optional
		/// Cancel handler.
		/// </summary>
		public override void OnCancel(IDialogInterface dialog)
		{
			CancelDialogTask();
			if (_viewModel.Cancel != null)
			{
				_viewModel.Cancel(this, EventArgs.Empty, _activity);
			}
			base.OnCancel(dialog);
		}

		public override void OnDismiss(IDialogInterface dialog)
		{
			StopSpin();
			base.OnDismiss(dialog);
		}

		public override void Dismiss()
		{
			// If a different WaitDialog has registered since, that one is dismissed too before the
			// shared state is cleared.
			if (_viewModel.WaitDialog != null)
			{
				if (!ReferenceEquals(this, _viewModel.WaitDialog))
				{
					(_viewModel.WaitDialog as WaitDialog).Dismiss();
				}
				_viewModel.Clear();
			}
			base.Dismiss();
		}

		#region - Set Wait Dialog -

		public void SetOnCancel(DialogButtonClick cancelEventHandler)
		{
			// Making the fragment cancelable is what allows OnCancel to fire.
			Cancelable = true;
			_viewModel.Cancel = cancelEventHandler;
		}

		public void SetOnTask(DialogButtonClick taskEventHandler)
		{
			// Each call replaces the token source, so a later CancelDialogTask targets only the
			// newest task.
			_viewModel.CancellationToken = new CancellationTokenSource();
			_viewModel.TaskEvent = taskEventHandler;
            _viewModel.DialogTask = Task.Run(() =>
            {
                // While the handler runs, cancelling the token calls Abort on this pool thread.
                // Disposing the registration afterwards keeps a later cancel away from the reused
                // thread.
                using (_viewModel.CancellationToken.Token.Register(Thread.CurrentThread.Abort))
                {
                    _viewModel.TaskEvent(this, EventArgs.Empty, _activity);
                }
            });
		}

		public void SetOnTaskContinue(DialogButtonClick taskContinueEventHandler)
		{
			_viewModel.TaskContinue = taskContinueEventHandler;
			// DialogTask must already exist. This continuation runs for every outcome and records
			// the finished task.
			_viewModel.DialogTask.ContinueWith(taskResult =>
			{
				_viewModel.TaskResultForContinue = taskResult;
				_viewModel.TaskContinue(this, EventArgs.Empty, _activity);
			});
		}
		public void SetOnTaskContinue(bool ranToCompletion, DialogButtonClick taskContinueEventHandler)
		{
			if (ranToCompletion)
			{
				_viewModel.TaskContinueWithRanToCompletion = taskContinueEventHandler;

				// This continuation runs only after success, on a pool thread.
				_viewModel.DialogTask.ContinueWith(taskResult =>
				{
					_viewModel.TaskResultForContinueWithRanToCompletion = taskResult;
					_viewModel.TaskContinueWithRanToCompletion(this, EventArgs.Empty, _activity);
				}, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
			}
			else
			{
				_viewModel.TaskContinueWithoutRanToCompletion = taskContinueEventHandler;

				// This continuation runs after a fault or cancellation, on the synchronization
				// context captured here. The call therefore needs a thread that has one, normally
				// the UI thread.
				_viewModel.DialogTask.ContinueWith(taskResult =>
				{
					_viewModel.TaskResultForContinueWithoutRanToCompletion = taskResult;
					_viewModel.TaskContinueWithoutRanToCompletion(this, EventArgs.Empty, _activity);
				}, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion, TaskScheduler.FromCurrentSynchronizationContext());
			}
		}

		public void SetOnTaskRunning(int timeout, DialogButtonClick preTaskEventHandler, DialogButtonClick postTaskEventHandler)
		{
			_viewModel.PreTaskEnded = preTaskEventHandler;
			_viewModel.PostTaskEnded = postTaskEventHandler;

			// Waiting happens on a separate task, so the caller is not blocked. For example, with
			// timeout 5000 and work needing 8 seconds, Wait returns false, and the task is
			// cancelled and its thread aborted.
			Task.Factory.StartNew(() =>
			{
				if (_viewModel.PreTaskEnded != null)
				{
					_viewModel.PreTaskEnded(this, EventArgs.Empty, _activity);
				}

				// Wait rethrows a faulted task's exception; it is caught so PostTaskEnded and Dismiss still run.
				try
				{
					_viewModel.TaskResultFinal = _viewModel.DialogTask.Wait(timeout);
				}
				catch (AggregateException)
				{
					_viewModel.TaskResultFinal = false;
				}

				if (!_viewModel.TaskResultFinal)
				{
					CancelDialogTask();
				}

				if (_viewModel.PostTaskEnded != null)
				{
					_viewModel.PostTaskEnded(this, EventArgs.Empty, _activity);
				}

				// Dismiss is called from this background thread after PostTaskEnded.
				this.Dismiss();
			});
		}

		/// <summary>
		/// These overloads pass null for the omitted handlers, which the null checks skip.
		/// </summary>
		public void SetOnTaskRunning(int timeout)
		{
			SetOnTaskRunning(timeout, null, null);
		}

		public void SetOnTaskRunning(int timeout, DialogButtonClick postTaskEventHandler)
		{
			SetOnTaskRunning(timeout, null, postTaskEventHandler);
		}

		#endregion

		#region - Common -

		public void CancelDialogTask()
		{
			// This does nothing before SetOnTask. Any exception from Cancel, including one thrown
			// by registered callbacks, is swallowed.
			if (_viewModel.CancellationToken != null)
			{
				try
				{
					if (_viewModel.CancellationToken.Token.CanBeCanceled)
					{
						_viewModel.CancellationToken.Cancel();
					}
				}
				catch { }
			}
		}

		private void StartSpin()
		{
			// Both spin helpers post to the UI thread, so they also work when reached from a
			// background thread.
			_activity.RunOnUiThread(() =>
			{
				Animation spin = AnimationUtils.LoadAnimation(_activity, Resource.Animation.rotate);
				_ivSpinner.StartAnimation(spin);
			});
		}

		private void StopSpin()
		{
			_activity.RunOnUiThread(() =>
			{
				_ivSpinner.ClearAnimation();
			});
		}

		#endregion
	}
}
