/*
 * Shows the driver's shift pay-in slip built from the bus view model's print model. It lists the
 * driver and bus, then per route the cash ticket counts, cash total, and multi-trip and period
 * counts. When there is more than one route, it adds a summary across all of them. OnViewCreated
 * hides the photo area and creates the single Print button. OnResume subscribes to the bus view
 * model, puts Print on the button bar and draws the table, and OnPause unsubscribes. A
 * "PassengerAdded" event redraws the table on the UI thread, and Print hands printing to the view
 * model, then leaves the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using log4net;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
    public class BusPayinSlipFragment : Fragment
    {
        private ILog _log = LogManager.GetLogger(typeof(BusJobDetailsFragment));
        /// <summary>
        /// Set in OnAttach, which runs before OnViewCreated and OnResume use it.
        /// </summary>
        private BaseActivity _activity;

        private TextView _tvTitle;
        private TableLayout _table;

        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        private readonly BusJobViewModel _busViewModel = ServiceContainer.Resolve<BusJobViewModel>();

        private ButtonsViewModel.Button _printButton;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.LegDetailsFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            _tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            _tvTitle.Text = "Driver Payin Slip";

            _table = Activity.FindViewById<TableLayout>(Resource.Id.legDetailsTable);

            LinearLayout llPhotos = Activity.FindViewById<LinearLayout>(Resource.Id.legDetailsPhotoTable);
            llPhotos.Visibility = ViewStates.Gone;

            _printButton = new ButtonsViewModel.Button("Print", Resource.Drawable.pay_slip, (sender, e) => { PrintClick(); });

            _activity.RunOnUiThread(() => _activity.SetTitleTypeface(_tvTitle));
        }

        public override void OnResume()
        {
            base.OnResume();
            
            _busViewModel.PropertyChanged += BusViewModel_PropertyChanged;
            
            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton(_printButton);
            });
            UpdateGui();
        }

        public override void OnPause()
        {
            base.OnPause();
            
            _busViewModel.PropertyChanged -= BusViewModel_PropertyChanged;
        }

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);

            _activity = activity as BaseActivity;
        }

        private void BusViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "PassengerAdded")
            {
                _activity.RunOnUiThread(UpdateGui);
            }
        }

        /// <summary>
        /// Clears the table and rebuilds it in full. Any exception is logged, and the rows already
        /// added up to that point stay on screen.
        /// </summary>
        private void UpdateGui()
        {
            try
            {
                _table.RemoveAllViews();

                // The currency label is derived from the currency setting of the "Status" model in
                // the services list, and is used as a prefix on every cash amount.
                var currency = CurrencyLabel.GetCurrencyLabel(((ServicesList.Instance["Models"] as IModelList).GetModel("Status") as IStatusModel).CurrencySetting);

                var model = _busViewModel.PrintModel;

                AddLabelValue("Shift Report", model.DriverName);

                var profileSvc = (CurrentProfileService)ServicesList.Instance["CurrentProfile"];
                // A non-empty vehicle display name is preferred; a null or empty one falls back to
                // a text such as "Fleet 3 Vehicle 12".
                string fleetVeh = $"Fleet {profileSvc.CurrentFleetId} Vehicle {profileSvc.CurrentUnitId}";
                string longName = profileSvc.VehicleDisplayName;
                AddLabelValue("Bus", string.IsNullOrEmpty(longName) ? fleetVeh : longName);

                // A row with empty label and value serves as a blank spacer line between blocks.
                AddLabelValue("", "");

                // Merges manual ticket counts across routes by Ref. The first occurrence supplies
                // the name and later ones only add counts, so Ref A with 4 on one route and 3 on
                // another gives one entry of 7.
                List<BusPrintManualTicket> summaryTickets = new List<BusPrintManualTicket>();

                float TotalRouteFare = 0;
                int TotalRouteMultis = 0;
                int TotalRoutePeriods = 0;
                foreach (var rt in model.Routes.Values)
                {
                    AddLabelValue("Route", rt.Name);
                    AddLabelValue("Cash Fares", "");

                    // The per-route sum of manual ticket counts, shown as that route's Total row.
                    int categoryTotal = 0;
                    foreach (var tick in rt.ManualTickets)
                    {
                        AddLabelValue((tick.Name), tick.Count.ToString());
                        categoryTotal += tick.Count;

                        var sumtick = summaryTickets.FirstOrDefault(sts => sts.Ref == tick.Ref);
                        if (sumtick == null)
                        {
                            sumtick = new BusPrintManualTicket()
                            {
                                Name = tick.Name,
                                Ref = tick.Ref
                            };
                            summaryTickets.Add(sumtick);
                        }
                        sumtick.Count += tick.Count;
                    }
                    AddLabelValue("Total", categoryTotal.ToString());
                    AddLabelValue("Shift Cash", $"{currency}{rt.Fare:0.00}");
                    AddLabelValue("Multi Trip", rt.MultiTickets.ToString());
                    AddLabelValue("Periodic", rt.PeriodTickets.ToString());
                    AddLabelValue("", "");

                    // Running totals across all routes, used only by the summary block below.
                    TotalRouteFare += rt.Fare;
                    TotalRouteMultis += rt.MultiTickets;
                    TotalRoutePeriods += rt.PeriodTickets;
                }
               
                // With a single route the summary would repeat that route's figures, so it is
                // drawn only for two or more routes.
                if (model.Routes.Count > 1)
                {
                    AddLabelValue("Summary", "All Routes");
                    AddLabelValue("Cash Fares", "");
                    int totalManual = 0;
                    foreach (var tick in summaryTickets)
                    {
                        AddLabelValue((tick.Name), tick.Count.ToString());
                        totalManual += tick.Count;
                    }
                    AddLabelValue("Total", totalManual.ToString());
                    AddLabelValue("Shift Cash", $"{currency}{TotalRouteFare:0.00}");
                    AddLabelValue("Multi Trip", TotalRouteMultis.ToString());
                    AddLabelValue("Pass", TotalRoutePeriods.ToString());
                    AddLabelValue("", "");
                }
            }
            catch (Exception ex)
            {
                _log.Error("Unable to show Bus Payin Slip", ex);
            }
        }

        private void AddLabelValue(string label, string value)
        {
            TableRow tableRow = new TableRow(_activity);

            TextView tvLabel = new TextView(_activity);
            tvLabel.Text = label;
            TableRow.LayoutParams layoutParams = new TableRow.LayoutParams();
            layoutParams.RightMargin = 10;
            tvLabel.LayoutParameters = layoutParams;
            tableRow.AddView(tvLabel);

            TextView tvValue = new TextView(_activity);
            tvValue.Text = value;
            tableRow.AddView(tvValue);

            _table.AddView(tableRow);

            _activity.SetTypefaceToSettings(tableRow);
        }

        /// <summary>
        /// Printing goes through the view model, then the slip screen is popped off the back stack.
        /// </summary>
        private void PrintClick()
        {
            _busViewModel.PrintPayinSlip();

            FragmentManager.PopBackStack();
        }
    }
}
