/*
 * Shows fuel figures for the current trip and a seven-day usage graph from the shared
 * FuelViewModel, and also defines an abstract base for titled list screens. FuelUsageFragment
 * fills its views once in OnViewCreated through ProcessFuel. It runs ProcessFuel again on the UI
 * thread when the view model reports engine data or a FuelBurnRateTarget or Initialised change, or
 * when a tap on the top panel cycles the display. These subscriptions exist only between OnResume
 * and OnPause. GenericListFragment<T> inflates a title and a ListView, builds a
 * GenericArrayAdapter from the layout and items supplied by subclasses, and clears the shared
 * buttons on each resume.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Adapters;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    public class FuelUsageFragment : Fragment
    {
        private readonly FuelViewModel _fuelViewModel = ServiceContainer.Resolve<FuelViewModel>();
        /// <summary>
        /// Locality is read once when the fragment is constructed, so this instance does not see a
        /// later change.
        /// </summary>
        private readonly Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;

        BaseActivity _activity;
        
        RelativeLayout _layFuelTop;
        FuelGraphView _layFuelGraph;

        TextView _tvFuelDay0;
        TextView _tvFuelDay1;
        TextView _tvFuelDay2;
        TextView _tvFuelDay3;
        TextView _tvFuelDay4;
        TextView _tvFuelDay5;
        TextView _tvFuelDay6;

        TextView _tvFuelTitle;
        TextView _tvFuelLt;
        TextView _tvFuelLtUnit;
        TextView _tvFuelLtKm;
        TextView _tvFuelLtKmUnit;
        TextView _tvFuelNominated;
        TextView _tvFuelNominatedUnit;

        private int _textSizeTitles;
        private int _textSizeValuesLarge;
        private int _textSizeValuesSmall;
        private int _textSizeUnits;

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);

            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.FuelUsageLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            // Text sizes come from Utility.GetPercent on the device height, so they scale with the
            // screen rather than using fixed units.
            _textSizeTitles = Utility.GetPercent(_activity.DeviceHeight, 2);
            _textSizeValuesLarge = Utility.GetPercent(_activity.DeviceHeight, 5.7);
            _textSizeValuesSmall = Utility.GetPercent(_activity.DeviceHeight, 2.8);
            _textSizeUnits = Utility.GetPercent(_activity.DeviceHeight, 2.5);

            _layFuelTop = View.FindViewById<RelativeLayout>(Resource.Id.layFuelTop);
            _tvFuelTitle = View.FindViewById<TextView>(Resource.Id.tvFuelTitle);
            _tvFuelLt = View.FindViewById<TextView>(Resource.Id.tvFuelLt);
            _tvFuelLtUnit = View.FindViewById<TextView>(Resource.Id.tvFuelLtUnit);
            _tvFuelLtKm = View.FindViewById<TextView>(Resource.Id.tvFuelLtKm);
            _tvFuelLtKmUnit = View.FindViewById<TextView>(Resource.Id.tvFuelLtKmUnit);
            _tvFuelNominated = View.FindViewById<TextView>(Resource.Id.tvFuelNominated);
            _tvFuelNominatedUnit = View.FindViewById<TextView>(Resource.Id.tvFuelNominatedUnit);
            _layFuelGraph = View.FindViewById<FuelGraphView>(Resource.Id.layFuelGraph);
            _tvFuelDay0 = View.FindViewById<TextView>(Resource.Id.tvFuelDay0);
            _tvFuelDay1 = View.FindViewById<TextView>(Resource.Id.tvFuelDay1);
            _tvFuelDay2 = View.FindViewById<TextView>(Resource.Id.tvFuelDay2);
            _tvFuelDay3 = View.FindViewById<TextView>(Resource.Id.tvFuelDay3);
            _tvFuelDay4 = View.FindViewById<TextView>(Resource.Id.tvFuelDay4);
            _tvFuelDay5 = View.FindViewById<TextView>(Resource.Id.tvFuelDay5);
            _tvFuelDay6 = View.FindViewById<TextView>(Resource.Id.tvFuelDay6);

            // Label 0 is today and label 6 is six days back. They are set only here, so they keep
            // the days from when the view was created.
            _tvFuelDay0.Text = _fuelViewModel.GetDayOfWeek(0);
            _tvFuelDay1.Text = _fuelViewModel.GetDayOfWeek(-1);
            _tvFuelDay2.Text = _fuelViewModel.GetDayOfWeek(-2);
            _tvFuelDay3.Text = _fuelViewModel.GetDayOfWeek(-3);
            _tvFuelDay4.Text = _fuelViewModel.GetDayOfWeek(-4);
            _tvFuelDay5.Text = _fuelViewModel.GetDayOfWeek(-5);
            _tvFuelDay6.Text = _fuelViewModel.GetDayOfWeek(-6);

            _activity.SetTypeface(_tvFuelDay0, "fonts/effra_regular.ttf", _textSizeTitles);
            _activity.SetTypeface(_tvFuelDay1, "fonts/effra_regular.ttf", _textSizeTitles);
            _activity.SetTypeface(_tvFuelDay2, "fonts/effra_regular.ttf", _textSizeTitles);
            _activity.SetTypeface(_tvFuelDay3, "fonts/effra_regular.ttf", _textSizeTitles);
            _activity.SetTypeface(_tvFuelDay4, "fonts/effra_regular.ttf", _textSizeTitles);
            _activity.SetTypeface(_tvFuelDay5, "fonts/effra_regular.ttf", _textSizeTitles);
            _activity.SetTypeface(_tvFuelDay6, "fonts/effra_regular.ttf", _textSizeTitles);

            _activity.SetTypeface(_tvFuelTitle, "fonts/effra_regular.ttf", _textSizeTitles);
            _activity.SetTypeface(_tvFuelLt, "fonts/effra_heavy.ttf", _textSizeValuesLarge);
            _activity.SetTypeface(_tvFuelLtUnit, "fonts/effra_regular.ttf", _textSizeUnits);
            _activity.SetTypeface(_tvFuelLtKm, "fonts/effra_heavy.ttf", _textSizeValuesSmall);
            _activity.SetTypeface(_tvFuelLtKmUnit, "fonts/effra_regular.ttf", _textSizeTitles);
            _activity.SetTypeface(_tvFuelNominated, "fonts/effra_heavy.ttf", _textSizeValuesSmall);
            _activity.SetTypeface(_tvFuelNominatedUnit, "fonts/effra_regular.ttf", _textSizeValuesSmall);

            // US locality shows gallons, and ProcessFuel converts the figure to match.
            if (locality == Locality.UnitedStates)
            {
                _tvFuelLtUnit.Text = "Gal";
            }

            // Initial fill; the update subscriptions are added later, in OnResume.
            ProcessFuel();
        }

        public override void OnResume()
        {
            base.OnResume();

            // Added in OnResume and removed in OnPause, so updates redraw only while the fragment
            // is in the foreground and each handler stays attached once.
            _fuelViewModel.OnEngineDataForFuel += FuelViewModel_OnEngineDataForFuel;
            _fuelViewModel.PropertyChanged += FuelViewModel_PropertyChanged;
            _layFuelTop.Click += Fuel_Click;
        }

        public override void OnPause()
        {
            base.OnPause();

            _fuelViewModel.OnEngineDataForFuel -= FuelViewModel_OnEngineDataForFuel;
            _fuelViewModel.PropertyChanged -= FuelViewModel_PropertyChanged;
            _layFuelTop.Click -= Fuel_Click;
        }

        void Fuel_Click(object sender, EventArgs e)
        {
            // The view model's display mode is advanced first, so ProcessFuel then reads the new
            // mode's usage text and unit.
            _fuelViewModel.GoToNextFuelDisplay();

            _activity.RunOnUiThread(() =>
            {
                ProcessFuel();
            });
        }

        /// <summary>
        /// Engine data may arrive off the UI thread; the payload itself is not used, only a full
        /// redraw is triggered.
        /// </summary>
        void FuelViewModel_OnEngineDataForFuel(Services.Comms.M16.EngineData engineData)
        {
            _activity.RunOnUiThread(() =>
            {
                ProcessFuel();
            });
        }

        void FuelViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these two property names cause a redraw; all others are ignored.
            if (e.PropertyName.Equals("FuelBurnRateTarget") ||
                e.PropertyName.Equals("Initialised"))
            {
                Activity.RunOnUiThread(ProcessFuel);
            }
        }

        private void ProcessFuel()
        {
            if (locality == Locality.UnitedStates)
            {
                // Liters are divided by 3.78541 per US gallon and rounded to a whole number.
                // Example: 100 becomes 26.417..., shown as "26".
                _tvFuelLt.Text = Math.Round(_fuelViewModel.CurrentTripTotalFuel / 3.78541).ToString();
            }
            else
            {
                // Other localities show the total as it comes from the view model.
                _tvFuelLt.Text = _fuelViewModel.CurrentTripTotalFuel.ToString();
            }

            _tvFuelLtKm.Text = _fuelViewModel.GetLastTripFuelUsage();
            _tvFuelLtKmUnit.Text = _fuelViewModel.GetFuelUsageUnit();
            _tvFuelNominated.Text = _fuelViewModel.GetNominatedFuelUsage().ToString();
            // The graph array runs oldest to newest: index 0 is six days ago and index 6 is today,
            // the reverse of the day-label numbering.
            var vals = new float[7];
            vals[6] = (float)_fuelViewModel.GetAvgFuelUsage(DateTime.Today);
            vals[5] = (float)_fuelViewModel.GetAvgFuelUsage(DateTime.Today.AddDays(-1));
            vals[4] = (float)_fuelViewModel.GetAvgFuelUsage(DateTime.Today.AddDays(-2));
            vals[3] = (float)_fuelViewModel.GetAvgFuelUsage(DateTime.Today.AddDays(-3));
            vals[2] = (float)_fuelViewModel.GetAvgFuelUsage(DateTime.Today.AddDays(-4));
            vals[1] = (float)_fuelViewModel.GetAvgFuelUsage(DateTime.Today.AddDays(-5));
            vals[0] = (float)_fuelViewModel.GetAvgFuelUsage(DateTime.Today.AddDays(-6));
            _layFuelGraph.FuelValues = vals;
        }

        private static readonly ILog _log = LogManager.GetLogger(typeof (EngineDataFragment));

        /// <summary>
        /// Android recreates fragments through a public parameterless constructor.
        /// </summary>
        public FuelUsageFragment()
        {
        }
    }

    /// <summary>
    /// Subclasses supply the item layout, items, title, click handling and per-row view setup; the
    /// base wires them into the ListView in OnViewCreated.
    /// </summary>
    public abstract class GenericListFragment<T> : Fragment
    {
        protected readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();

        protected ListView _listView;
        protected TextView _tvTitle;
        protected GenericArrayAdapter<T> _adapter;

        string _title;

        protected abstract int ListViewItemResourceID { get; }

        protected abstract IList<T> ListViewItems { get; }

        protected abstract string Title { get; }

        /// <summary>
        /// Null when the hosting activity is not a BaseActivity or the fragment is not attached.
        /// </summary>
        protected BaseActivity BaseActivity
        {
            get
            {
                return Activity as BaseActivity;
            }
        }

        protected abstract void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e);

        protected abstract void InitialiseItemView(View view);

        protected abstract void UpdateItemViewValue(T item, View view);

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.GenericListFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            _listView = View.FindViewById<ListView>(Resource.Id.listView);
            _tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            _tvTitle.Text = Title;

            BaseActivity.SetTitleTypeface(_tvTitle);
            _listView.ItemClick += ListView_ItemClick;

            // At view creation, the subclass's abstract properties provide the layout and the
            // items.
            InitialiseAdapter(ListViewItemResourceID, ListViewItems);
        }

        public override void OnResume()
        {
            base.OnResume();

            // Runs on each resume; the base version removes all shared buttons, and overrides
            // decide what the bar shows for this screen.
            InitialiseButtons();
        }

        /// <summary>
        /// Null arguments fall back to ListViewItemResourceID and ListViewItems, so a subclass can
        /// rebuild the adapter by passing only a new item list.
        /// </summary>
        protected virtual void InitialiseAdapter(int? resourcdID = null,
            IList<T> items = null)
        {
            var bse = Activity as BaseActivity;

            // Each row gets the activity's general typeface, and row creation is routed back to
            // Adapter_GetView so subclasses control the row content.
            _adapter = new GenericArrayAdapter<T>(Activity, resourcdID ?? ListViewItemResourceID, items ?? ListViewItems)
            {
                SetTypefaceHandler = (v) => { bse.SetGeneralTypeface(v); },
                GetViewHandler = (position, convertView, parent) => { return Adapter_GetView(position, convertView, parent); }
            };

            _listView.Adapter = _adapter;
        }

        protected virtual void InitialiseButtons()
        {
            _buttonsViewModel.ClearButtons();
        }

        protected virtual View Adapter_GetView(int position, View convertView, ViewGroup parent)
        {
            // A recycled row is reused; a new one is inflated from ListViewItemResourceID only
            // when convertView is null.
            var view = convertView ?? ((LayoutInflater)Activity.GetSystemService(Android.Content.Context.LayoutInflaterService)).Inflate(ListViewItemResourceID, parent, false);

            // InitialiseItemView runs once per newly inflated row and is not repeated when a row
            // is recycled.
            if (convertView == null)
                InitialiseItemView(view);

            var item = _adapter.GetItem(position);
            // A null item leaves the row as it is, without calling UpdateItemViewValue.
            if (item == null)
                return view;

            UpdateItemViewValue(item, view);

            return view;
        }
    }
}
