// Part of the host (see Program.cs), which stands in for Android's screen: prints the current activity, its dialogs
// and each visible view as text (id name, type, text or state), and lists the views a tap can reach.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace AndroidHost
{
    /// <summary>The screen as text: the current activity and its open dialogs, each visible view in tree order.</summary>
    static class ScreenPrinter
    {
        public static string IdName(View v) => v.Id == -1 ? null : Host.ResourceName("Id", v.Id);

        /// <summary>The top window's views (the last open dialog, else the activity): what a finger can reach.</summary>
        public static List<View> Reachable()
        {
            var a = Host.CurrentActivity;
            if (a == null) return new List<View>();
            var d = a.Dialogs.LastOrDefault(x => x.IsShowing);
            var list = new List<View>();
            Walk(d != null ? d.Window.DecorView : a.Window.DecorView, list);
            return list;
        }

        static void Walk(View v, List<View> list)
        {
            if (v.Visibility != ViewStates.Visible) return;
            list.Add(v);
            if (v is ViewGroup g) foreach (var c in g.Children) Walk(c, list);
        }

        public static void Print(TextWriter w)
        {
            var a = Host.CurrentActivity;
            if (a == null) { w.WriteLine("== (no activity)"); return; }
            var menu = a.OptionsMenu?.Items.Count(i => i.IsVisible) ?? 0;
            w.WriteLine("== " + a.GetType().Name + (a.Title != null ? " \"" + a.Title + "\"" : "") + (menu > 0 ? " [menu: " + menu + " items]" : ""));
            Window(a.Window.DecorView, w);
            foreach (var d in a.Dialogs.Where(x => x.IsShowing))
            {
                w.WriteLine("== dialog" + (d.Title != null ? " \"" + d.Title + "\"" : "") + " (" + d.GetType().Name + ")");
                Window(d.Window.DecorView, w);
            }
        }

        // The decor's own frames (action bar, content) are the window's, not the app's: their children start the tree.
        static void Window(View decor, TextWriter w)
        {
            foreach (var frame in ((ViewGroup)decor).Children)
                foreach (var v in ((ViewGroup)frame).Children) Line(v, 0, null, w);
        }

        static void Line(View v, int depth, string row, TextWriter w)
        {
            if (v.Visibility != ViewStates.Visible) return;
            var state = v.Describe();
            w.WriteLine(new string(' ', depth * 2) + row + (IdName(v) ?? "-") + " " + v.GetType().Name
                + (string.IsNullOrEmpty(state) ? "" : " " + state) + (v.Enabled ? "" : " (disabled)"));
            if (!(v is ViewGroup g)) return;
            var kids = g.Children;
            for (int i = 0; i < kids.Count; i++) Line(kids[i], depth + 1, v is ListView ? "[" + i + "] " : null, w);
        }
    }
}
