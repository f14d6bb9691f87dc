/*
 * Wraps the platform ArrayAdapter so a caller can swap in row building and post-process each row
 * without subclassing. GetView uses GetViewHandler when one is set, and the base row otherwise. It
 * then passes any non-null result to SetTypefaceHandler before returning it.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace MelbeMex.Transport.Mobile.Logistics.Adapters
{
    public class GenericArrayAdapter<T> : ArrayAdapter<T>
    {
        /// <summary>
        /// Runs on each row GetView returns, after the row is built, and is skipped when the row is
        /// null.
        /// </summary>
        public Action<View> SetTypefaceHandler { get; set; }

        /// <summary>
        /// Takes position, recycled view and parent in GetView's order. When set, the base row
        /// building is bypassed entirely, so the handler must do its own view recycling.
        /// </summary>
        public Func<int, View, ViewGroup, View> GetViewHandler { get; set; } 

        public GenericArrayAdapter(Context context, int textViewResourceId) : base(context, textViewResourceId)
        {
        }

        /// <summary>
        /// Constructor the Android runtime uses when it wraps an existing Java object from a JNI
        /// handle.
        /// </summary>
        public GenericArrayAdapter(IntPtr handle, global::Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        public GenericArrayAdapter(Context context, int textViewResourceId, IList<T> objects) : base(context, textViewResourceId, objects)
        {
        }

        public GenericArrayAdapter(Context context, int textViewResourceId, T[] objects) : base(context, textViewResourceId, objects)
        {
        }

        public GenericArrayAdapter(Context context, int resource, int textViewResourceId) : base(context, resource, textViewResourceId)
        {
        }

        public GenericArrayAdapter(Context context, int resource, int textViewResourceId, IList<T> objects) : base(context, resource, textViewResourceId, objects)
        {
        }

        public GenericArrayAdapter(Context context, int resource, int textViewResourceId, T[] objects) : base(context, resource, textViewResourceId, objects)
        {
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View v = (GetViewHandler != null) ? GetViewHandler(position, convertView, parent) : base.GetView(position, convertView, parent);
            if (SetTypefaceHandler != null && v != null)
            {
                SetTypefaceHandler(v);
            }
            return v;
        }
    }
}
