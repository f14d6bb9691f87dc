// ReSharper disable InconsistentNaming

namespace MelbeMex.Transport.Mobile.Logistics
{
    using System;
    using System.Collections.Generic;

    using Android.App;
    using Android.Content;
    using Android.Text;
    using Android.Text.Method;
    using Android.Views;
    using Android.Widget;

    using Utilities;

    using ViewModels;

    /// <summary>
    /// Binds ProductCell rows, each with an actual-count field whose edits are written back into
    /// that row's cell.
    /// </summary>
    public class ProductAdapter : ArrayAdapter<ProductsViewModel.ProductCell>
    {
        private Activities.BaseActivity _activity;

        private readonly int _resourceId;

        private readonly ProductsViewModel _viewModel;

        /// <summary>
        /// Recycled rows reuse the same EditText for different products, so this map remembers the
        /// TextChanged handler attached to each field now.
        /// </summary>
        private readonly Dictionary<EditText, EventHandler<TextChangedEventArgs>> _actualHandlers = new Dictionary<EditText, EventHandler<TextChangedEventArgs>>();

        public ProductAdapter(Activities.BaseActivity activity, int resourceId, ProductsViewModel viewModel)
            : base(activity, resourceId, viewModel.Products)
        {
            _activity = activity;
            _resourceId = resourceId;
            _viewModel = viewModel;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ProductsViewModel.ProductCell item = null;
            var view = convertView;
            if (view == null)
            {
                view = ((LayoutInflater)Context.GetSystemService(Context.LayoutInflaterService)).Inflate(_resourceId, null);
            }

            if (_viewModel.Products.Count > position)
            {
                item = _viewModel.Products[position];
            }

            if (item == null)
            {
                return view;
            }

            var titleText = view.FindViewById<TextView>(Resource.Id.productTitle);
            var refText = view.FindViewById<TextView>(Resource.Id.productRef);
            var notesText = view.FindViewById<TextView>(Resource.Id.productNotes);
            var actualLayout = view.FindViewById<LinearLayout>(Resource.Id.productActualLayout);
            var actual = view.FindViewById<EditText>(Resource.Id.productActual);

            // ShowActuals hides the actual field entirely or makes it read-only for every row.
            if (_viewModel.ShowActuals == ShowActualsEnum.No)
            {
                actualLayout.Visibility = ViewStates.Gone;
            }
            else if (_viewModel.ShowActuals == ShowActualsEnum.ReadOnly)
            {
                actual.Enabled = false;
            }

            titleText.Text = item.FirstLine;
            refText.Text = item.SecondLine;
            notesText.Text = item.Notes;
            EventHandler<TextChangedEventArgs> oldHandler;
            // The old handler must come off before Text is set on the next line; otherwise that
            // assignment would fire it and write this row's count into the product the field
            // showed before.
            if (_actualHandlers.TryGetValue(actual, out oldHandler))
            {
                actual.TextChanged -= oldHandler;
            }

            // The new handler is attached only after this assignment, so setting the text does not
            // parse it back into the item.
            actual.Text = item.ActualCount.ToString();
            // The handler from the row this EditText showed before is removed above, so only the
            // current row's handler is attached.
            EventHandler<TextChangedEventArgs> handler = (sender, e) =>
            {
                try
                {
                    // An empty field, non-digits or a number too large for int make Parse throw;
                    // the error is swallowed and ActualCount keeps its last valid value.
                    item.ActualCount = int.Parse(actual.Text);
                }
                catch
                {
                }
            };
            actual.TextChanged += handler;
            // Recorded so the next GetView that reuses this field can remove the handler.
            _actualHandlers[actual] = handler;

            _activity.SetTypefaceToSettings(view);

            return view;
        }

        public override int Count
        {
            get
            {
                // Taken from the view model's Products, the same list GetView indexes.
                return _viewModel.Products.Count;
            }
        }
    }
}
