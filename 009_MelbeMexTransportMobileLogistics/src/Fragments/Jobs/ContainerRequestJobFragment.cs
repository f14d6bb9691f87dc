/*
 * Shows the containers held in the shared JobsViewModel's RequestJobContainers as a table, one row
 * per container with a delete icon. The Add and Request buttons queue a question on the view model
 * and swap in a QuestionFragment. The table is rebuilt on every resume, on a
 * "RequestJobContainersChanged" property change (listened to only between OnResume and OnPause)
 * and after each delete. A "Y" answer to the container confirmation question, heard from OnAttach
 * to OnDetach, goes back through the activity. Delete-icon bitmaps are collected in _images and
 * recycled before every rebuild and on destroy.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;


namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
    public class ContainerRequestJobFragment : Fragment
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(ContainerRequestJobFragment));
        /// <summary>
        /// Set in OnAttach; every method below uses it without a null check, so they assume the
        /// host is a BaseActivity.
        /// </summary>
        private BaseActivity _activity;
        /// <summary>
        /// The container list lives in this view model, so it outlasts the fragment while a
        /// QuestionFragment is shown.
        /// </summary>
        protected readonly JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        private TableLayout _table;
        /// <summary>
        /// Gets two entries per container row, the decoded icon and its scaled copy, so
        /// RecycleBitmaps can free both.
        /// </summary>
        protected List<Bitmap> _images;

        public ContainerRequestJobFragment()
        {
            _images = new List<Bitmap>();
        }


        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.ContainerRequestJobFragmentLayout, container, false);
        }


        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            // Found through the hosting activity, not the inflated view; UpdateGui needs it to be
            // non-null.
            _table = Activity.FindViewById<TableLayout>(Resource.Id.containerRequestJobDetailsTable);

            TextView tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            _activity.RunOnUiThread(() => _activity.SetTitleTypeface(tvTitle));

        }

        public override void OnResume()
        {
            base.OnResume();
            // Changes made while another fragment is shown are not heard here; the UpdateGui call
            // below catches up on return.
            _jobsViewModel.PropertyChanged += JobsViewModelOnPropertyChanged;

            //set up initial screen
            UpdateGui();
            LinearLayout layInfo = View.FindViewById<LinearLayout>(Resource.Id.layInfo);
            _activity.RunOnUiThread(() => _activity.SetTypefaceToSettings(layInfo));

            // Toolbar buttons are shared, and the other fragments here clear and replace them, so
            // they are rebuilt on each resume.
            CreateButtons();
        }

        public override void OnPause()
        {
            base.OnPause();
            _jobsViewModel.PropertyChanged -= JobsViewModelOnPropertyChanged;
        }

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
            // Subscribed from attach to detach, not just while resumed, so the answer is still
            // received while the QuestionFragment is shown.
            _jobsViewModel.OnQuestionAnswered += ViewModel_OnQuestionAnswered;
        }

        public override void OnDetach()
        {
            base.OnDetach();
            _jobsViewModel.OnQuestionAnswered -= ViewModel_OnQuestionAnswered;
        }

        public override void OnDestroy()
        {
            RecycleBitmaps();
            base.OnDestroy();
        }

        private void ViewModel_OnQuestionAnswered(JobsViewModel.JobQuestions jobQuestion, string answer)
        {
            // Any other question, or an answer other than "Y", is ignored.
            if (jobQuestion == JobsViewModel.JobQuestions.ConfirmContainersForRequest && answer == "Y")
            {
                _activity.OnBackPressed();
            }
        }

        private void JobsViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == "RequestJobContainersChanged")
            {
                UpdateGui();
            }
        }

        private void UpdateGui()
        {
            // Emptying _images first means it only ever holds the bitmaps of the rows about to be
            // built.
            RecycleBitmaps();
            _table.RemoveAllViews();

            // Header row; its value column is left blank.
            AddTableRow("Containers:", "");

            foreach (string container in _jobsViewModel.RequestJobContainers)
            {
                AddContainerRow(container);
            }

            // Run after the rows exist so the new text views get the settings typeface.
            _activity.SetTypefaceToSettings(_table);
        }

        private void AddTableRow(string label, string value)
        {
            TableRow tableRow = new TableRow(_activity);
            TextView tvLabel = new TextView(_activity);
            tvLabel.Text = label;
            TableRow.LayoutParams tvLabelLayoutParams = new TableRow.LayoutParams();
            // A 10 pixel gap between the label and value columns.
            tvLabelLayoutParams.RightMargin = 10;
            tvLabel.LayoutParameters = tvLabelLayoutParams;
            tableRow.AddView(tvLabel);

            TextView tvValue = new TextView(_activity);
            tvValue.Text = value;
            tableRow.AddView(tvValue);

            _table.AddView(tableRow);
        }

        private void AddContainerRow(string container)
        {
            TableRow tableRow = new TableRow(_activity);
            TextView tvContainer = new TextView(_activity);
            tvContainer.Text = container;
            tableRow.AddView(tvContainer);


            ImageView ivDelete = new ImageView(_activity);
            Bitmap bm = BitmapFactory.DecodeResource(_activity.Resources, Resource.Drawable.delete);
            // Scaled to 50 by 50 pixels with filtering; both bitmaps go into _images so each
            // rebuild frees them.
            Bitmap scaledBm = Bitmap.CreateScaledBitmap(bm, 50, 50, true);
            _images.Add(bm);
            _images.Add(scaledBm);
            ivDelete.SetImageBitmap(scaledBm);
            // Captures this row's string; List.Remove deletes the first equal entry, so with two
            // identical names the first is removed. The table is rebuilt here directly, without a
            // property change.
            ivDelete.Click += (sender, e) =>
            {
                _jobsViewModel.RequestJobContainers.Remove(container);
                UpdateGui();
            };

            tableRow.AddView(ivDelete);

            _table.AddView(tableRow);

            // A spacer after each container: width -1 (match parent), height from
            // ListSpacerHeight.
            _table.AddView(new Space(_activity), -1, _activity.ViewModelMain.ListSpacerHeight);
        }

        private void RequestJob()
        {
            // With no containers, only a message is shown and no question is asked.
            if (_jobsViewModel.RequestJobContainers.Count == 0)
            {
                _activity.Message("ADD CONTAINER", "Please add a container");
            }
            else
            {
                // The question is set on the view model before the QuestionFragment is shown; its
                // answer returns through ViewModel_OnQuestionAnswered.
                _jobsViewModel.AskSingleQuestion(JobsViewModel.JobQuestions.ConfirmContainersForRequest);
                _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
            }
        }

        private void CreateButtons()
        {
            // The callback clears the shared buttons and adds this screen's two.
            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton("Request", Resource.Drawable.request_job,
                    (sender, e) => RequestJob());
                _buttonsViewModel.AddButton("Add", Resource.Drawable.new_job,
                    (sender, e) =>
                    {
                        // The new container is added by the question flow; the table picks it up
                        // on the next resume or property change.
                        _jobsViewModel.AskSingleQuestion(JobsViewModel.JobQuestions.RequestNewContainer);
                        _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
                    });
            });
        }

        private void RecycleBitmaps()
        {
            foreach (Bitmap bm in _images)
            {
                // A recycled bitmap can no longer be drawn, so this runs only after the rows have
                // been cleared or the fragment is being destroyed.
                bm.Recycle();
            }

            _images.Clear();
        }
    }
}
