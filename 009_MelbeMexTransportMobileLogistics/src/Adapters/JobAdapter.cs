/*
 * Shows the jobs held by a JobsModel as two-line rows with a status icon. The constructor copies
 * the model's jobs into the base adapter, but GetView and Count read the model itself, so rows
 * follow the model's current contents by position. Container jobs show a release and leg
 * locations, passenger manifest jobs show only the title, and other jobs show a description plus
 * the next leg's location. Passenger jobs get their icon from selection, read state and
 * completion, and other jobs from read state and JobStatus.
 */
using Android.Content;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;

namespace MelbeMex.Transport.Mobile.Logistics.Adapters
{
    public class JobAdapter : ArrayAdapter<ShellJob>
    {
        private readonly BaseActivity _activity;
        /// <summary>
        /// The model decides the row count and content, and it is also used to tell which passenger
        /// job is current.
        /// </summary>
        private JobsModel _jobsModel;
        private readonly int _resourceId;

        public JobAdapter(BaseActivity activity, int resourceId, JobsModel jobsModel)
            : base(activity, resourceId)
        {
            _activity = activity;
            _jobsModel = jobsModel;
            _resourceId = resourceId;
            // An exception while enumerating stops the copy without error, leaving the base
            // adapter with the jobs added so far.
            try
            {
                foreach (ShellJob job in jobsModel)
                {
                    Add(job);
                }
            }
            catch { }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ShellJob job = null;
            View row = convertView;
            if (row == null)
            {
                var inflater = (LayoutInflater)this.Context.GetSystemService(Context.LayoutInflaterService);
                // Inflating against parent with attachToRoot false resolves the layout root's
                // parameters without adding the row to the list; those parameters are replaced
                // further down.
                row = inflater.Inflate(_resourceId, parent, false);
            }


            // A position at or beyond JobsCount leaves job null and returns the row unbound.
            if (_jobsModel.JobsCount > position)
                job = _jobsModel.FindJobAtPosition(position);

            if (job == null)
                return row;


            var tvTitle = row.FindViewById<TextView>(Resource.Id.jobListItemTitle);
            var tvDetails = row.FindViewById<TextView>(Resource.Id.jobListItemDetails);

            // Both container job types are read as ShellContainerJob for the release value, and
            // the first leg is taken as the origin shown in the title.
            if (job.Job.JobType == JobTypes.JobTypeContainerPickup || job.Job.JobType == JobTypes.JobTypeContainerDelivery)
            {
                var containerJob = job as ShellContainerJob;
                tvTitle.Text = string.Format("{0}: Release: {1} From: {2}", job.Job.Title, containerJob.Release, job.Job[0].Location.Name);

                var leg2 = job.Job[1];
                // A dispatched second leg means the legs are in a fixed order. Two legs give
                // origin and destination, and more give a wait at leg 2 and a destination at leg
                // 3; for example, legs A, B and C yield "Wait: B" then "To: C".
                if (leg2.LegType == LegTypes.Dispatched)
                {
                    if (job.Job.LegsCount == 2)
                    {
                        tvDetails.Text = string.Format("To: {0}", leg2.Location.Name);
                    }
                    else
                    {
                        var leg3 = job.Job[2];
                        tvDetails.Text = string.Format("Wait: {0}\nTo: {1}", leg2.Location.Name, leg3.Location.Name);
                    }
                }
                else
                {
                    // Otherwise the legs are scanned in order, and the last ContainerWait seen
                    // before the first ContainerDestination becomes the wait line. Without a
                    // destination leg, the details text keeps whatever the recycled row held.
                    string startWaitLocation = "";
                    foreach (var leg in job.Job)
                    {
                        if (leg.LegType == LegTypes.ContainerWait)
                        {
                            startWaitLocation = string.Format("Wait: {0}\n", leg.Location.Name);
                        }
                        else if (leg.LegType == LegTypes.ContainerDestination)
                        {
                            // The format arguments are ordered so the optional wait line ({1})
                            // comes before the destination ({0}).
                            tvDetails.Text = string.Format("{1}To: {0}\n", leg.Location.Name, startWaitLocation);
                            break;
                        }
                    }
                }
            }
            else if (job.Job.JobType == JobTypes.JobTypePassengerPickup && ((ShellPassengerJob)job).PassengerManifestJob)
            {
                tvTitle.Text = job.Job.Title;
                tvDetails.Text = string.Empty;
            }
            else
            {
                // When NextLeg is null, the title is the description alone.
                var destinationLeg = job.NextLeg;

                if (destinationLeg != null)
                {
                    tvTitle.Text = string.Format("{0} {1}", job.Description, destinationLeg.Location.Name);
                }
                else
                {
                    tvTitle.Text = job.Description;
                }
                tvDetails.Text = string.Empty;
            }

            //Resolve to the type of job icon you require....
            var jobIcon = row.FindViewById<ImageView>(Resource.Id.jobIcon);
            jobIcon.Visibility = ViewStates.Visible;

            if (job.Job.JobType == JobTypes.JobTypePassengerPickup)
            {
                ApplyPassengerJobImage(jobIcon, job);
            }
            else
            {
                ApplyStandardJobImage(jobIcon, job);
            }

            // The typeface is applied to the whole row here, covering both text lines.
            _activity.SetGeneralTypeface(row);

            // Two-line rows get double the standard list item height.
            row.LayoutParameters = new AbsListView.LayoutParams(LayoutParams.MatchParent,
                _activity.ViewModelMain.ListItemHeight * 2);

            return row;
        }

        /// <summary>
        /// An unread job shows the new-job icon whatever its status; only read jobs go on to map
        /// their status to an icon.
        /// </summary>
        private void ApplyStandardJobImage(ImageView image, ShellJob job)
        {
            var isRead = job.IsJobReadByDriver;

            if (!isRead)
            {
                image.SetImageResource(Resource.Drawable.new_job);
                return;
            }

            var jobStatus = job.Job.Status;
            // FurtherAction, Deleted, Cancelled and any unlisted status set no image, so a
            // recycled row keeps the icon it last showed.
            switch (jobStatus)
            {
                case JobStatus.ClearedToLoad:
                case JobStatus.ReadyForWork:
                    image.SetImageResource(Resource.Drawable.job_unloaded);
                    break;
                case JobStatus.Accepted:
                    // For accepted jobs, the leg at the current site chooses between the at-job
                    // and at-destination icons; when there is no site leg, the at-job icon is
                    // shown.
                    var leg = job.GetLegAtSite();
                    if (leg != null)
                    {
                        if (leg.LegType == LegTypes.StartWait)
                        {
                            image.SetImageResource(Resource.Drawable.arrived_at_destination);
                        }
                        else if (leg.LegType == LegTypes.Dispatched && leg.ActionsCount > 0 &&
                            leg[0].LegActionType == LegActionTypes.Collected)
                        {
                            // Container pickup job, has been collected.
                            image.SetImageResource(Resource.Drawable.arrived_at_destination);
                        }
                        else if (job.Job.JobType == JobTypes.JobTypeAddressInformationRequired && leg.ActionsCount > 0 &&
                            leg[0].LegActionType == LegActionTypes.InformationDataEntered)
                        {
                            // Information job type with data entered
                            image.SetImageResource(Resource.Drawable.arrived_at_destination);
                        }
                        else
                        {
                            image.SetImageResource(Resource.Drawable.arrived_at_job);
                        }

                    }
                    else
                    {
                        image.SetImageResource(Resource.Drawable.arrived_at_job);
                    }
                    break;
                case JobStatus.EnRoute:
                    image.SetImageResource(Resource.Drawable.arrived_at_destination);
                    break;
                case JobStatus.OnSite:
                    image.SetImageResource(Resource.Drawable.job_en_route);
                    break;
                case JobStatus.Completed:
                case JobStatus.CompletedOfflineDriver:
                    image.SetImageResource(Resource.Drawable.completed_job);
                    break;
                case JobStatus.PendingAccept:
                    image.SetImageResource(Resource.Drawable.job_accepted);
                    break;
                case JobStatus.Rejected:
                    image.SetImageResource(Resource.Drawable.job_rejected);
                    break;
                case JobStatus.FurtherAction:
                case JobStatus.Deleted:
                case JobStatus.Cancelled:
                    break;
            }
        }

        /// <summary>
        /// Selection outranks read state, and read state outranks status. A job counts as selected
        /// when its DispatchId matches that of the model's CurrentJob.
        /// </summary>
        private void ApplyPassengerJobImage(ImageView image, ShellJob job)
        {
            var isSelected = _jobsModel.CurrentJob != null && _jobsModel.CurrentJob.Job.DispatchId == job.Job.DispatchId;

            if (isSelected)
            {
                image.SetImageResource(Resource.Drawable.passengerJobSelected);
                return;
            }
            var isRead = job.IsJobReadByDriver;

            if (!isRead)
            {
                image.SetImageResource(Resource.Drawable.jobsNew);
                return;
            }

            JobStatus jobStatus = job.Job.Status;
            switch (jobStatus)
            {
                case JobStatus.Completed:
                    image.SetImageResource(Resource.Drawable.Tick);
                    break;

                default:
                    // Any status but Completed hides the icon; GetView makes it visible again
                    // before each bind of a recycled row.
                    image.Visibility = ViewStates.Invisible;
                    break;
            }
        }

        public override int Count
        {
            get { return _jobsModel.JobsCount; }
        }
    }
}
