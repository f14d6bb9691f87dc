// Stand-in for Xamarin.Android.MergeAdapter (a C# port of CommonsWare's cwac-merge, served by no registry):
// one list adapter made of views and adapters in order; inactive pieces are skipped.
using System.Collections.Generic;
using System.Linq;
using Android.Database;
using Android.Views;
using Android.Widget;

namespace Xamarin.Android.MergeAdapter
{
    public class MergeAdapter : BaseAdapter
    {
        sealed class Piece { public View View; public IListAdapter Adapter; public bool Active = true; public int Count => !Active ? 0 : View != null ? 1 : Adapter.Count; }
        readonly List<Piece> _pieces = new List<Piece>();
        readonly Relay _relay;

        public MergeAdapter() { _relay = new Relay(this); }

        sealed class Relay : DataSetObserver
        {
            readonly MergeAdapter _m;
            public Relay(MergeAdapter m) { _m = m; }
            public override void OnChanged() => _m.NotifyDataSetChanged();
            public override void OnInvalidated() => _m.NotifyDataSetInvalidated();
        }

        public void AddAdapter(IListAdapter adapter)
        {
            _pieces.Add(new Piece { Adapter = adapter });
            adapter.RegisterDataSetObserver(_relay);
            NotifyDataSetChanged();
        }
        public void AddView(View view) => AddView(view, false);
        /// <summary>
        /// This stub ignores enabled, so a view row is never enabled. In MergeAdapter,
        /// AddView(view, true) adds a row that reports itself enabled.
        /// </summary>
        public void AddView(View view, bool enabled) { _pieces.Add(new Piece { View = view }); NotifyDataSetChanged(); }

        public void SetActive(IListAdapter adapter, bool isActive) { foreach (var p in _pieces.Where(p => p.Adapter == adapter)) p.Active = isActive; NotifyDataSetChanged(); }
        public void SetActive(View view, bool isActive) { foreach (var p in _pieces.Where(p => p.View == view)) p.Active = isActive; NotifyDataSetChanged(); }

        /// <summary>The piece holding a merged position, and the position inside it.</summary>
        Piece Find(int position, out int inner)
        {
            foreach (var p in _pieces)
            {
                int n = p.Count;
                if (position < n) { inner = position; return p; }
                position -= n;
            }
            throw new Java.Lang.IllegalArgumentException("position " + position + " beyond the merged items");
        }

        public override int Count => _pieces.Sum(p => p.Count);
        public override Java.Lang.Object GetItem(int position) { var p = Find(position, out var i); return p.View != null ? p.View : p.Adapter.GetItem(i); }
        public override long GetItemId(int position) { var p = Find(position, out var i); return p.View != null ? -1 : p.Adapter.GetItemId(i); }
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var p = Find(position, out var i);
            return p.View ?? p.Adapter.GetView(i, null, parent);
        }
        public override bool AreAllItemsEnabled() => false;
        public override bool IsEnabled(int position) { var p = Find(position, out var i); return p.View == null && p.Adapter.IsEnabled(i); }
        public override int ViewTypeCount => _pieces.Sum(p => p.View != null ? 1 : p.Adapter.ViewTypeCount) + 1;
    }
}
