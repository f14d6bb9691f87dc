/*
 * Fragment whose view is built in code: a LinearLayout holding one TextView with the text "sample
 * text". OnCreate only calls the base method.
 */
using Android.OS;
using Android.Views;
using Android.App;
using Android.Content;
using Android.Widget;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    public class VehicleSectionsFragment : Fragment
    {
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // Views are created with the activity's base context rather than inflated from a
            // layout resource.
            LinearLayout layout = new LinearLayout(Activity.BaseContext);
            TextView tv = new TextView(Activity.BaseContext);
            tv.Text = "sample text";
            layout.AddView(tv);
            return layout;
        }
    }
}
