/*
 * Builds the new-job form from the template selected in the shared CreateNewJobViewModel, with one
 * row for each field the template and the loaded lists call for. Each editable row hands its field
 * to a QuestionFragment. OnResume picks one path: reopen a pending QuestionToAsk; clear the used
 * barcode and return to "Jobs" when no template is selected; or set the buttons, rebuild the rows
 * and restore the scroll position saved when a field was tapped. All answers live in the view
 * model, so the form can be rebuilt from it on each resume. Create Job validates through the view
 * model and creates the job only when no error text is returned.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;


namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
    public class CreateNewJobFragment : Fragment
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(CreateNewJobFragment));
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        protected readonly CreateNewJobViewModel _createNewJobViewModel = ServiceContainer.Resolve<CreateNewJobViewModel>();
        /// <summary>
        /// Set in OnAttach and used unchecked in the methods below.
        /// </summary>
        private BaseActivity _activity;
        /// <summary>
        /// Assigned only when a template is selected; every use checks for null.
        /// </summary>
        protected ScrollView _scroller;
        private LinearLayout _layout;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.CreateNewJobFragmentLayout, container, false);
        }


        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            // Without a template this call looks nothing up, and OnResume pops back to "Jobs" in
            // that case.
            if (_createNewJobViewModel.SelectedJobTemplate == null)
            {
                return;
            }

            TextView tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            _activity.RunOnUiThread(() => _activity.SetTitleTypeface(tvTitle));

            _layout = view.FindViewById<LinearLayout>(Resource.Id.layCreateNewJob);

            // Found through the hosting activity; may be null, which OnResume and AddQuestion
            // allow for.
            _scroller = Activity.FindViewById<ScrollView>(Resource.Id.scrollView);

        }

        public override void OnResume()
        {
            base.OnResume();

            //check if there are questions being asked
            if (_createNewJobViewModel.QuestionToAsk != CreateNewJobViewModel.CreateNewJobQuestions.None)
            {
                //ask the question
                _createNewJobViewModel.AskSingleQuestion(_createNewJobViewModel.QuestionToAsk);
                // On this path the form is not rebuilt; the QuestionFragment replaces it, and a
                // later resume rebuilds it.
                _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
            }
            else
            {
                if (_createNewJobViewModel.SelectedJobTemplate == null)
                {
                    //nothing selected, go back
                    ServiceContainer.Resolve<JobsViewModel>().JobsModel.BarCodeUsed(null); //clear to allow rescan
                    // Flag 0 pops everything above the "Jobs" entry but keeps that entry.
                    FragmentManager.PopBackStack("Jobs", 0);
                    return;
                }

                //enable buttons
                _buttonsViewModel.RefreshUI(() =>
                {
                    _buttonsViewModel.ClearButtons();
                    _buttonsViewModel.AddButton("Create Job", Resource.Drawable.new_job,
                        (sender, e) => CreateJob());

                    // Pickup Items is offered only when a pallet list has been loaded into the
                    // view model.
                    if (_createNewJobViewModel.NewJobPalletsList != null)
                    {
                        _buttonsViewModel.AddButton("Pickup Items", Resource.Drawable.pallet,
                            (sender, e) => OpenPickups());
                    }

                    _buttonsViewModel.AddButton("Cancel", Resource.Drawable.cancel,
                        (sender, e) =>
                        {
                            ServiceContainer.Resolve<JobsViewModel>().JobsModel.BarCodeUsed(null); //clear to allow rescan
                            // Same exit as the no-template case: the barcode is cleared and the
                            // stack returns to "Jobs" without creating anything.
                            FragmentManager.PopBackStack("Jobs", 0);
                        });
                });

                // Rows are rebuilt on each resume so answers given in the QuestionFragment appear.
                CreateNewJobQuestions();

                LinearLayout layCreateNewJob = Activity.FindViewById<LinearLayout>(Resource.Id.layCreateNewJob);

                //restore the scroll position
                if (_scroller != null)
                {
                    // -1 means no saved position. For example, a field tapped at ScrollY 420
                    // stores 420; here it is read, reset to -1 so a later resume does not jump
                    // again, and ScrollTo is posted so it runs after the new rows are laid out.
                    if (_createNewJobViewModel.LastScrollerYPosition > -1)
                    {
                        var yPos = _createNewJobViewModel.LastScrollerYPosition;
                        _createNewJobViewModel.LastScrollerYPosition = -1;
                        _scroller.Post(() => _scroller.ScrollTo(0, yPos));
                    }

                    // The scroller is made visible only on this path, after the rows exist.
                    _scroller.Visibility = ViewStates.Visible;
                }

                _activity.SetTypefaceToSettings(layCreateNewJob);
            }
        }

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }

        #region Methods

        private void CreateJob()
        {
            //validate
            string validationErrors = _createNewJobViewModel.ValidateNewJobTemplate();

            // Null means the template answers are valid; any other string is shown as a message
            // with an empty title.
            if (validationErrors != null)
            {
                _activity.Message("", validationErrors);
            }
            else
            {
                //create the job
                _createNewJobViewModel.CreateNewJob();

                // Returns to "Jobs" only after the view model has created the job.
                FragmentManager.PopBackStack("Jobs", 0);
            }
        }

        private void OpenPickups()
        {
            _activity.ReplaceContentFragment(new CreateNewJobItemsFragment(), "PickupItems");
        }

        private void CreateNewJobQuestions()
        {
            //cancel if layout is null
            if (_layout == null)
            {
                // _layout is null when OnViewCreated found no template; nothing is built then.
                return;
            }

            // Cleared first so that repeated resumes do not duplicate rows.
            _layout.RemoveAllViews();

            //template, never editable
            AddQuestion(CreateNewJobViewModel.CreateNewJobQuestions.SelectTemplate, "Job Template", false,
                _createNewJobViewModel.SelectedJobTemplate.Name);

            //Title
            AddQuestion(CreateNewJobViewModel.CreateNewJobQuestions.JobTitle, "Job Title", true, _createNewJobViewModel.NewJobTitle);

            //Ref
            if (_createNewJobViewModel.SelectedJobTemplate.GenericInfo.RefRequired != RefRequiredEnum.Hidden)
                //not hidden, so this field needs to be added
            {
                // Each optional field is shown for any setting except Hidden, so a required or
                // optional field both get a row.
                AddQuestion(CreateNewJobViewModel.CreateNewJobQuestions.JobRef, "Job Reference", true, _createNewJobViewModel.NewJobReference);
            }

            if (_createNewJobViewModel.SelectedJobTemplate.GenericInfo.RefIntRequired != RefRequiredEnum.Hidden)
                //not hidden, so this field needs to be added
            {
                // The integer reference is shown as text through ToString.
                AddQuestion(CreateNewJobViewModel.CreateNewJobQuestions.JobRefInt, "Job Reference Int", true,
                    _createNewJobViewModel.NewJobReferenceInt.ToString());
            }

            if (_createNewJobViewModel.SelectedJobTemplate.GenericInfo.DocketNumberRequired != RefRequiredEnum.Hidden)
                //not hidden, so this field needs to be added
            {
                AddQuestion(CreateNewJobViewModel.CreateNewJobQuestions.Docket, "Job Docket Number", true, _createNewJobViewModel.NewJobDocketNumber);
            }

            //Division
            if (_createNewJobViewModel.NewJobDivisionList != null)
            {
                // Shown only when a division list exists; with no division chosen yet, the answer
                // is shown empty.
                AddQuestion(CreateNewJobViewModel.CreateNewJobQuestions.Division, "Division", true,
                    _createNewJobViewModel.NewJobDivision != null ? _createNewJobViewModel.NewJobDivision.Name : string.Empty);
            }

            //Customer
            if (_createNewJobViewModel.IsCustomerRequiredForJobTemplate)
            {
                // A non-empty customer list means the customer is picked from it, and the address
                // is editable only when the view model allows. An empty list lets the user type
                // both name and address.
                if (_createNewJobViewModel.NewJobCustomerList.ListItems.Count > 0)
                {
                    AddQuestion(CreateNewJobViewModel.CreateNewJobQuestions.JobCustomer, "Customer", true,
                        _createNewJobViewModel.NewJobCustomerName);

                    if (_createNewJobViewModel.IsNewJobCustomerAddressEditable)
                    {
                        AddQuestion(CreateNewJobViewModel.CreateNewJobQuestions.CustomerAddress, "Customer Address", true,
                            _createNewJobViewModel.NewJobCustomerAddress);
                    }
                    else
                    {
                        AddQuestion(CreateNewJobViewModel.CreateNewJobQuestions.CustomerAddress, "Customer Address", false,
                            _createNewJobViewModel.NewJobCustomerAddress);
                    }
                }
                else
                {
                    //user can type a name
                    AddQuestion(CreateNewJobViewModel.CreateNewJobQuestions.CustomerName, "Customer", true,
                        _createNewJobViewModel.NewJobCustomerName);

                    AddQuestion(CreateNewJobViewModel.CreateNewJobQuestions.CustomerAddress, "Customer Address", true,
                        _createNewJobViewModel.NewJobCustomerAddress);
                }
            }
        }

        /// <summary>
        /// Editable rows carry the question in a Holder and get a click handler. Read-only rows get
        /// neither, so tapping them does nothing.
        /// </summary>
        private void AddQuestion(CreateNewJobViewModel.CreateNewJobQuestions question, string questionText, bool editable, string answer)
        {
            if (editable)
            {
                _activity.AddQuestion(_layout, null, questionText, answer, true, 0,
                    new Holder<CreateNewJobViewModel.CreateNewJobQuestions>(question), (obj, e) =>
                    {
                        if (_scroller != null)
                        {
                            // Saved so OnResume can scroll back to this field when the
                            // QuestionFragment returns.
                            _createNewJobViewModel.LastScrollerYPosition = _scroller.ScrollY;
                        }

                        // The question is read back from the Holder passed above, so one handler
                        // serves every row.
                        _createNewJobViewModel.AskSingleQuestion(((Holder<CreateNewJobViewModel.CreateNewJobQuestions>)obj).Value);
                        _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
                    });
            }
            else
            {
                _activity.AddQuestion(_layout, null, questionText, answer, true);
            }
        }

        #endregion
    }
}
