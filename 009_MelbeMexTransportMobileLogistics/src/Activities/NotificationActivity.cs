/*
 * An invisible activity, using the NoDisplay theme, that handles a tapped notification. It sets
 * the shared SummaryViewModel.ShowNotification to pick the screen to show, then restarts
 * MainActivity and closes itself. A "DownloadComplete" action asks for the alert message. Any
 * other action must name an Alert.AlertTypes member: the matching alert is cancelled first, and
 * the alert type then chooses messages, jobs, a single job or the summary. Only NewJob uses
 * JobsViewModel, which it may update by selecting the job to open.
 */
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

using Android.App;
using Android.Content;

namespace MelbeMex.Transport.Mobile.Logistics.Activities
{
	[Activity (Label = "NotificationActivity", Theme = "@android:style/Theme.NoDisplay")]
  public class NotificationActivity : Activity
	{
    protected override void OnCreate(Android.OS.Bundle bundle)
    {
      base.OnCreate (bundle);

      var summaryViewModel = ServiceContainer.Resolve<SummaryViewModel>();

      summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.None;

      if (Intent.Action == "DownloadComplete")
      {
        summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowAlertMessage;
      }
      else
      {
        // The extra defaults to -1 when absent, so only ids of zero or more are looked up; an
        // unknown id leaves every alert untouched.
        var alertId = Intent.GetIntExtra("AlertId", -1);
        if (alertId >= 0)
        {
          var alertViewModel = ServiceContainer.Resolve<AlertViewModel>();
          var alert = alertViewModel.FindAlert(alertId);
          if (alert != null)
            alert.AlertCancelled(true);
        }

        var alertTypeString = Intent.Action;

        var alertDataInt = Intent.GetIntExtra("AlertDataInt", -1);
        var jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();

        // The action string must equal an enum member name exactly; Enum.Parse throws for any
        // other string and for a null action.
        var alertType = (Alert.AlertTypes)System.Enum.Parse(typeof(Alert.AlertTypes), alertTypeString);

        switch (alertType)
        {
          case Alert.AlertTypes.NewDriverMessage:
            {
              summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowMessages;
              break;
            }
          case Alert.AlertTypes.NewJob:
            {
              summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowJobs;
              // The single job is opened only when exactly one job is unread. For example, with
              // UnreadJobsCount 1 and AlertDataInt 42, FindJob(42) is tried; if it finds nothing,
              // or the count is 2, the job list is shown instead.
              if (jobsViewModel.JobsModel.UnreadJobsCount == 1)
              {
                // Just one job (selected job changes) so jump straight to it.
                var shelljob = jobsViewModel.JobsModel.FindJob(alertDataInt);
                if (shelljob != null)
                {
                  jobsViewModel.SelectedJob = shelljob;
                  summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowJob;
                }
              }
              break;
            }
          default:
            {
              summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowSummary;
              break;
            }
        }
      }

			// ClearTop means that when MainActivity is already in the task, the activities above
			// it are closed and it receives this intent, rather than a new copy being stacked.
			var intent = new Intent(this, typeof(MainActivity));
			intent.SetFlags(ActivityFlags.ClearTop);
			StartActivity(intent);

			// Finishing keeps this screenless activity off the back stack.
			Finish();
    }
	}
}
