/*
 * Shows the choices for the current list question as rows of radio buttons for single-select
 * questions or check boxes for multi-select ones, and saves taps back into the answered question.
 * The list comes from the question's own standalone list or from the list model. It is filtered by
 * the view model's search string, then sorted. LoadList runs once when the view is created and
 * again on each "SearchStringChanged" notification while the fragment is resumed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Object = Java.Lang.Object;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    public class QuestionListFragment : Fragment
    {
        readonly QuestionsViewModel _viewModel = ServiceContainer.Resolve<QuestionsViewModel>();
        LinearLayout _layList;
        /// <summary>
        /// Built only for single-select questions. Each button sits in its own row layout rather
        /// than a shared radio group, so SingleItemClick uses this list to uncheck the others.
        /// </summary>
        List<RadioButton> _radioButtons;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.ListFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            View.FindViewById<TextView>(Resource.Id.tvTitle).Visibility = ViewStates.Gone;
            _layList = View.FindViewById<LinearLayout>(Resource.Id.layList);
            LoadList();
        }

        public override void OnResume()
        {
            base.OnResume();
            // Attached only while resumed and detached in OnPause, so search changes rebuild the
            // list only while the fragment is showing, and the handler is never attached twice.
            _viewModel.PropertyChanged += QuestionViewModelPropertyChanged;
        }

        public override void OnPause()
        {
            base.OnPause();
            _viewModel.PropertyChanged -= QuestionViewModelPropertyChanged;
            ((BaseActivity)Activity).HideKeyboard(_layList);
        }

        private void LoadList()
        {
            // Old rows are removed first because each search change reruns this method. With no
            // current question the list stays empty.
            _layList.RemoveAllViews();
            if (_viewModel.CurrentQuestionAnswered != null)
            {
                var activity = Activity as BaseActivity;
                bool isSingle = !_viewModel.CurrentQuestionAnswered.Question.MultiSelect;
                var answers = _viewModel.CurrentQuestionAnswered.MultiAnswers;
                if (isSingle)
                {
                    _radioButtons = new List<RadioButton>();
                }
                // A standalone list on the answered question takes precedence over the list
                // model's list for the question's ListId. If both are null, no rows are added.
                IList list = _viewModel.CurrentQuestionAnswered.StandaloneQuestionList ?? _viewModel.ListModel.GetListNoDownload(_viewModel.CurrentQuestionAnswered.Question.ListId);
                if (list != null)
                {
                    List<IListItem> listItems;
                    if (!String.IsNullOrEmpty(_viewModel.SearchString))
                    {
                        // The match ignores case because both sides are lowered. For example, a
                        // search of "AB" keeps an item named "Cable", since "cable" contains "ab".
                        listItems = list.ListItems.Where(i => i.Name.ToLower().Contains(_viewModel.SearchString.ToLower())).ToList();
                    }
                    else
                    {
                        listItems = list.ListItems.ToList();
                    }
                    if (_viewModel.CurrentQuestionAnswered.SortDelegate == null)
                    {
                        // Without a sort delegate, List.Sort uses the default comparer, so the
                        // list items must be comparable on this path.
                        listItems.Sort();
                    }
                    else
                    {
                        listItems = _viewModel.CurrentQuestionAnswered.SortDelegate(listItems);
                    }

                    foreach (var item in listItems)
                    {
                        var layItem = new RelativeLayout(activity);
                        // Each item adds two children to the list: a row of ListItemHeight and a
                        // spacer of ListSpacerHeight.
                        _layList.AddView(layItem, ViewGroup.LayoutParams.MatchParent, activity.ViewModelMain.ListItemHeight);
                        _layList.AddView(new Space(activity), ViewGroup.LayoutParams.MatchParent,
                                         activity.ViewModelMain.ListSpacerHeight);
                        CompoundButton button = null;
                        if (isSingle)
                        {
                            button = new RadioButton(activity);
                            _radioButtons.Add(button as RadioButton);
                            button.Click += SingleItemClick;
                        }
                        else
                        {
                            button = new CheckBox(activity);
                            button.Click += MultipleItemClick;
                        }
                        button.SetBackgroundColor(Color.ParseColor("#272B34"));
                        button.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, activity.ViewModelMain.ListItemHeight);
                        button.SetTextColor(Resources.GetColor(Resource.Color.text));
                        button.Text = "   " + item.Name;
                        // The item id, as text, links the button back to the data: it is matched
                        // against stored answers below and passed to the click handlers.
                        button.Tag = item.ItemId.ToString();
                        // The button is pre-checked when a stored answer's text equals this item's
                        // id. Single-select questions are checked against MultiAnswers too.
                        if (answers.Find(i => i.QuestionAnswer == item.ItemId.ToString()) != null)
                        {
                            button.Checked = true;
                        }
                        layItem.AddView(button);
                        activity.SetGeneralTypeface(button);
                    }
                }
            }
        }

        private void SingleItemClick(object sender, EventArgs e)
        {
            var radio = sender as RadioButton;
            _viewModel.CurrentQuestionAnswered.Answer = new Answer(_viewModel.CurrentQuestionAnswered.Question.ItemId, radio.Tag.ToString());
            // The answer is replaced with the tapped item's id. Then every radio button whose Tag
            // object is not the tapped one's is unchecked, which gives single-choice behaviour by
            // hand.
            _radioButtons.Where(rb => rb.Tag != radio.Tag).ToList().ForEach(rb => rb.Checked = false);
        }

        private void MultipleItemClick(object sender, EventArgs e)
        {
            var checkBox = sender as CheckBox;
            _viewModel.CurrentQuestionAnswered.ListMultiSelectionAnswered(checkBox.Tag.ToString(), checkBox.Checked);
        }

        private void QuestionViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("SearchStringChanged"))
            {
                // The rebuild is marshalled onto the UI thread, because view changes must run
                // there.
                Activity.RunOnUiThread(LoadList);
            }
        }
    }
}
