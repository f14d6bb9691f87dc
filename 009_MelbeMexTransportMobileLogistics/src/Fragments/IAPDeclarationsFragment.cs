/*
 * Shows the IAP declarations held by the declarations view model as a tappable list, with one row
 * for each mass or comment declaration, and opens the matching edit screen. OnResume subscribes to
 * the model's DeclarationListChanged event, builds the list and sets up the Declare and Comment
 * buttons. OnPause removes that handler again. A list change rebuilds the rows on the UI thread.
 * Before the edit fragment replaces this one, a tap on a row or button fills in the view model
 * that the edit fragment resolves from ServiceContainer.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    #region Using Directives

    using global::Android.App;
    using global::Android.OS;
    using global::Android.Views;
    using global::Android.Widget;
    using log4net;
    using ViewModels;
    using Data.IAP;
    using Data;
    using Utilities;
    using Activities;

    #endregion

    public class IAPDeclarationsFragment : Fragment
    {
        private ILog _log = LogManager.GetLogger(typeof(IAPDeclarationsFragment));
        private readonly IAPDeclarationsViewModel _iapDeclarationsViewModel = ServiceContainer.Resolve<IAPDeclarationsViewModel>();
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        /// <summary>
        /// Read once, when the fragment is constructed. It sets the locale used to format each
        /// row's timestamp.
        /// </summary>
        private Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;
        /// <summary>
        /// Set in OnAttach. It is null if the host activity is not a BaseActivity.
        /// </summary>
        BaseActivity _activity;

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
        }

        public override void OnResume()
        {
            base.OnResume();

            _log.Debug("IAPDeclarationsFragment OnResume");
            // The subtitle typeface is applied again on each resume, on the UI thread.
            _activity.RunOnUiThread(()=>
                {
                    _activity.SetTypefaceToSettings(View.FindViewById<TextView>(Resource.Id.tvSubTitle));
                });

            // The handler is added only when a model exists at resume time. OnPause applies the
            // same null check before it removes the handler.
            if (_iapDeclarationsViewModel.IAPModel != null)
                _iapDeclarationsViewModel.IAPModel.DeclarationListChanged += DeclarationListChanged;
            // The list is rebuilt on every resume, so edits made on a child screen show up on
            // return.
            LoadDeclarationsList();

            // The button bar is rebuilt for this screen. With no IAPModel it is left empty, so no
            // new declaration can be started.
            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                if (_iapDeclarationsViewModel.IAPModel != null)
                {
                    _buttonsViewModel.AddButton("Declare", Resource.Drawable.mass, (sender, e) => ShowDeclareMassNew());
                    _buttonsViewModel.AddButton("Comment", Resource.Drawable.message, (sender, e) => ShowDeclareCommentNew());
                }
            });
        }

        /// <summary>
        /// The model can raise this from any thread, and LoadDeclarationsList touches views, so the
        /// rebuild is posted to the UI thread.
        /// </summary>
        private void DeclarationListChanged(MelbeMex.Transport.Mobile.Logistics.Services.Models.IAPModel iapModel)
        {
            _activity.RunOnUiThread(() =>
            {
                LoadDeclarationsList();
            });
        }

        public override void OnPause()
        {
            _log.Debug("CompletedPalletSummaryFragment OnPause");
            base.OnPause();
            // Unsubscribing here pairs with OnResume, so repeated resume and pause cycles never
            // stack duplicate handlers.
            if (_iapDeclarationsViewModel.IAPModel != null)
                _iapDeclarationsViewModel.IAPModel.DeclarationListChanged -= DeclarationListChanged;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.DeclarationListFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            tvTitle.Text = "IAP";

            _activity.RunOnUiThread(() =>
            {
                _activity.SetTitleTypeface(tvTitle);
                _activity.SetTypefaceToSettings(View.FindViewById<TextView>(Resource.Id.tvSubTitle));
            });
        }

        /// <summary>
        /// Opening an existing comment copies its code, text and description into the comment view
        /// model, so the edit screen starts from those values.
        /// </summary>
        private void ShowDeclareComment(DeclarationComment declaration)
        {
            IAPDeclareCommentViewModel viewModel = ServiceContainer.Resolve<IAPDeclareCommentViewModel>();
            viewModel.CommentCode = declaration.CommentCode;
            viewModel.CommentCodeText = declaration.Comment;
            viewModel.CommentCodeDescription = declaration.CommentDescription;

            _activity.ReplaceContentFragment(new MelbeMex.Transport.Mobile.Logistics.Fragments.IAPDeclareCommentFragment(), "IAPDeclareComment");
        }

        /// <summary>
        /// Clears the comment view model so that values from an earlier edit do not carry into a
        /// new comment.
        /// </summary>
        private void ShowDeclareCommentNew()
        {
            IAPDeclareCommentViewModel viewModel = ServiceContainer.Resolve<IAPDeclareCommentViewModel>();
            viewModel.CommentCode = null;
            viewModel.CommentCodeText = "";
            viewModel.CommentCodeDescription = "";

            _activity.ReplaceContentFragment(new MelbeMex.Transport.Mobile.Logistics.Fragments.IAPDeclareCommentFragment(), "IAPDeclareComment");
        }

        /// <summary>
        /// An existing mass declaration is reopened as a manual one: OBM is turned off and all
        /// three manual flags are set, so no OBM value overwrites the stored fields.
        /// </summary>
        private void ShowDeclareMass(DeclarationMass declaration)
        {
            IAPDeclareMassViewModel viewModel = ServiceContainer.Resolve<IAPDeclareMassViewModel>();
            viewModel.OBMDeclaration = false;
            viewModel.ManualTCMDeclare = true;
            viewModel.ManualCategoryDeclare = true;
            viewModel.ManualAxlesDeclare = true;

            viewModel.VehicleCategory = declaration.VehicleCategoryCode;
            viewModel.NumberOfAxles = declaration.AxleCount;

            // For example, a TCM of "42.5" gives a mass of 42.5 and NoLoad false, while an empty
            // or non-numeric TCM gives null and NoLoad true.
            float numberValue;
            if (float.TryParse(declaration.TCM, out numberValue))
            {
                viewModel.TotalCombinedMass = numberValue;
                viewModel.NoLoad = false;
            }
            else
            {
                viewModel.TotalCombinedMass = null;
                viewModel.NoLoad = true;
            }

            _activity.ReplaceContentFragment(new MelbeMex.Transport.Mobile.Logistics.Fragments.IAPDeclareMassFragment(), "IAPDeclareMass");
        }

        private void ShowDeclareMassNew()
        {
            IAPDeclareMassViewModel viewModel = ServiceContainer.Resolve<IAPDeclareMassViewModel>();
            // Reset clears the mass view model before a new declaration is started.
            viewModel.Reset();

            _activity.ReplaceContentFragment(new MelbeMex.Transport.Mobile.Logistics.Fragments.IAPDeclareMassFragment(), "IAPDeclareMass");
        }



        /// <summary>
        /// Clears and rebuilds the whole list. Each declaration adds a row and then a spacer, so n
        /// declarations give 2n children in layList.
        /// </summary>
        private void LoadDeclarationsList()
        {
            var layList = View.FindViewById<LinearLayout>(Resource.Id.layList);

            layList.RemoveAllViews();

            foreach (var declaration in _iapDeclarationsViewModel.Declarations)
            {
                var layItem = new RelativeLayout(_activity);
                layList.AddView(layItem, ViewGroup.LayoutParams.MatchParent, _activity.ViewModelMain.ListItemHeight);
                layList.AddView(new Space(_activity), ViewGroup.LayoutParams.MatchParent, _activity.ViewModelMain.ListSpacerHeight);

                // The two-argument Inflate attaches the row layout to layItem, so item is the
                // container that holds ivLogo and tvText.
                var item = LayoutInflater.From(_activity).Inflate(Resource.Layout.DeclarationListItemLayout, layItem);

                var ivLogo = item.FindViewById<ImageView>(Resource.Id.ivLogo);
                var tvText = item.FindViewById<TextView>(Resource.Id.tvText);

                {
                    // The two braced blocks let each cast reuse the name d. A declaration that is
                    // neither type keeps the layout's default icon and text but is not clickable.
                    var d = declaration as DeclarationMass;
                    if (d != null)
                    {
                        // Any state other than Submitted gets the red icon, which marks
                        // declarations that are not yet submitted.
                        if (d.State == DeclarationState.Submitted)
                            ivLogo.SetImageResource(Resource.Drawable.mass);
                        else
                            ivLogo.SetImageResource(Resource.Drawable.massRed);

                        // An empty TCM, or one that parses to zero, is shown as "no load". For
                        // example, "0" shows "no load" and "12.5" shows "12.5 tonnes".
                        if (d.TCM.Length == 0 || float.Parse(d.TCM) == 0)
                            tvText.Text = Utility.ToLocalString(d.DisplayTimeStamp, locality, DateTimeFormatType.ShortDayMonthYearHourMinute) + " " + d.State + ": " + d.VehicleCategory + ", " + d.AxleCount + " axles, no load";
                        else
                            tvText.Text = Utility.ToLocalString(d.DisplayTimeStamp, locality, DateTimeFormatType.ShortDayMonthYearHourMinute) + " " + d.State + ": " + d.VehicleCategory + ", " + d.AxleCount + " axles, " + d.TCM + " tonnes";
                        // d is scoped to this iteration, so each row's click handler opens its own
                        // declaration.
                        layItem.Click += (sender, e) => ShowDeclareMass(d);
                    }
                }

                {
                    var d = declaration as DeclarationComment;
                    if (d != null)
                    {
                        if (d.State == DeclarationState.Submitted)
                            ivLogo.SetImageResource(Resource.Drawable.message);
                        else
                            ivLogo.SetImageResource(Resource.Drawable.messageRed);
                        tvText.Text = Utility.ToLocalString(d.DisplayTimeStamp, locality, DateTimeFormatType.ShortDayMonthYearHourMinute) + " " + d.State + ": " + d.CommentDescription;
                        // Comments longer than 50 characters are cut to their first 47 characters
                        // plus "...". A 60-character comment shows 47 characters and the ellipsis,
                        // and an empty comment adds nothing.
                        if (d.Comment.Length > 50)
                            tvText.Text += " (" + d.Comment.Substring(0, 47) + "...)";
                        else if (d.Comment.Length > 0)
                            tvText.Text += " (" + d.Comment + ")";
                        layItem.Click += (sender, e) => { ShowDeclareComment(d); };
                    }
                }

                _activity.SetGeneralTypeface(tvText);
            }
        }
    }
}
