/*
 * Lists a TrackableAssetsViewModel's assets on board by name, each row with a delete button that
 * ends that asset's association. The current asset is stored on the button's Tag at each bind, and
 * one shared click handler reads it back. As a result, deletion does not depend on list positions.
 */
using System;
using Android.Content;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Object = Java.Lang.Object;

namespace MelbeMex.Transport.Mobile.Logistics.Adapters
{
    public class TrackableAssetsAdapter : ArrayAdapter<AssetOnBoard>
    {
        private TrackableAssetsViewModel _trackableAssetsViewModel;
        private readonly int _resourceId;
        private BaseActivity _activity;


        public TrackableAssetsAdapter(BaseActivity activity, int resourceId,
            TrackableAssetsViewModel trackableAssetsViewModel)
            : base(activity, resourceId, trackableAssetsViewModel.Assets)
        {
            _activity = activity;
            _resourceId = resourceId;
            _trackableAssetsViewModel = trackableAssetsViewModel;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            AssetOnBoard tm = null;
            View row = convertView;
            ImageView btnDelete;
            if (row == null)
            {
                LayoutInflater inflater = (LayoutInflater)this.Context.GetSystemService(Context.LayoutInflaterService);
                row = inflater.Inflate(_resourceId, null);


                // The click handler is attached only when a row is first inflated. Recycled rows
                // already carry it, so it fires once per tap.
                btnDelete = row.FindViewById<ImageView>(Resource.Id.ivDelete);
                btnDelete.Click += Delete_Click;
            }
            else
            {
                btnDelete = row.FindViewById<ImageView>(Resource.Id.ivDelete);
            }


            if (_trackableAssetsViewModel.Assets.Count > position)
                tm = _trackableAssetsViewModel.Assets[position];

            if (tm == null)
                return row;


            TextView tvTitle = row.FindViewById<TextView>(Resource.Id.tvTitle);

            tvTitle.Text = tm.Name;
            // Holder wraps the asset because Tag takes a Java object. It is replaced on every
            // bind, so a recycled button targets its current asset.
            btnDelete.Tag = new Holder<AssetOnBoard>(tm);

            _activity.SetGeneralTypeface(tvTitle);


            row.LayoutParameters = new AbsListView.LayoutParams(LayoutParams.MatchParent,
            _activity.ViewModelMain.ListItemHeight);

            return row;
        }

        private void Delete_Click(object sender, EventArgs e)
        {
            // The asset comes from the Tag set in GetView rather than from a list position.
            Holder<AssetOnBoard> holder = (sender as ImageView).Tag as Holder<AssetOnBoard>;
            _trackableAssetsViewModel.EndAssociation(holder.Value);
        }

        /// <summary>
        /// Reads the view model's live Assets count rather than the base adapter's own count.
        /// </summary>
        public override int Count
        {
            get { return _trackableAssetsViewModel.Assets.Count; }
        }
    }
}
