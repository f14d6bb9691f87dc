/*
 * Shows a vehicle's declared mass history as list rows, each with the declaration time, the total
 * mass in tonnes, the scheme name and a nested set of section views. GetView and Count read
 * entries from the view model's History. The constructor also copies those entries into the
 * adapter's own item store. MassManagementFragment.PopulateSections rebuilds the section views on
 * every bind.
 */
using System;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Data.Mass;
using MelbeMex.Transport.Mobile.Logistics.Fragments;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Adapters
{
    public class MassHistoryAdapter : ArrayAdapter<HistoricVehicleMass>
    {
        readonly BaseActivity _activity;
        MassHistoryViewModel _viewModel;
        readonly int _resourceId;

        public MassHistoryAdapter(BaseActivity activity, int resourceId, MassHistoryViewModel viewModel)
            : base(activity, resourceId)
        {
            _activity = activity;
            _viewModel = viewModel;
            _resourceId = resourceId;

            // Copying History into the base adapter lets inherited members such as GetItem return
            // entries. Changes made to History after construction are not copied here.
            foreach (var historicVehicleMass in viewModel.History)
            {
                Add(historicVehicleMass);
            }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            HistoricVehicleMass historicVehicleMass = null;
            var view = convertView; // re-use an existing view, if one is available
            if (view == null) // otherwise create a new one
            {
                view = Context.GetSystemService(Context.LayoutInflaterService).JavaCast<LayoutInflater>().Inflate(_resourceId, parent, false);
            }

            // A position beyond History leaves the entry null, and the view is returned unfilled.
            if (_viewModel.History.Count > position)
            {
                historicVehicleMass = _viewModel.History[position];
            }

            if (historicVehicleMass == null)
            {
                return view;
            }

            var declarationTime = view.FindViewById<TextView>(Resource.Id.declarationTime);
            var tvTotalMass = view.FindViewById<TextView>(Resource.Id.tvTotalMass);
            var scheme = view.FindViewById<TextView>(Resource.Id.scheme);

            var sectionLayout = view.FindViewById<LinearLayout>(Resource.Id.sectionLayout);

            declarationTime.Text = historicVehicleMass.DeclaredDate.ToString();
            tvTotalMass.Text = String.Format("Mass: {0}t", historicVehicleMass.DeclaredVehicleMass.TotalMass);
            scheme.Text = historicVehicleMass.DeclaredVehicleMass.Name;

            // A reused row still holds the previous entry's section views, so they are cleared
            // before the current sections are added.
            sectionLayout.RemoveAllViews();
            MassManagementFragment.PopulateSections(_activity, sectionLayout, historicVehicleMass.DeclaredVehicleMass.Sections, true);
            _activity.SetGeneralTypeface(view);
            // The height wraps its content because the number of sections, and so the row size,
            // varies from entry to entry.
            view.LayoutParameters = new AbsListView.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            return view;
        }

        public override int Count
        {
            get
            {
                return _viewModel.History.Count;
            }
        }
    }
}
