/*
 * Answers a barcode question with one or more rows, each made of a text box, a delete icon and a
 * scan button that fills the box from the camera through ZXing's MobileBarcodeScanner. UpdateUi
 * rebuilds every row from CurrentQuestionAnswered.MultiAnswers in the shared QuestionsViewModel.
 * Each row's text box and delete icon carry the Answer they belong to in a Holder tag, and
 * UpdateAnswer writes typed or scanned text back into that Answer or creates one. The parent's Add
 * button reaches this fragment through the view model's "AddButtonPressed" property change, which
 * is only handled between OnResume and OnPause. The keyboard's Next action validates the question
 * and moves on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using log4net;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using ZXing.Mobile;
using View = Android.Views.View;
using Android.Views.InputMethods;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    public class QuestionBarCodeFragment : Fragment, TextView.IOnEditorActionListener
    {
        ILog _log = LogManager.GetLogger(typeof(QuestionBarCodeFragment));
        private readonly QuestionsViewModel _viewModel = ServiceContainer.Resolve<QuestionsViewModel>();
        private BaseActivity _activity;
        private MobileBarcodeScanner _scanner;
        private LinearLayout _topLayout;

        /// <summary>
        /// Holds the delete icon that was hidden because its row was the only one, so it can be
        /// shown again once a second row is added. Only the most recently hidden icon is kept.
        /// </summary>
        private ImageView _deleteViewHidden;

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
            // The scanner is initialised with the application here, before OnViewCreated creates
            // the MobileBarcodeScanner instance.
            MobileBarcodeScanner.Initialize(activity.Application);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.QuestionMultiFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            _topLayout = View.FindViewById<LinearLayout>(Resource.Id.questionsAnchor);
            _scanner = new MobileBarcodeScanner();

            UpdateUi();
            _activity.SetTitleTypeface(_topLayout);
        }

        public override void OnResume()
        {
            base.OnResume();
            // Paired with the unsubscribe in OnPause, so Add requests are only handled while this
            // fragment is in the foreground.
            _viewModel.PropertyChanged += _viewModel_PropertyChanged;
        }

        public override void OnPause()
        {
            base.OnPause();
            _viewModel.PropertyChanged -= _viewModel_PropertyChanged;
            _activity.HideKeyboard(_topLayout);
        }

        /// <summary>
        /// Runs for keyboard actions on any row. The text is saved first so validation sees the
        /// latest value. Returning false leaves the system's default handling of the action in
        /// place.
        /// </summary>
        public bool OnEditorAction(TextView v, ImeAction actionId, KeyEvent e)
        {
            UpdateAnswer(v);

            if (actionId == ImeAction.Next)
            {
                _activity.HideKeyboard(v);

                // The question advances only when there is no validation message and the answer is
                // correct. Otherwise the user stays on this question.
                var validation = _viewModel.IsCurrentQuestionAnswered();
                if (!string.IsNullOrEmpty(validation))
                {
                    _activity.Message("VALIDATION", validation);
                }
                else if (_viewModel.IsCurrentQuestionCorrect())
                {
                    _viewModel.NextButtonPressed();
                }
            }
            return false;
        }

        void _viewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "AddButtonPressed")
            {
                _log.InfoFormat("adding new answer");
                // The empty answer is added to the model before its row is built, so the row's
                // tags point at it. The returned scan button is then clicked to open the camera
                // straight away.
                var a = new Answer(_viewModel.CurrentQuestionAnswered.Question.ItemId, "");
                _viewModel.CurrentQuestionAnswered.AddMultiAnswer(a);
                if (_deleteViewHidden != null)
                {
                    _deleteViewHidden.Visibility = ViewStates.Visible;
                }
                AddBarCodeControl(a, false).PerformClick();
            }
        }

        private void UpdateUi()
        {
            // The whole list is rebuilt from the model on each call, for example after a delete.
            _topLayout.RemoveAllViews();

            if (_viewModel.CurrentQuestionAnswered != null)
            {
                List<Answer> answers = _viewModel.CurrentQuestionAnswered.MultiAnswers;

                _log.InfoFormat("question has {0} answers",  answers.Count );

                // With no answers yet, one untagged row is shown with its delete icon hidden. Its
                // first text change creates the answer through UpdateAnswer.
                if (answers.Count == 0)
                {
                    AddBarCodeControl(null, true);
                    return;
                }
                // Example: with one answer its delete icon is hidden, so the last row cannot be
                // removed. With two or more answers, every row can be deleted.
                var hideDelete = answers.Count == 1;
                foreach (var a in answers)
                {
                    AddBarCodeControl(a, hideDelete);
                }
            }
        }

        LinearLayout AddBarCodeControl(Answer answer, bool hideDelete)
        {
            // The row is inflated with attachToRoot set to false and then added by hand. This
            // means the method holds the row view itself rather than the parent.
            var view = LayoutInflater.From(Activity).Inflate(Resource.Layout.QuestionBarCodeLayout, _topLayout, false);
            _topLayout.AddView(view);

            var textEntry = view.FindViewById<EditText>(Resource.Id.questionTextEntry);
            textEntry.ImeOptions = ImeAction.Next;
            textEntry.SetOnEditorActionListener(this);
            if (answer != null)
            {
                textEntry.Text = answer.QuestionAnswer;
                // The tag ties the text box to the Answer it edits.
                textEntry.Tag = new Holder<Answer>(answer);
            }
            // Every keystroke and every scan result goes through UpdateAnswer, which keeps the
            // model in step with the box.
            textEntry.TextChanged += (sender, e) =>
            {
                var editText = (TextView)sender;
                UpdateAnswer(editText);
            };
            _activity.SetGeneralTypeface(textEntry);

            var img = view.FindViewById<ImageView>(Resource.Id.delete);
            if (hideDelete)
            {
                img.Visibility = ViewStates.Invisible;
                _deleteViewHidden = img;
            }

            if (answer != null)
            {
                img.Tag = new Holder<Answer>(answer);
            }
           
            img.Click += (sender, e) =>
            {
                // An untagged icon, meaning a row with no Answer yet, removes nothing but still
                // rebuilds the list.
                if (((ImageView)sender).Tag != null)
                {
                    var a1 = ((Holder<Answer>)((ImageView)sender).Tag).Value;
                    _viewModel.CurrentQuestionAnswered.RemoveMultiAnswer(a1);
                }
                UpdateUi();
            };


            LinearLayout scanButton = view.FindViewById<LinearLayout>(Resource.Id.layButton);
            // The scan button carries its own row's text box in Tag, so the shared handler knows
            // which field to fill.
            scanButton.Tag = textEntry;
            scanButton.Click += async (sender, e) =>
            {
                _scanner.UseCustomOverlay = false;
                _scanner.TopText = "Hold the camera up to the barcode\nAbout 6 inches away";
                _scanner.BottomText = "Wait for the barcode to automatically scan!";
                
                var v1 = ((LinearLayout)sender).Tag as TextView;
                // The scan waits for the camera. A null result or empty text leaves the field as
                // it was. Setting Text fires TextChanged, which saves the value.
                var result = await _scanner.Scan();
                if (result != null && !string.IsNullOrEmpty(result.Text))
                {
                    v1.Text = result.Text;
                }
            };

            _activity.AddListSpace(_topLayout);

            return scanButton;
        }

        /// <summary>
        /// The Holder tag decides the path. A tagged box updates its Answer in place, and an
        /// untagged box takes one of three branches depending on the existing answers and the text.
        /// </summary>
        private void UpdateAnswer(TextView textView)
        {
            _log.InfoFormat("updateAnswer called with barcode {0}", textView.Text);
            if (textView.Tag != null)
            {
                var answer = ((Holder<Answer>)textView.Tag).Value;
                _log.InfoFormat("updating exisitng answer {0} with barcode {1}", answer.QuestionAnswer, textView.Text);
                answer.QuestionAnswer = textView.Text;
            }
            else
            {
                // Answers already exist but this box has none: a new Answer is inserted at the
                // start of the list and tagged onto the box, so later edits update it in place.
                if (_viewModel.CurrentQuestionAnswered.MultiAnswers.Count > 0)
                {
                    var a = new Answer(_viewModel.CurrentQuestionAnswered.Question.ItemId, textView.Text);
                    _viewModel.CurrentQuestionAnswered.InsertMultiAnswerAtStart(a);
                    textView.Tag = new Holder<Answer>(a);
                }
                else if (string.IsNullOrWhiteSpace(textView.Text))
                {
                    _log.InfoFormat("Clear answer");
                    _viewModel.CurrentQuestionAnswered.ClearAnswer();
                }
                else
                {
                    _log.InfoFormat("Create new answer with barcode {0}", textView.Text);
                    // No answers and some text: the new Answer is assigned to the question's
                    // Answer property and tagged onto the box, so the next edit takes the tagged
                    // path.
                    var a = new Answer(_viewModel.CurrentQuestionAnswered.Question.ItemId, textView.Text);
                    _viewModel.CurrentQuestionAnswered.Answer = a;
                    textView.Tag = new Holder<Answer>(a);
                }
            }
        }
    }
}
