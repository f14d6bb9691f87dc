/*
 * Shows the phonebook being amended, taken from the phone view model, with edit and delete icons
 * on each row and Save and Add buttons. Edit and Add hand the change to the view model and then
 * call LoadStep. For the name or number steps of an add or an edit, LoadStep replaces this list
 * with a QuestionFragment, and OnResume calls it again so a pending step carries on. Delete
 * removes the item from both the view model and the adapter. Save submits the phonebook and pops
 * the back stack. Rows whose action is add, edit or delete get a highlight color.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using log4net;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using System.Collections.Generic;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Phone
{
    public class EditPhonebookFragment : GenericListFragment<EditPhoneItem>
    {
        private readonly PhoneViewModel _phoneViewModel = ServiceContainer.Resolve<PhoneViewModel>();

        protected ButtonsViewModel.Button _addButton;
        protected ButtonsViewModel.Button _nextButton;

        public EditPhonebookFragment()
            : base()
        {            
            // The buttons are built once per fragment, with their handlers passed as method
            // groups.
            _addButton = new ButtonsViewModel.Button("Add", Resource.Drawable.plus, Add_Click);
            _nextButton = new ButtonsViewModel.Button("Save", Resource.Drawable.save, Next_Click);
        }
            
        protected override void InitialiseItemView(View view)
        {
            // The icon handlers carry no item; each click finds its row through the icon's parent
            // view at the moment of the click.
            ImageView editIcon = view.FindViewById<ImageView>(Resource.Id.iconEdit);
            ImageView deleteIcon = view.FindViewById<ImageView>(Resource.Id.iconDelete);

            editIcon.Click += IconEdit_Click;
            deleteIcon.Click += IconDelete_Click;

            // Uses the single standard row height from the main view model.
            view.LayoutParameters = new AbsListView.LayoutParams(ViewGroup.LayoutParams.MatchParent, (Activity as BaseActivity).ViewModelMain.ListItemHeight);
        }

        protected override void UpdateItemViewValue(EditPhoneItem item, View view)
        {
            view.FindViewById<TextView>(Resource.Id.listItemTitle).Text = string.Format("{0} - {1}", item.Name, item.PhoneNumber);

            switch(item.Action)
            {
                case MelbeMex.Transport.GenericProtocol.Logistics.Lists.EditPhoneItem.PhoneEditAction.Add:
                case MelbeMex.Transport.GenericProtocol.Logistics.Lists.EditPhoneItem.PhoneEditAction.Edit:
                case MelbeMex.Transport.GenericProtocol.Logistics.Lists.EditPhoneItem.PhoneEditAction.Delete:

                    // any changes made in app should be highlighted until the next update
                    view.SetBackgroundColor(
                        Android.Graphics.Color.ParseColor("#4c7bc1"));
                    break;

                // Any other action, including no pending change, gets the default dark background.
                default:
                    view.SetBackgroundColor(
                        Android.Graphics.Color.ParseColor("#272B34"));
                    break;
            }
        }

        protected override int ListViewItemResourceID
        {
            get { return Resource.Layout.EditPhoneBookItemLayout; }
        }

        protected override IList<EditPhoneItem> ListViewItems
        {
            get
            {
                // Returns the view model's list itself, with no copy and no ordering.
                return _phoneViewModel.DisplayPhonebookToAmend;
            }
        }

        protected override string Title
        {
            get { return "DRIVER PHONEBOOK"; }
        }

        public override void OnResume()
        {
            base.OnResume();

            LoadStep();
        }

        private void IconEdit_Click(Object sender, EventArgs e)
        {
            var clickedView = sender as ImageView;

            if (clickedView != null)
            {
                // The position comes from the icon's parent, which is taken to be the row view;
                // the adapter item at that position is the one edited.
                int position = _listView.GetPositionForView(clickedView.Parent as View);
                EditPhoneItem item = _adapter.GetItem(position);

                // edit
                _phoneViewModel.EditPhonebook(item);
                LoadStep();
            }
        }

        private void IconDelete_Click(Object sender, EventArgs e)
        {
            var clickedView = sender as ImageView;

            if (clickedView != null)
            {
                int position = _listView.GetPositionForView(clickedView.Parent as View);
                EditPhoneItem item = _adapter.GetItem(position);

                // delete
                _phoneViewModel.RemovePhonebook(item);
                // Also removed from the adapter, so the row disappears at once without rebuilding
                // the list.
                _adapter.Remove(item);
            }
        }

        private void ReloadItems()
        {
        }

        private void Next_Click(object sender, EventArgs e)
        {
            // submit phonebook
            _phoneViewModel.SubmitPhonebook();

            // Leaves the screen straight after SubmitPhonebook by popping the fragment back stack.
            FragmentManager.PopBackStack();
        }

        private void Add_Click(object sender, EventArgs e)
        {
            // add
            _phoneViewModel.AddPhonebook();

            LoadStep();
        }

        protected override void InitialiseButtons()
        {
            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();

                // Save is added before Add, which fixes their order in the button bar.
                _buttonsViewModel.AddButton(_nextButton);
                _buttonsViewModel.AddButton(_addButton);
            });
        }

        private void LoadStep()
        {
            // Only the four add and edit steps open a question. Any other step does nothing and
            // leaves the list showing.
            switch (_phoneViewModel.PhonebookStep)
            {
                case PhoneViewModel.PhonebookQuestions.AddPhonebookName:
                case PhoneViewModel.PhonebookQuestions.AddPhonebookNumber:
                case PhoneViewModel.PhonebookQuestions.EditPhonebookName:
                case PhoneViewModel.PhonebookQuestions.EditPhonebookNumber:
                    // The view model loads the step before the QuestionFragment replaces this
                    // list.
                    _phoneViewModel.LoadPhonebookStep();
                    this.ReplaceContentFragment(new QuestionFragment(), "Question");
                    break;
                default:
                    break;
            }
        }

        protected override void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            
        }
    }
}
