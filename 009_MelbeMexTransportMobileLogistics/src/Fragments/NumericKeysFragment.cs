/*
 * Provides an on-screen numeric keypad that edits the text of a TextView or EditText given through
 * SetTargetView, which must be called before any key is pressed. A digit is appended only if the
 * result keeps at most DecimalPlaces digits after the point. When MaxValue is positive, the result
 * must also not exceed it. The point key is shown or hidden by SetNumberType, SetWithPoint or
 * SetNoPoint. A hide requested before the view exists is remembered and applied in OnViewCreated.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using System;
using System.Globalization;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using Android.Runtime;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    public class NumericKeysFragment : Fragment
    {
        BaseActivity _activity;

        TextView _tvTarget;

        Button _btnDot;
        /// <summary>
        /// Remembers a SetNoPoint call made before _btnDot has been found.
        /// </summary>
        bool _pointHidden;

        public delegate void TargetChange();
        public event TargetChange OnTargetChange;

        public double MaxValue { get; set; }
        public int DecimalPlaces { get; set; }

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);

            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.NumericKeysLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            var layKeys = View.FindViewById<LinearLayout>(Resource.Id.layKeys);
            var layBack = View.FindViewById<LinearLayout>(Resource.Id.layBack);

            var btn0 = View.FindViewById<Button>(Resource.Id.btn0);
            var btn1 = View.FindViewById<Button>(Resource.Id.btn1);
            var btn2 = View.FindViewById<Button>(Resource.Id.btn2);
            var btn3 = View.FindViewById<Button>(Resource.Id.btn3);
            var btn4 = View.FindViewById<Button>(Resource.Id.btn4);
            var btn5 = View.FindViewById<Button>(Resource.Id.btn5);
            var btn6 = View.FindViewById<Button>(Resource.Id.btn6);
            var btn7 = View.FindViewById<Button>(Resource.Id.btn7);
            var btn8 = View.FindViewById<Button>(Resource.Id.btn8);
            var btn9 = View.FindViewById<Button>(Resource.Id.btn9);

            _btnDot = View.FindViewById<Button>(Resource.Id.btnDot);

            _activity.SetNumericKeysTypeface(layKeys);

            btn0.Click += Number_Click;
            btn1.Click += Number_Click;
            btn2.Click += Number_Click;
            btn3.Click += Number_Click;
            btn4.Click += Number_Click;
            btn5.Click += Number_Click;
            btn6.Click += Number_Click;
            btn7.Click += Number_Click;
            btn8.Click += Number_Click;
            btn9.Click += Number_Click;
            _btnDot.Click += Dot_Click;
            layBack.Click += Back_Click;
            layBack.LongClick += Back_LongClick;

            if (_pointHidden)
                SetNoPoint();
        }

        void Number_Click(object sender, EventArgs e)
        {
            var btn = sender as Button;

            var ext = _tvTarget.Text.IndexOf(".");
            // The digits after the point number Length - ext - 1, so a digit is accepted only
            // while fewer than DecimalPlaces are present. Example with DecimalPlaces 2: "12.3"
            // gives 4 - 2 = 2, which is not above 2, so "12.34" is allowed; then 5 - 2 = 3 blocks
            // further digits.
            if (ext >= 0 && (_tvTarget.Text.Length - ext > DecimalPlaces))
                return;

            // The candidate text is parsed with the invariant culture, so the point is always the
            // decimal separator whatever the device locale.
            var val = Convert.ToDouble(_tvTarget.Text + btn.Text, CultureInfo.InvariantCulture);

            // A MaxValue of zero or less means no limit. Example with MaxValue 100: pressing "5"
            // after "10" would give 105 and is rejected.
            if (MaxValue > 0 && val > MaxValue)
                return;

            _tvTarget.Text = _tvTarget.Text + btn.Text;
        }

        void Dot_Click(object sender, EventArgs e)
        {
            // At most one point is ever added.
            if (!_tvTarget.Text.Contains("."))
                _tvTarget.Text = _tvTarget.Text + ".";
        }

        void Back_Click(object sender, EventArgs e)
        {
            // Backspace on empty text does nothing; a long press clears the whole text.
            if (_tvTarget.Text == string.Empty)
                return;

            _tvTarget.Text = _tvTarget.Text.Substring(0, _tvTarget.Text.Length - 1);
        }

        void Back_LongClick(object sender, View.LongClickEventArgs e)
        {
            _tvTarget.Text = string.Empty;
        }

        public void SetTargetView(TextView tvTarget)
        {
            _tvTarget = tvTarget;
        }

        public void SetTargetView(EditText etTarget)
        {
            _tvTarget = etTarget;
        }

        /// <summary>
        /// Double and Decimal show the point; every other type code, Single included, hides it.
        /// </summary>
        public void SetNumberType(TypeCode numberType)
        {
            switch (numberType)
            {
                case TypeCode.Double:
                case TypeCode.Decimal:
                    SetWithPoint();
                    break;
                default:
                    SetNoPoint();
                    break;
            }
        }

        public void SetNoPoint()
        {
            _pointHidden = true;

            // Invisible rather than Gone keeps the key's space, so the keypad grid does not shift.
            if (_btnDot != null && _btnDot.Visibility != ViewStates.Invisible)
                _btnDot.Visibility = ViewStates.Invisible;
        }

        public void SetWithPoint()
        {
            _pointHidden = false;

            if (_btnDot != null && _btnDot.Visibility != ViewStates.Visible)
                _btnDot.Visibility = ViewStates.Visible;
        }
    }
}
