/*
 * Edit screen for a comment declaration, with two rows for the comment code and the description.
 * Both rows are drawn from the comment view model. Tapping a row makes the view model ask that
 * single question and opens QuestionFragment. On return, OnResume redraws the rows, and so does
 * any PropertyChanged event while this screen is resumed. Submit checks the fields, finds the
 * matching comment code entry, sends the comment through IAPModel and pops back to the "IAP" back
 * stack entry.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    #region Using Directives

    using System;
    using global::Android.App;
    using global::Android.OS;
    using global::Android.Views;
    using global::Android.Widget;
    using ViewModels;
    using Utilities;
    using log4net;
    using Activities;
    using Services.Comms.NecProtocol;

    #endregion

    public class IAPDeclareCommentFragment : Fragment
    {
        private static ILog _log = LogManager.GetLogger(typeof(IAPDeclareCommentFragment));
        private IAPDeclareCommentViewModel _viewModel = ServiceContainer.Resolve<IAPDeclareCommentViewModel>();
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        BaseActivity _activity;
        LinearLayout _layList;

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.DeclareCommentFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            // Must be found here, because SetFieldValues in OnResume clears and fills this layout.
            _layList = View.FindViewById<LinearLayout>(Resource.Id.layList);

            TextView tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            tvTitle.Text = "IAP: SD Comment";
            _activity.SetTitleTypeface(tvTitle);
        }

        public override void OnResume()
        {
            base.OnResume();

            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton("Submit", Resource.Drawable.ok, (sender, e) => SubmitDeclaration());
                _buttonsViewModel.AddButton("Cancel", Resource.Drawable.cancel, (sender, e) => CancelDeclaration());
            });

            // Fields are drawn first and the handler is attached afterwards. OnPause detaches it,
            // so the hidden screen is not redrawn.
            SetFieldValues();
            _viewModel.PropertyChanged += _viewModel_PropertyChanged;
        }

        public override void OnPause()
        {
            base.OnPause();
            _viewModel.PropertyChanged -= _viewModel_PropertyChanged;
        }

        void _viewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // PropertyChanged may arrive off the UI thread, so the redraw is posted to it.
            _activity.RunOnUiThread(() => { SetFieldValues(); });
        }

        private void SetFieldValues()
        {
            // Both rows are rebuilt from scratch on every change, in a fixed order: code first,
            // then description.
            _layList.RemoveAllViews();
            AddListItem(IAPDeclareCommentViewModel.IAPDeclareCommentQuestions.CommentCode);
            AddListItem(IAPDeclareCommentViewModel.IAPDeclareCommentQuestions.Description);
        }

        private void SubmitDeclaration()
        {
            string validationErrors = "";
            if (_viewModel.CommentCode == null)
            {
                validationErrors += "Comment Code & ";
            }

            // Free text is required only when the chosen code's description is "Other".
            if (string.IsNullOrEmpty(_viewModel.CommentCodeText) && _viewModel.CommentCodeDescription == "Other")
            {
                validationErrors += "Comment Text & ";
            }

            if (validationErrors != "")
            {
                // Removes the trailing "& " before " invalid" is appended. For example, "Comment
                // Code & Comment Text & " becomes "Comment Code & Comment Text " and then gains "
                // invalid".
                validationErrors = validationErrors.Substring(0, validationErrors.Length - 2);
                validationErrors += " invalid";
                _activity.Message("IAP", validationErrors, null);
            }
            else
            {
                try
                {
                    CE_IAP_SD_COMMENT_UPDATE.CommentCodeItem commentCode = null;
                    // Scans every code entry. The last match wins, and with no match commentCode
                    // stays null.
                    foreach (CE_IAP_SD_COMMENT_UPDATE.CommentCodeItem code in _viewModel.IAPModel.CommentCodes)
                    {
                        if (code.CommentCode == _viewModel.CommentCode)
                        {
                            commentCode = code;
                        }
                    }

                    // The screen pops only after the send returns. If it throws, the message is
                    // shown and the screen stays open.
                    _viewModel.IAPModel.SendDeclarationComment(commentCode, _viewModel.CommentCodeText);
                    this.FragmentManager.PopBackStack("IAP", PopBackStackFlags.None);
                }
                catch (Exception ex)
                {
                    _activity.Message("IAP", ex.Message, null);
                }
            }
        }

        private void CancelDeclaration()
        {
            try
            {
                // Pops every entry above the one named "IAP", which returns to the declarations
                // list whether or not a question screen was opened in between.
                this.FragmentManager.PopBackStack("IAP", PopBackStackFlags.None);
            }
            catch (Exception ex)
            {
                _activity.Message("IAP", ex.Message, null);
            }
        }

        private void AddListItem(IAPDeclareCommentViewModel.IAPDeclareCommentQuestions question)
        {
            string questionText = null;
            string text = null;

            switch (question)
            {
                case IAPDeclareCommentViewModel.IAPDeclareCommentQuestions.CommentCode:
                    questionText = "Comment Code";
                    text = _viewModel.CommentCodeDescription;
                    break;
                case IAPDeclareCommentViewModel.IAPDeclareCommentQuestions.Description:
                    questionText = "Description";
                    text = _viewModel.CommentCodeText;
                    break;
            }

            // The Holder carries the question enum as the row's tag. The click handler unwraps it
            // to ask that question and then opens the question screen.
            _activity.AddQuestion(_layList, null, questionText, text, false, 0, new Holder<IAPDeclareCommentViewModel.IAPDeclareCommentQuestions>(question), (obj, e) =>
                {
                    _viewModel.AskSingleQuestion(((Holder<IAPDeclareCommentViewModel.IAPDeclareCommentQuestions>)obj).Value);
                    _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
                }, true);
        }
    }
}
