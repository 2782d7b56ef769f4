// Stand-in for the phone: loads the app (PeldaTro.dll), starts the activity its manifest marks MAIN/LAUNCHER on
// the Android host stand-in (AndroidStandIn.Host), runs the UI thread and reads one command a line from standard
// input, printing what happens (host log lines as "- ...", app exceptions as "! ...").
//   mono Device.exe DATADIR        the app's files go to DATADIR (HOME is set to it; see Program.Main)
// Commands: screen | tap ID[#N] | longtap ID[#N] | type ID[#N] TEXT | dialog TEXT | back | push KEY=VALUE ...
//   | intent ACTION [DATA] | phone RINGING|OFFHOOK|IDLE [NUMBER] | sip-call PEER | notify TEXT | js NAME.METHOD [ARG]
//   | network on|off | answer FILE|URI|cancel | pull ID | wait MS | quit
// (to a contact insert, `answer NAME` saves the number under NAME in the phone's contacts)
// ID is an id name of the app's Resource class; a tap falls back to a view showing that text (or, for a view with neither, of
// that class: BarButton#1), a type to a field with that hint (or to the first text field for ID EditText).
// Tests drive the same code in-process: new Phone().Start(dir), then Run("tap login").
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using AndroidStandIn;

namespace Device
{
    public class Phone
    {
        public const string Usage = "commands: screen | tap ID[#N] | longtap ID[#N] | type ID[#N] TEXT | dialog TEXT | back | push KEY=VALUE ... | "
            + "intent ACTION [DATA] | phone RINGING|OFFHOOK|IDLE [NUMBER] | sip-call PEER | notify TEXT | js NAME.METHOD [ARG] | network on|off | "
            + "answer FILE|URI|cancel | pull ID | wait MS | quit";

        [DllImport("baresip")] static extern int standin_incoming_call(string peer);
        [DllImport("libc")] internal static extern void _exit(int status);

        int logSeen, errorsSeen;

        // True after `quit` (Main then ends the process: the app keeps threads).
        public bool Quit { get; private set; }

        // Configures the host for the app and launches it. appAssemblyPath defaults to PeldaTro.dll beside this program;
        // Resources/ and Properties/AndroidManifest.xml are looked for beside it, then in the repository's src/.
        // The app's core keeps its files in Environment.SpecialFolder.Personal, which Mono takes from HOME at process start.
        public string Start(string dataDir, string appAssemblyPath = null)
        {
            string here = AppDomain.CurrentDomain.BaseDirectory;
            string src = Path.GetFullPath(Path.Combine(SourceDir(), "..", "..", "..", "src"));
            appAssemblyPath = appAssemblyPath ?? Path.Combine(here, "PeldaTro.dll");
            string appDir = Path.GetDirectoryName(Path.GetFullPath(appAssemblyPath));
            string resources = FirstExisting(Directory.Exists, Path.Combine(appDir, "Resources", "layout"), Path.Combine(src, "Resources", "layout"));
            string manifest = FirstExisting(File.Exists, Path.Combine(appDir, "Properties", "AndroidManifest.xml"), Path.Combine(src, "Properties", "AndroidManifest.xml"));
            string assets = FirstExisting(Directory.Exists, Path.Combine(appDir, "Assets"), Path.Combine(src, "Assets"));

            dataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(dataDir);
            var o = new StringBuilder();
            string personal = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (!SamePath(personal, dataDir))
                o.AppendLine("note: the app's core keeps its files in " + personal + " (HOME at process start), not in " + dataDir);

            Host.UiException += e => { };   // kept in Host.Errors and printed as "! ..." after each command
            Host.Configure(Assembly.LoadFrom(appAssemblyPath), resources == null ? null : Path.GetDirectoryName(resources), dataDir, manifest, assets);
            Host.StartUiThread();
            Host.Launch();
            return o + Report(Idle());
        }

        // Runs one command line; returns what it printed.
        public string Run(string line)
        {
            line = (line ?? "").Trim();
            if (line.Length == 0 || line.StartsWith("#")) return "";
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp);
            string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            string output;
            try { output = Execute(cmd, rest); }
            catch (Exception e) { output = "! " + Describe(e) + "\n"; }
            return Report(Idle()) + output;
        }

        string Execute(string cmd, string rest)
        {
            switch (cmd)
            {
                case "screen":
                    Idle();
                    return Screen();
                case "tap":
                case "longtap":
                {
                    View v = Find(rest, true);
                    if (v == null) return "no visible view " + rest + "\n";
                    bool taken = cmd == "tap" ? Host.Tap(v) : Host.LongTap(v);
                    return taken ? "" : "nothing took the " + cmd + " on " + Line(v, null) + "\n";
                }
                case "type":
                {
                    int sp = rest.IndexOf(' ');
                    string id = sp < 0 ? rest : rest.Substring(0, sp);
                    View v = Find(id, false) ?? Host.Invoke(() => Targets().FirstOrDefault(x => x is EditText e && (e.Hint == id || id == "EditText")));   // a field without id: by its hint, or the first one
                    if (!(v is TextView field)) return "no visible text field " + id + "\n";
                    Host.Type(field, sp < 0 ? "" : rest.Substring(sp + 1));
                    return "";
                }
                case "dialog":
                    return Host.Invoke(() => PressDialog(rest));
                case "back":
                    Host.Back();
                    return "";
                case "push":
                {
                    var data = new Dictionary<string, string>();
                    string last = null;
                    foreach (string token in rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int eq = token.IndexOf('=');
                        if (eq > 0) data[last = token.Substring(0, eq)] = token.Substring(eq + 1);
                        else if (last != null) data[last] += " " + token;   // a value with spaces
                    }
                    if (!Host.DeliverPush(data).Wait(30000)) return "the push is still being handled after 30 s\n";
                    return "";
                }
                case "intent":
                {
                    string[] p = rest.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length == 0) return Usage + "\n";
                    var intent = new Intent(p[0]);
                    if (p.Length > 1) intent.SetData(Android.Net.Uri.Parse(p[1].Trim()));
                    Type launcher = Host.Manifest.LauncherActivity ?? throw new InvalidOperationException("no MAIN/LAUNCHER activity in the manifest");
                    intent.SetComponent(new ComponentName(Host.AppContext, launcher)).AddFlags(ActivityFlags.NewTask);
                    Host.StartActivityFromOutside(intent);
                    return "";
                }
                case "phone":
                {
                    string[] p = rest.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length == 0) return Usage + "\n";
                    var intent = new Intent("android.intent.action.PHONE_STATE").PutExtra("state", p[0].ToUpperInvariant());
                    if (p.Length > 1) intent.PutExtra("incoming_number", p[1].Trim());
                    Host.SendBroadcast(intent);
                    return "";
                }
                case "sip-call":
                {
                    if (rest.Length == 0) return Usage + "\n";
                    int err = standin_incoming_call(rest);
                    if (err != 0) return "! sip-call refused: " + (err == 2 ? "no SIP account (ENOENT)" : err == 107 ? "not registered (ENOTCONN)" : "error " + err) + "\n";
                    Thread.Sleep(200);   // the event reaches the app from baresip's re_main thread
                    return "";
                }
                case "notify":
                {
                    // the newest notification with an action titled TEXT (that action), else one whose line shows TEXT
                    if (rest.Length == 0) return Usage + "\n";
                    var posted = Host.Notifications.Reverse().ToList();
                    PostedNotification n = posted.FirstOrDefault(p => p.Notification.Actions.Any(a => a.Title == rest));
                    if (n != null) { Host.TapNotification(n, n.Notification.Actions.ToList().FindIndex(a => a.Title == rest)); return ""; }
                    n = posted.FirstOrDefault(p => p.ToString().Contains(rest));
                    if (n == null) return "no notification " + rest + "\n";
                    Host.TapNotification(n);
                    return "";
                }
                case "js":
                {
                    int sp = rest.IndexOf(' ');
                    string target = sp < 0 ? rest : rest.Substring(0, sp);
                    int dot = target.IndexOf('.');
                    if (dot <= 0) return Usage + "\n";
                    string[] args = sp < 0 ? new string[0] : new[] { rest.Substring(sp + 1) };
                    object r = Host.CallJavascript(target.Substring(0, dot), target.Substring(dot + 1), args);
                    return r == null ? "" : "= " + r + "\n";
                }
                case "network":
                    if (rest != "on" && rest != "off") return Usage + "\n";
                    Host.NetworkConnected = rest == "on";
                    return "network " + rest + "\n";
                case "answer":
                {
                    ExternalIntent request = Host.ExternalIntents.LastOrDefault(e => e.ForResult && !e.Answered);
                    if (request == null) return "no request is waiting for an answer\n";
                    if (rest == "cancel") { Host.Answer(request, Result.Canceled, null); return ""; }
                    if (rest.Length == 0) return Usage + "\n";
                    if (request.Intent.Action == Intent.ActionInsert)   // the contacts app: the contact is saved under the name typed there
                    {
                        Host.AddPhoneContact(rest, request.Intent.GetStringExtra(Android.Provider.ContactsContract.Intents.Insert.Phone));
                        Host.Answer(request, Result.Ok, new Intent().SetData(Android.Provider.ContactsContract.Contacts.ContentUri));
                        return "";
                    }
                    string uri = File.Exists(rest) ? "file://" + Path.GetFullPath(rest) : rest;
                    Host.Answer(request, Result.Ok, new Intent().SetData(Android.Net.Uri.Parse(uri)));
                    return "";
                }
                case "pull":   // pull ID: the finger drags the list down past its top (to see older rows), then lifts
                {
                    View v = Find(rest, true);
                    if (v == null) return "no visible view " + rest + "\n";
                    Host.PullDown(v);
                    return "";
                }
                case "wait":
                    if (!int.TryParse(rest, out int ms) || ms < 0) return Usage + "\n";
                    Thread.Sleep(ms);
                    return "";
                case "quit":
                    Quit = true;
                    return "";
                default:
                    return Usage + "\n";
            }
        }

        // ------------------------------------------------------------ what the phone shows
        string Screen() => Host.Invoke(() =>
        {
            var o = new StringBuilder();
            Dictionary<View, string> numbers = Numbers();
            Activity top = Host.TopActivity;
            if (top == null) o.AppendLine("no activity");
            else
            {
                o.AppendLine("activity " + top.GetType().Name + (Host.InBackground ? " (in the background)" : ""));
                if (!Host.InBackground) Tree(o, top.Window.DecorView, 1, numbers);
            }
            foreach (Dialog d in Host.Dialogs)
            {
                o.AppendLine("dialog" + (d.Title == null ? "" : " " + Quote(d.Title)));
                if (d is AlertDialog a)
                {
                    if (a.Message != null) o.AppendLine("  message " + Quote(a.Message));
                    if (a.Items.Count > 0) o.AppendLine("  items " + string.Join(" ", a.Items.Select(i => "[" + i + "]")));
                    if (a.Buttons.Any()) o.AppendLine("  buttons " + string.Join(" ", a.Buttons.Select(b => "[" + b.Value + "]")));
                }
                Tree(o, d.Window.DecorView, 1, numbers);
            }
            foreach (Overlay ov in Host.Overlays)
            {
                o.AppendLine("overlay");
                Tree(o, ov.View, 1, numbers);
            }
            foreach (PostedNotification n in Host.Notifications)
                o.AppendLine("notification " + OneLine(n.ToString())
                    + string.Concat(n.Notification.Actions.Select(a => " [" + a.Title + "]")));
            if (Host.LastToast != null) o.AppendLine("last toast " + Quote(Host.LastToast));
            if (Host.Clip != null) o.AppendLine("clipboard " + Quote(Host.Clip.Text));
            foreach (ExternalIntent e in Host.ExternalIntents)
                o.AppendLine("external " + e + (e.Answered ? " (answered)" : ""));
            return o.ToString();
        });

        static void Tree(StringBuilder o, View v, int depth, Dictionary<View, string> numbers)
        {
            if (v == null || v.Visibility != ViewStates.Visible) return;
            numbers.TryGetValue(v, out string number);
            string line = Line(v, number);
            if (line != null) { o.Append(' ', depth * 2).AppendLine(line); depth++; }
            if (v is ViewGroup g)
                for (int i = 0; i < g.ChildCount; i++) Tree(o, g.GetChildAt(i), depth, numbers);
        }

        // One view: class, @id[#N], "text", [x]/[ ], image=NAME, (disabled); null for a plain container or decoration.
        static string Line(View v, string number)
        {
            string id = v.Id > 0 ? Host.IdName(v.Id) : null;
            var t = v as TextView;
            string text = t?.Text;
            bool framework = v.GetType().Assembly == typeof(View).Assembly;
            if (id == null && string.IsNullOrEmpty(text) && !(v is EditText) && framework && Drawn(v).Count == 0 && !(v is CompoundButton) && !(v is AdapterView)
                && !(v is Android.Webkit.WebView) && v.GetType().Name != "RecyclerView" && !(v is ImageView i0 && Host.DrawableName(i0.ImageResource) != null))
                return null;
            var s = new StringBuilder(v.GetType().Name);
            if (id != null) s.Append(" @").Append(id).Append(number);
            foreach (string drawn in Drawn(v).Where(d => d != text)) s.Append(' ').Append(Quote(drawn));
            if (!string.IsNullOrEmpty(text)) s.Append(' ').Append(Quote(text));
            else if (!string.IsNullOrEmpty(t?.Hint)) s.Append(" hint=").Append(Quote(t.Hint));
            if (v is CompoundButton c) s.Append(c.Checked ? " [x]" : " [ ]");
            if (v is ImageView img && Host.DrawableName(img.ImageResource) is string icon) s.Append(" image=").Append(icon);   // the icon it shows
            if (v is Android.Webkit.WebView w && w.Url != null) s.Append(" url=").Append(w.Url);
            if (v is Android.Webkit.WebView wp && !string.IsNullOrEmpty(wp.PageText)) s.Append(' ').Append(Quote(wp.PageText));
            if (!v.Enabled) s.Append(" (disabled)");
            return s.ToString();
        }

        // The text an app view draws itself (Draw/OnDraw on a canvas), as a phone's screen would show it.
        static List<string> Drawn(View v)
        {
            var canvas = new Android.Graphics.Canvas();
            const BindingFlags own = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = v.GetType(); t != typeof(View) && t.Assembly != typeof(View).Assembly; t = t.BaseType)
                if (t.GetMethod("Draw", own) != null || t.GetMethod("OnDraw", own) != null)
                {
                    try { v.Draw(canvas); } catch (Exception) { }
                    break;
                }
            return canvas.DrawnText.Where(d => !string.IsNullOrWhiteSpace(d)).ToList();
        }

        // The views a tap can reach: the top dialog's (else the top activity's), then the overlays'.
        static List<View> Targets()
        {
            var views = Host.VisibleViews(Host.ScreenRoot).ToList();
            foreach (Overlay ov in Host.Overlays) views.AddRange(Host.VisibleViews(ov.View));
            return views;
        }

        // "#N" for each tappable view whose id is shown more than once.
        static Dictionary<View, string> Numbers()
        {
            var numbers = new Dictionary<View, string>();
            foreach (var group in Targets().Where(v => v.Id > 0).GroupBy(v => v.Id).Where(g => g.Count() > 1))
            {
                int n = 0;
                foreach (View v in group) numbers[v] = "#" + ++n;
            }
            return numbers;
        }

        // ID, ID#N (N-th visible match, from 1) or, for a tap, the text a view shows.
        static View Find(string spec, bool byText) => Host.Invoke(() =>
        {
            List<View> views = Targets();
            string name = spec.TrimStart('@');
            int n = 1, hash = name.LastIndexOf('#');
            if (hash > 0 && int.TryParse(name.Substring(hash + 1), out int k)) { n = k; name = name.Substring(0, hash); }
            int id = Host.IdOf(name);
            List<View> matches = id == 0 ? new List<View>() : views.Where(v => v.Id == id).ToList();
            if (matches.Count == 0 && byText)
            {
                matches = views.Where(v => v is TextView t && t.Text == name || Drawn(v).Contains(name)).ToList();
                if (matches.Count == 0) matches = views.Where(v => v is TextView t && string.Equals(t.Text, name, StringComparison.OrdinalIgnoreCase)).ToList();
                if (matches.Count == 0) matches = views.Where(v => v.GetType().Name == name).ToList();   // a view without id or text, by its class (BarButton#1)
                if (matches.Count == 0 && hash > 0) { n = 1; matches = views.Where(v => v is TextView t && t.Text == spec).ToList(); }
            }
            return n >= 1 && n <= matches.Count ? matches[n - 1] : null;
        });

        static string PressDialog(string text)
        {
            Dialog d = Host.Dialogs.LastOrDefault();
            if (d == null) return "no dialog\n";
            if (d is AlertDialog a)
            {
                foreach (StringComparison cmp in new[] { StringComparison.Ordinal, StringComparison.OrdinalIgnoreCase })
                {
                    var button = a.Buttons.FirstOrDefault(b => string.Equals(b.Value, text, cmp));
                    if (button.Value != null) { a.PressButton(button.Key); return ""; }
                    int item = a.Items.ToList().FindIndex(i => string.Equals(i, text, cmp));
                    if (item >= 0) { a.PressItem(item); return ""; }
                }
                // TEXT#2: the second match when a button and an item show the same text (buttons first)
                int hash = text.LastIndexOf('#');
                if (hash > 0 && int.TryParse(text.Substring(hash + 1), out int n) && n == 2 && a.Buttons.Any(b => b.Value == text.Substring(0, hash)))
                {
                    int item = a.Items.ToList().IndexOf(text.Substring(0, hash));
                    if (item >= 0) { a.PressItem(item); return ""; }
                }
            }
            View v = Host.VisibleViews(d.Window.DecorView).FirstOrDefault(x => x is TextView t && string.Equals(t.Text, text, StringComparison.OrdinalIgnoreCase));
            if (v != null) { Host.Tap(v); return ""; }
            return "the dialog has no button or item " + Quote(text) + "\n";
        }

        // ------------------------------------------------------------ helpers
        // Waits for the UI thread; what the host logged and the app threw since the last report.
        string Idle() => Host.WaitIdle(10000) ? "" : "! the UI thread is still busy after 10 s\n";

        string Report(string idle)
        {
            var o = new StringBuilder();
            IReadOnlyList<string> log = Host.LogLines;
            for (; logSeen < log.Count; logSeen++) o.Append("- ").AppendLine(OneLine(log[logSeen]));
            IReadOnlyList<Exception> errors = Host.Errors;
            for (; errorsSeen < errors.Count; errorsSeen++) o.Append("! ").AppendLine(Describe(errors[errorsSeen]));
            return o + idle;
        }

        static string Describe(Exception e)
        {
            while ((e is TargetInvocationException || e is AggregateException) && e.InnerException != null) e = e.InnerException;
            string at = e.StackTrace?.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
            int cut = at == null ? -1 : at.IndexOf(" [0x");
            if (cut > 0) at = at.Substring(0, cut);
            return e.GetType().Name + ": " + OneLine(e.Message) + (at == null ? "" : " (" + at + ")");
        }

        static string Quote(string s) => "\"" + OneLine(s) + "\"";
        static string OneLine(string s) => (s ?? "").Replace("\r", "").Replace("\n", "\\n");
        static string FirstExisting(Func<string, bool> exists, params string[] paths) => paths.FirstOrDefault(exists);
        static string SourceDir([CallerFilePath] string file = "") => Path.GetDirectoryName(file);

        internal static bool SamePath(string a, string b)
            => string.Equals(Path.GetFullPath(a).TrimEnd('/'), Path.GetFullPath(b).TrimEnd('/'), StringComparison.Ordinal);
    }

    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1) { Console.Error.WriteLine("usage: mono Device.exe DATADIR   (then " + Phone.Usage + ")"); return 2; }
            string dataDir = Path.GetFullPath(args[0]);
            Directory.CreateDirectory(dataDir);

            // The core keeps its files in SpecialFolder.Personal, which Mono reads from HOME once at start-up
            // (setting HOME here is too late), so run again with HOME = DATADIR. XDG_CONFIG_HOME keeps Mono's user
            // trust store (cert-sync --user) where it was.
            if (!Phone.SamePath(Environment.GetFolderPath(Environment.SpecialFolder.Personal), dataDir)
                && Environment.GetEnvironmentVariable("DEVICE_HOME_SET") == null)
            {
                var psi = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName,
                    "\"" + Assembly.GetEntryAssembly().Location + "\" \"" + dataDir.Replace("\"", "\\\"") + "\"") { UseShellExecute = false };
                psi.EnvironmentVariables["DEVICE_HOME_SET"] = "1";
                if (Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") == null)
                    psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                psi.EnvironmentVariables["HOME"] = dataDir;
                using (Process child = Process.Start(psi)) { child.WaitForExit(); return child.ExitCode; }
            }

            var phone = new Phone();
            bool echo = Console.IsInputRedirected;
            Console.Write(phone.Start(dataDir));
            string line;
            while (!phone.Quit && (line = Console.ReadLine()) != null)
            {
                if (echo && line.Trim().Length > 0) Console.WriteLine("> " + line.Trim());
                Console.Write(phone.Run(line));
            }
            Console.Out.Flush();
            Phone._exit(0);   // the app keeps threads of its own (baresip's re_main among them), which Environment.Exit waits on
            return 0;
        }
    }
}
