/*
 * Shows a bus job's transaction summary as a table with one row per ticket in the bus view model,
 * where the driver can change quantities, delete tickets and see a running total. OnAttach must
 * run before OnViewCreated, because the cached activity is used there for typefaces and later for
 * all row building. Each OnResume subscribes to view-model change events and OnPause unsubscribes,
 * so updates arrive only while the screen is visible. Adding a ticket goes through the question
 * fragment, and the screen is rebuilt when the flow comes back. Cancel and Complete both return to
 * the "BusJobDetails" back-stack entry.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
    public class BusTicketTransactionFragment : Fragment
    {
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        private readonly JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();
        /// <summary>
        /// Holds the ticket list, currency, total and pending question that this screen reads and
        /// edits.
        /// </summary>
        private readonly BusJobViewModel _busViewModel = ServiceContainer.Resolve<BusJobViewModel>();
        private BaseActivity _activity;
        private TextView _tvTitle;
        private TextView _total;
        private TableLayout _table;

        private ButtonsViewModel.Button _addTicketButton;
        private ButtonsViewModel.Button _cancelButton;
        private ButtonsViewModel.Button _completeButton;


        /// <summary>
        /// Maps each ticket to its quantity and subtotal labels so the plus and minus handlers can
        /// update one row without rebuilding the table. Each ticket must appear only once in the
        /// view model's list, since Dictionary.Add throws on a duplicate key.
        /// </summary>
        private Dictionary<Ticket, TicketUi> _ticketsUi;

        public class TicketUi
        {
            public TextView Quantity { get; set; }
            public TextView SubTotal { get; set; }
        }

        public override View OnCreateView( LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.LegDetailsFragmentLayout, container, false);  
            return view;  
        }

        public override void OnViewCreated( View view, Bundle savedInstanceState)
        {
            // The title is taken from the fragment's own view, but the table and photo panel below
            // are looked up through the activity.
            _tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            _tvTitle.Text = "Transaction Summary";

            _table = Activity.FindViewById<TableLayout>(Resource.Id.legDetailsTable);

            // The shared leg-details layout has a photo section that this summary hides.
            Activity.FindViewById<LinearLayout>(Resource.Id.legDetailsPhotoTable).Visibility = ViewStates.Gone;

            _ticketsUi = new Dictionary<Ticket, TicketUi>();

            // These buttons are created once per view and re-registered with the button bar on
            // every resume.
            _addTicketButton = new ButtonsViewModel.Button("Add\nTicket", Resource.Drawable.plus, (sender, e) =>
            {
                AddTicketClick();
            });

            _cancelButton = new ButtonsViewModel.Button("Cancel", Resource.Drawable.cancel, (sender, e) =>
            {
                CancelClick();
            });

            _completeButton = new ButtonsViewModel.Button("Complete", Resource.Drawable.ok, (sender, e) =>
            {
                CompleteClick();
            });

            _activity.RunOnUiThread(() => {
                _activity.SetTitleTypeface(_tvTitle);
            } );
        }

        public override void OnResume()
        {
            base.OnResume();

            _jobsViewModel.PropertyChanged += JobsViewModelOnPropertyChanged;
            _busViewModel.PropertyChanged += BusViewModel_PropertyChanged;

            // if job no longer exists, back to driver main menu
            if (_jobsViewModel.SelectedJob == null)
            {
                // goto driver main screen
                FragmentManager.PopBackStack("Jobs", PopBackStackFlags.None);
            }
            // if a question is pending, ask question
            else if (_busViewModel.QuestionToAsk != BusJobViewModel.BusJobQuestions.None && _busViewModel.QuestionToAsk != BusJobViewModel.BusJobQuestions.TransactionSummary)
            {
                // A pending question other than the summary itself is asked before the table is
                // shown. The question fragment replaces this one, and the table is rebuilt only
                // after control comes back.
                _busViewModel.AskSingleQuestion(_busViewModel.QuestionToAsk);

                _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
            }
            else
            {
                // When the question flow returns here, TransactionSummary is reset to None.
                // Otherwise the next resume would check it again.
                if (_busViewModel.QuestionToAsk == BusJobViewModel.BusJobQuestions.TransactionSummary)
                {
                    _busViewModel.QuestionToAsk = BusJobViewModel.BusJobQuestions.None;
                }

                UpdateGui();
            }

            // The bar is cleared first, so after a resume it holds exactly these three buttons in
            // this order.
            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton(_addTicketButton);
                _buttonsViewModel.AddButton(_cancelButton);
                _buttonsViewModel.AddButton(_completeButton);
            });
        }

        public override void OnPause()
        {
            base.OnPause();

            // Unsubscribing here pairs with OnResume, so handlers are never added twice across
            // resumes.
            _jobsViewModel.PropertyChanged -= JobsViewModelOnPropertyChanged;
            _busViewModel.PropertyChanged -= BusViewModel_PropertyChanged;
        }

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }

        private void JobsViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // When the job is deleted or reloaded, this summary no longer matches it, so the
            // screen returns to the jobs list.
            if (e.PropertyName == "JobDeleted"){
                FragmentManager.PopBackStack("Jobs", PopBackStackFlags.None);
                return;
            }

            if (e.PropertyName == "JobReloaded"){
                FragmentManager.PopBackStack("Jobs", PopBackStackFlags.None);
                return;
            }
        }

        private void BusViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "StopChanged" || e.PropertyName == "PassengerAdded")
            {
                // The table views are touched only through RunOnUiThread, since this event may be
                // raised from another thread.
                _activity.RunOnUiThread(UpdateGui);
            }

        }

        private void UpdateGui()
        {
            // The map and the table are both emptied, so every call rebuilds the whole table from
            // the current ticket list. For two tickets the table ends up with seven children: the
            // title row and its spacer, a row and a spacer for each ticket, and the total layout.
            _ticketsUi.Clear();
            _table.RemoveAllViews();
            AddTransactionTitle();

            foreach (var t in _busViewModel.Tickets)
            {
                AddTicket(t);
            }

            // add total.
            var innerTable = new RelativeLayout (_activity);
            _table.AddView( innerTable );

            _total = new TextView(_activity);
            // For example, a currency of "$" and a total of 12.5 give "$12.50".
            _total.Text = $"{_busViewModel.Currency}{_busViewModel.NewTicketTotal:0.00}";
            RelativeLayout.LayoutParams p = new RelativeLayout.LayoutParams( ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent );
            p.SetMargins(10, 10, 50, 10);
            p.AddRule( LayoutRules.AlignParentRight );
            _total.LayoutParameters = p;
            // The id must be set before the title's LeftOf rule below refers to it, or the title
            // could not be placed left of the amount.
            _total.Id = View.GenerateViewId();

            innerTable.AddView( _total );


            var totalTitle = new TextView(_activity);
            totalTitle.Text = "Total";
            totalTitle.Id = View.GenerateViewId();

            p = new RelativeLayout.LayoutParams( ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent );
            p.SetMargins(10, 10, 10, 10);
            p.AddRule( LayoutRules.LeftOf, _total.Id );
            totalTitle.LayoutParameters = p;

            innerTable.AddView( totalTitle );
            _activity.SetTitleTypeface( innerTable );
        }

        private void AddTransactionTitle()
        {
            RelativeLayout row = new RelativeLayout(_activity);

            // Every row is followed by a spacer of the list spacer height.
            _table.AddView(row, ViewGroup.LayoutParams.MatchParent, _activity.ViewModelMain.ListItemHeight);

            // spacer
            _table.AddView(new Space(_activity), ViewGroup.LayoutParams.MatchParent, _activity.ViewModelMain.ListSpacerHeight);

            var title = LayoutInflater.From (_activity).Inflate (Resource.Layout.BusTicketTitleLayout, row);
            _activity.SetTypeface(title, "fonts/effra_heavy.ttf", _activity.ViewModelMain.TextSizeMedium);

        }

        private void AddTicket( Ticket t)
        {
            RelativeLayout row = new RelativeLayout(_activity);

            _table.AddView(row, ViewGroup.LayoutParams.MatchParent, _activity.ViewModelMain.ListItemHeight);

            // spacer
            _table.AddView(new Space(_activity), ViewGroup.LayoutParams.MatchParent, _activity.ViewModelMain.ListSpacerHeight);

            var ticket = LayoutInflater.From(_activity).Inflate(Resource.Layout.BusTicketLayout, row);

            // Fare and subtotal use the same currency prefix and two-decimal format as the total.
            ticket.FindViewById<TextView>(Resource.Id.TvTicketType).Text = t.TicketTypeDescription;
            var q = ticket.FindViewById<TextView>(Resource.Id.tvQuantity);
            q.Text = t.Quantity.ToString();

            ticket.FindViewById<TextView>(Resource.Id.tvFare).Text = $"{_busViewModel.Currency}{t.Fare:0.00}";
            var subTotal = ticket.FindViewById<TextView>(Resource.Id.tvSubtotal);
            subTotal.Text = $"{_busViewModel.Currency}{t.SubTotal:0.00}";

            _ticketsUi.Add(t, new TicketUi() { Quantity = q, SubTotal = subTotal} );

            var quantityDown = ticket.FindViewById<Button>(Resource.Id.btnQuantityDown);
            // The ticket is stored in the button's Tag, and the handler reads it back to find its
            // map entry.
            quantityDown.Tag = new Holder<Ticket>(t);
            quantityDown.Click += (sender, e) =>
            {
                var tt = ((Holder<Ticket>) quantityDown.Tag).Value;
                // The quantity stops at zero. For example, pressing minus at 1 sets it to 0, and
                // further presses do nothing.
                if (tt.Quantity <= 0)
                {
                    return;
                }
                tt.Quantity--;

                // The subtotal and grand total are read again from the ticket and view model after
                // the change, rather than computed here.
                _ticketsUi[ tt ].Quantity.Text = tt.Quantity.ToString();
                _ticketsUi[ tt ].SubTotal.Text = $"{_busViewModel.Currency}{t.SubTotal:0.00}";

                _total.Text = $"{_busViewModel.Currency}{_busViewModel.NewTicketTotal:0.00}";
            };

            var quantityUp = ticket.FindViewById<Button>(Resource.Id.btnQuantityUp);
            quantityUp.Tag = new Holder<Ticket>(t);
            quantityUp.Click += (sender, e) =>
            {
                var tt = ((Holder<Ticket>)quantityUp.Tag).Value;
                // There is no upper limit on the quantity.
                tt.Quantity++;

                _ticketsUi[ tt ].Quantity.Text = tt.Quantity.ToString();
                _ticketsUi[ tt ].SubTotal.Text = $"{_busViewModel.Currency}{t.SubTotal:0.00}";

                _total.Text = $"{_busViewModel.Currency}{_busViewModel.NewTicketTotal:0.00}";
            };

            var delete = ticket.FindViewById<ImageView>(Resource.Id.ivDelete);
            delete.Tag = new Holder<Ticket>(t);
            delete.Click += (sender, e) =>
            {
                var tt = ((Holder<Ticket>)delete.Tag).Value;
                // Deleting a ticket changes the row count, so the whole table is rebuilt instead
                // of patched through the map.
                _busViewModel.Tickets.Remove(tt);
                UpdateGui();
            };

            _activity.SetTypeface(ticket, "fonts/effra_regular.ttf", _activity.ViewModelMain.TextSizeNormal);
        }

        private void AddTicketClick()
        {
            // Starts the ticket-type question. When that flow returns, OnResume rebuilds the table
            // with any ticket it added.
            _busViewModel.AskSingleQuestion(BusJobViewModel.BusJobQuestions.SelectTicketType);

            _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
        }

        private void CancelClick()
        {
            // The tickets are discarded before leaving, so a later summary starts empty.
            _busViewModel.Tickets.Clear();
            FragmentManager.PopBackStack("BusJobDetails", PopBackStackFlags.None);
        }

        private void CompleteClick()
        {
            // The view model finalises the transaction before the screen returns to the job
            // details entry.
            _busViewModel.TransactionComplete();
            FragmentManager.PopBackStack("BusJobDetails", PopBackStackFlags.None);
        }
    }
}
