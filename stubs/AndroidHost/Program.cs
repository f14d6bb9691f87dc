// The program's start: the host that stands in for Android's. It loads the app's assembly and lets the stand-in
// (stubs/Android, Android.Runtime.Host) create the [Application], deliver BOOT_COMPLETED and start the MainLauncher
// activity; then it prints the screen as text after each step and takes the operator's commands on standard input.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;

namespace AndroidHost
{
    static class Program
    {
        const string Usage = "usage: mono AndroidHost.exe [APP.dll] [--data DIR] [--set SETTING=VALUE]...\n  settings (Android.Runtime.HostSettings; NAME.KEY=VALUE for a dictionary): ";
        const string Help = "commands (ID: a view's id name, NAME#K for its K-th visible view; \"TEXT\" a view by its text, -#K the K-th without an id):\n"
            + "  tap ID | hold ID (long press) | type ID TEXT | key ID [Done|Next|Go|Send|Search] | row LISTID N | slide ID N (drag a slider to N)\n"
            + "  menu (list) | menu ITEM (id name or title; 'home' for the action bar's home) | back\n"
            + "  notifications | notify N (tap notification id N) | requests | answer N [cancel|on|TEXT|FILE] (on: the setting asked for)\n"
            + "  gps LAT LON [KMH [SATELLITES]] (a GPS fix)\n"
            + "  screen | wait [SECONDS] | help | quit";

        static readonly string Cwd = Environment.CurrentDirectory;

        static int Main(string[] args)
        {
            string app = null, data = "hostdata";
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
                    else if (args[i] == "--set" && i + 1 < args.Length) Set(args[++i]);
                    else if (app == null && !args[i].StartsWith("--")) app = args[i];
                    else throw new ArgumentException("unknown argument " + args[i]);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message + "\n" + Usage + string.Join(", ", typeof(HostSettings).GetFields().Select(f => f.Name)));
                return 2;
            }
            HostSettings.DataFolder = Path.GetFullPath(data);
            // Android's app home (Personal: database, log, documents) is the data folder's files; Mono reads $HOME only at start.
            string home = Directory.CreateDirectory(Path.Combine(HostSettings.DataFolder, "files")).FullName;
            if (Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.Personal)).TrimEnd('/') != home.TrimEnd('/'))
            {
                var psi = new System.Diagnostics.ProcessStartInfo(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName,
                    string.Join(" ", new[] { Assembly.GetEntryAssembly().Location }.Concat(args).Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""))) { UseShellExecute = false };
                psi.EnvironmentVariables["HOME"] = home;
                using (var child = System.Diagnostics.Process.Start(psi)) { child.WaitForExit(); return child.ExitCode; }
            }
            app = Path.GetFullPath(app ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MelbeMex.Transport.Mobile.Swift.dll"));
            if (!File.Exists(app)) { Console.Error.WriteLine("no app assembly " + app + "\n" + Usage.Substring(0, Usage.IndexOf('\n'))); return 2; }
            Environment.CurrentDirectory = HostSettings.DataFolder; // the app's relative paths (TransportShell's files/...) start there
            if (File.Exists("timezone")) new AlarmManager().SetTimeZone(File.ReadAllText("timezone")); // the time zone the app last set
            if (!Directory.Exists(Host.ResourcesFolder)) Console.WriteLine("* no Resources folder beside the host: " + Host.ResourcesFolder);

            Host.Message += m => Console.WriteLine("* " + m);
            Host.Crashed += e => { Console.Out.Flush(); Console.Error.WriteLine("the app has stopped"); Environment.Exit(1); };
            Console.WriteLine("* starting " + app + ", data in " + HostSettings.DataFolder);
            Host.Start(Assembly.LoadFrom(app));
            Settle();
            Console.WriteLine(Help);
            Show();
            string line;
            while (true)
            {
                if (!Console.IsInputRedirected) Console.Write("> ");
                if ((line = Console.ReadLine()) == null) break;
                line = line.Trim();
                if (line == "" || line.StartsWith("#")) continue;
                if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                int sp = line.IndexOf(' ');
                string cmd = sp < 0 ? line : line.Substring(0, sp), rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
                if (cmd == "quit" || cmd == "exit") break;
                string said;
                try { said = Do(cmd, rest); }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is IOException) { said = "? " + e.Message; }
                if (said != null) Console.WriteLine(said);
                else { Settle(); Show(); }
            }
            Console.Out.Flush();
            Environment.Exit(0);
            return 0;
        }

        /// <summary>Runs one command; returns what to say instead of printing the screen, or null when the screen follows.</summary>
        static string Do(string cmd, string rest)
        {
            int sp = rest.StartsWith("\"") && rest.IndexOf('"', 1) > 0 ? rest.IndexOf(' ', rest.IndexOf('"', 1)) : rest.IndexOf(' ');
            string arg = sp < 0 ? rest : rest.Substring(0, sp), more = sp < 0 ? "" : rest.Substring(sp + 1);
            switch (cmd)
            {
                case "tap":
                case "hold":
                case "type":
                case "key":
                case "row":
                case "slide":
                    {
                        string err = null;
                        var v = Host.Send(() => { try { return Find(arg, out err); } catch (Exception e) { err = e.Message; return null; } });
                        if (v == null) return err;
                        if (!Host.Send(() => v.Enabled)) return arg + " is disabled";
                        if (cmd == "tap") Host.Send(() => { if (!TapUp(v) && !(v is CompoundButton)) Note("nothing answers a tap on " + arg); });
                        else if (cmd == "hold") Host.Send(() => { if (!v.PerformLongClick()) Note("nothing answers a long press on " + arg); });
                        else if (cmd == "type")
                        {
                            if (!(v is EditText t)) return arg + " is a " + v.GetType().Name + ", not a text field";
                            Host.Send(() => { t.RequestFocus(); t.Text = more; });
                        }
                        else if (cmd == "key")
                        {
                            if (!(v is TextView t)) return arg + " is a " + v.GetType().Name + ", not a text view";
                            var action = more == "" ? (t.ImeOptions != ImeAction.Unspecified ? t.ImeOptions : ImeAction.Done) : (ImeAction)Enum.Parse(typeof(ImeAction), more, true);
                            Host.Send(() => { if (!t.OnEditorAction(action)) Note("nothing answers " + action + " on " + arg); });
                        }
                        else if (cmd == "slide")
                        {
                            if (!(v is SeekBar b)) return arg + " is a " + v.GetType().Name + ", not a slider";
                            int n = int.Parse(more);
                            Host.Send(() => b.Drag(n));
                        }
                        else
                        {
                            if (!(v is ListView l)) return arg + " is a " + v.GetType().Name + ", not a list";
                            int n = int.Parse(more);
                            if (n < 0 || n >= Host.Send(() => l.Children.Count)) return arg + " has no row " + n;
                            Host.Send(() => { if (!l.TapRow(n)) Note("nothing answers a tap on row " + n); });
                        }
                        return null;
                    }
                case "menu":
                    {
                        var a = Host.CurrentActivity;
                        if (a == null) return "no activity";
                        var items = Host.Send(() => a.OptionsMenu?.Items.Where(i => i.IsVisible).ToList());
                        if (rest == "")
                            return items == null || items.Count == 0 ? "no menu" : string.Join("\n", items.Select(i =>
                                "  " + (Host.ResourceName("Id", i.ItemId) ?? "-") + " \"" + i.TitleFormatted + "\"" + (i.IsChecked ? " (checked)" : "") + (i.IsEnabled ? "" : " (disabled)")));
                        if (Host.Send(() => a.Dialogs.Any(d => d.IsShowing))) return "a dialog is open";
                        if (rest == "home")
                        {
                            if (!Host.Send(() => a.ActionBar.HomeButtonEnabled || a.ActionBar.DisplayHomeAsUp)) return "the action bar has no home button";
                            Host.Send(() => a.SelectHome());
                            return null;
                        }
                        var item = items?.FirstOrDefault(i => Host.ResourceName("Id", i.ItemId) == rest) ?? items?.FirstOrDefault(i => string.Equals(i.TitleFormatted, rest, StringComparison.OrdinalIgnoreCase));
                        if (item == null) return "no menu item " + rest;
                        if (!item.IsEnabled) return rest + " is disabled";
                        Host.Send(() => a.SelectMenuItem(item));
                        return null;
                    }
                case "back":
                    Host.Back();
                    return null;
                case "notifications":
                    var ns = Host.Notifications;
                    return ns.Count == 0 ? "no notifications" : string.Join("\n", ns.Select(p => "  " + p.Key + ": " + p.Value));
                case "notify":
                    {
                        int id = int.Parse(arg);
                        if (!Host.Notifications.ContainsKey(id)) return "no notification " + id;
                        Host.Send(() => NotificationManager.Tap(id));
                        return null;
                    }
                case "requests":
                    return Requests() ?? "no requests";
                case "answer":
                    {
                        var reqs = Host.Requests;
                        int n = int.Parse(arg);
                        if (n < 0 || n >= reqs.Count) return "no request " + n;
                        var r = reqs[n];
                        if (more == "cancel") { Host.Answer(r, Result.Canceled, null); return null; }
                        if (r.OutputFile != null)
                        {
                            more = Path.Combine(Cwd, more);
                            if (!File.Exists(more)) return "request " + n + " wants a file (answer " + n + " FILE) for " + r.OutputFile;
                            Directory.CreateDirectory(Path.GetDirectoryName(r.OutputFile));
                            File.Copy(more, r.OutputFile, true);
                        }
                        Host.Answer(r, Result.Ok, new Intent(), more);
                        return null;
                    }
                case "gps":
                    {
                        var w = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (w.Length < 2) return "gps LAT LON [KMH [SATELLITES]]";
                        Func<int, double> num = i => w.Length > i ? double.Parse(w[i], CultureInfo.InvariantCulture) : 0;
                        var extras = new Android.OS.Bundle();
                        extras.PutInt("satellites", (int)num(3));
                        Android.Locations.LocationManager.Deliver(new Android.Locations.Location(Android.Locations.LocationManager.GpsProvider)
                            { Latitude = num(0), Longitude = num(1), Speed = (float)(num(2) / 3.6), Extras = extras });
                        return null;
                    }
                case "wait":
                    Thread.Sleep((int)(double.Parse(rest == "" ? "1" : rest, CultureInfo.InvariantCulture) * 1000));
                    return null;
                case "screen":
                    return null;
                case "help":
                    return Help;
                default:
                    return "? unknown command " + cmd + " (help lists them)";
            }
        }

        /// <summary>A finger's tap: a view that is not clickable leaves the touch to its parent, and a list takes it as a row tap.</summary>
        static bool TapUp(View v)
        {
            for (; v != null; v = v.Parent as View)
            {
                if ((v.Clickable || !(v is Button)) && v.Tap()) return true; // a button made unclickable leaves the touch to its parent
                if (v.Clickable) return false;
                if (v.Parent is ListView l) return l.TapRow(l.Children.ToList().IndexOf(v));
            }
            return false;
        }

        /// <summary>A visible view of the top window by id name, "its text" or - (no id); #K picks the K-th (from 1) of several.</summary>
        static View Find(string spec, out string err)
        {
            err = null;
            int hash = spec.LastIndexOf('#');
            var parts = hash > 0 && hash > spec.LastIndexOf('"') ? new[] { spec.Substring(0, hash), spec.Substring(hash + 1) } : new[] { spec };
            int k = parts.Length > 1 ? int.Parse(parts[1]) : 1;
            string text = parts[0].Length > 1 && parts[0][0] == '"' && parts[0].EndsWith("\"") ? parts[0].Trim('"').Trim() : null;
            var hits = ScreenPrinter.Reachable().Where(v => text != null ? v is TextView t && t.Text?.Trim() == text
                : ScreenPrinter.IdName(v) == (parts[0] == "-" ? null : parts[0])).ToList();
            if (k >= 1 && k <= hits.Count) return hits[k - 1];
            err = spec == "" ? "which view? (an id name from the screen)" : hits.Count == 0 ? "no visible view " + parts[0] + " in the top window" : parts[0] + " shows " + hits.Count + " times";
            return null;
        }

        /// <summary>Lets the app's queued UI work and quick background work finish.</summary>
        static void Settle()
        {
            for (int i = 0; i < 3; i++)
            {
                if (!Host.WaitIdle(10000)) { Console.WriteLine("* the UI thread is still busy"); return; }
                Thread.Sleep(100);
            }
        }

        static void Note(string m) => Console.WriteLine("* " + m);

        static void Show()
        {
            var w = new StringWriter();
            Host.Send(() => ScreenPrinter.Print(w));
            Console.Write(w.ToString());
            var r = Requests();
            if (r != null) Console.WriteLine("== requests (answer N ...)\n" + r);
        }

        static string Requests()
        {
            var reqs = Host.Requests;
            return reqs.Count == 0 ? null : string.Join("\n", reqs.Select((r, i) => "  " + i + ": " + r + (r.OutputFile != null ? " -> " + r.OutputFile : "")));
        }

        /// <summary>--set NAME=VALUE into HostSettings (NAME.KEY=VALUE into one of its dictionaries).</summary>
        static void Set(string kv)
        {
            int eq = kv.IndexOf('=');
            if (eq < 0) throw new ArgumentException("--set wants SETTING=VALUE");
            string key = kv.Substring(0, eq), val = kv.Substring(eq + 1), sub = null;
            int dot = key.IndexOf('.');
            if (dot > 0) { sub = key.Substring(dot + 1); key = key.Substring(0, dot); }
            var f = typeof(HostSettings).GetField(key, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase) ?? throw new ArgumentException("no setting " + key);
            if (sub != null && f.GetValue(null) is IDictionary d) d[sub] = To(f.FieldType.GetGenericArguments()[1], val);
            else f.SetValue(null, To(f.FieldType, val));
        }

        static object To(Type t, string v) => t.IsEnum ? Enum.Parse(t, v, true) : Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
    }
}
