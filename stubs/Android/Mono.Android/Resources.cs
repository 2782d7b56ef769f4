// Not an Android API: how the stand-in reads the app's resources (its Resource class, layout/*.xml, values/*.xml),
// its AndroidManifest.xml, and the phone's contacts file. Worked out from the app's calls and the file formats.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Json;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Database;
using Android.Util;
using Android.Views;
using Android.Widget;
using Mono.Data.Sqlite;

namespace AndroidStandIn
{
    // Ids and names from the app's Resource class; strings and colours from values/*.xml.
    internal sealed class ResourceTable
    {
        static readonly Dictionary<string, string> kinds = new Dictionary<string, string>
        {
            ["Animation"] = "anim", ["Animator"] = "animator", ["Array"] = "array", ["Attribute"] = "attr", ["Boolean"] = "bool",
            ["Color"] = "color", ["Dimension"] = "dimen", ["Drawable"] = "drawable", ["Id"] = "id", ["Integer"] = "integer",
            ["Layout"] = "layout", ["Mipmap"] = "mipmap", ["Plurals"] = "plurals", ["Raw"] = "raw", ["String"] = "string",
            ["Style"] = "style", ["Xml"] = "xml", ["Menu"] = "menu", ["Font"] = "font"
        };

        readonly Dictionary<string, Dictionary<int, string>> names = new Dictionary<string, Dictionary<int, string>>();
        readonly Dictionary<string, Dictionary<string, int>> ids = new Dictionary<string, Dictionary<string, int>>();
        readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        readonly Dictionary<string, string> colors = new Dictionary<string, string>();
        string dir;

        internal static ResourceTable Load(Assembly app, string resourcesDir)
        {
            var t = new ResourceTable { dir = resourcesDir };
            Type resource = Host.AppTypes.FirstOrDefault(x => x.Name == "Resource" && !x.IsNested);
            if (resource != null)
                foreach (Type nested in resource.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
                {
                    string kind = kinds.TryGetValue(nested.Name, out string k) ? k : nested.Name.ToLowerInvariant();
                    var byId = new Dictionary<int, string>();
                    var byName = new Dictionary<string, int>();
                    foreach (FieldInfo f in nested.GetFields(BindingFlags.Public | BindingFlags.Static))
                    {
                        if (f.FieldType != typeof(int)) continue;
                        int v = (int)f.GetValue(null);
                        byName[f.Name] = v;
                        if (!byId.ContainsKey(v)) byId[v] = f.Name;
                    }
                    t.names[kind] = byId;
                    t.ids[kind] = byName;
                }
            string values = resourcesDir == null ? null : Path.Combine(resourcesDir, "values");
            if (values != null && Directory.Exists(values))
                foreach (string file in Directory.GetFiles(values, "*.xml"))
                    foreach (XElement e in XDocument.Load(file).Root.Elements())
                    {
                        string name = (string)e.Attribute("name");
                        if (name == null) continue;
                        if (e.Name.LocalName == "string") t.strings[name] = Unescape(e.Value);
                        else if (e.Name.LocalName == "color") t.colors[name] = e.Value.Trim();
                    }
            return t;
        }

        // Android's string resource escapes: surrounding quotes, \n, \t, \', \", \@, \\.
        static string Unescape(string s)
        {
            s = s.Trim();
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"') s = s.Substring(1, s.Length - 2);
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char c = s[++i];
                    sb.Append(c == 'n' ? '\n' : c == 't' ? '\t' : c);
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        internal string Name(string kind, int id) => names.TryGetValue(kind, out var m) && m.TryGetValue(id, out string n) ? n : null;

        internal int Id(string kind, string name)
        {
            if (name == null) return 0;
            int slash = name.IndexOf('/');
            if (slash >= 0) { kind = name.Substring(name.IndexOf(':') + 1, slash - name.IndexOf(':') - 1); name = name.Substring(slash + 1); }
            return kind != null && ids.TryGetValue(kind, out var m) && m.TryGetValue(name, out int v) ? v : 0;
        }

        internal string AnyName(int id) => names.Values.Select(m => m.TryGetValue(id, out string n) ? n : null).FirstOrDefault(n => n != null);

        internal string String(int id)
        {
            string name = Name("string", id) ?? throw new Android.Content.Res.Resources.NotFoundException("String resource ID #0x" + id.ToString("x"));
            return strings.TryGetValue(name, out string s) ? s : name;
        }

        internal Android.Graphics.Color Color(int id)
        {
            string name = Name("color", id) ?? throw new Android.Content.Res.Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));
            // Values that do not start with # (such as a reference to another colour) give Black
            // here, unlike Android, which resolves them.
            return colors.TryGetValue(name, out string c) && c.StartsWith("#") ? Android.Graphics.Color.ParseColor(c) : Android.Graphics.Color.Black;
        }

        internal string File(string folder, string name, params string[] extensions)
        {
            if (dir == null || name == null) return null;
            // Qualified folders such as drawable-hdpi are tried in directory order and the first
            // name match wins, unlike Android, which picks the folder that best fits the device
            // configuration.
            foreach (string sub in Directory.Exists(dir) ? Directory.GetDirectories(dir) : new string[0])
            {
                string leaf = Path.GetFileName(sub);
                if (leaf != folder && !leaf.StartsWith(folder + "-")) continue;
                foreach (string f in Directory.GetFiles(sub))
                {
                    string n = Path.GetFileNameWithoutExtension(f);
                    if (n.EndsWith(".9")) n = n.Substring(0, n.Length - 2);
                    if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase) && extensions.Contains(Path.GetExtension(f).ToLowerInvariant())) return f;
                }
            }
            return null;
        }

        internal string LayoutFile(string name) => File("layout", name, ".xml");
        internal string DrawableFile(string name) => File("drawable", name, ".png", ".jpg", ".gif") ?? File("mipmap", name, ".png", ".jpg", ".gif");
    }

    // The attributes of one layout element, as a view's (Context, IAttributeSet) constructor receives them.
    internal sealed class XmlAttributeSet : Java.Lang.Object, IAttributeSet
    {
        internal const string AndroidNs = "http://schemas.android.com/apk/res/android";
        readonly XAttribute[] attrs;
        internal XmlAttributeSet(XElement e) { attrs = e.Attributes().Where(a => !a.IsNamespaceDeclaration).ToArray(); }
        public int AttributeCount => attrs.Length;
        public string GetAttributeName(int index) => attrs[index].Name.LocalName;
        public string GetAttributeValue(int index) => attrs[index].Value;
        public string GetAttributeValue(string ns, string name) => attrs.FirstOrDefault(a => a.Name.LocalName == name && (ns == null || a.Name.NamespaceName == ns))?.Value;
        internal string Android(string name) => GetAttributeValue(AndroidNs, name);
    }

    // Layout inflation: one view per element of layout/NAME.xml.
    internal static class Layouts
    {
        static readonly Dictionary<string, Type> known = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            ["androidx.recyclerview.widget.RecyclerView"] = typeof(AndroidX.RecyclerView.Widget.RecyclerView),
            ["android.support.v7.widget.RecyclerView"] = typeof(AndroidX.RecyclerView.Widget.RecyclerView),
            ["androidx.core.widget.NestedScrollView"] = typeof(AndroidX.Core.Widget.NestedScrollView),
            ["android.support.v4.widget.NestedScrollView"] = typeof(AndroidX.Core.Widget.NestedScrollView),
            ["android.webkit.WebView"] = typeof(Android.Webkit.WebView),
            ["WebView"] = typeof(Android.Webkit.WebView),
            ["View"] = typeof(View),
        };

        internal static View Inflate(Context context, int layoutId, ViewGroup root, bool attachToRoot)
        {
            string name = Host.Res.Name("layout", layoutId)
                ?? throw new Android.Content.Res.Resources.NotFoundException("Resource ID #0x" + layoutId.ToString("x"));
            string file = Host.Res.LayoutFile(name) ?? throw new Android.Content.Res.Resources.NotFoundException("layout/" + name + ".xml not found in " + Host.ResourcesDir);
            XElement top = XDocument.Load(file).Root;
            if (top.Name.LocalName == "merge")
            {
                if (root == null || !attachToRoot) throw new InvalidOperationException("<merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
                foreach (XElement c in top.Elements()) AddChild(context, c, root);
                return root;
            }
            View v = Create(context, top);
            if (root != null)
            {
                ViewGroup.LayoutParams lp = LayoutParamsFor(root, new XmlAttributeSet(top));
                if (attachToRoot) { root.AddView(v, lp); return root; }
                v.LayoutParameters = lp;
            }
            return v;
        }

        static void AddChild(Context context, XElement e, ViewGroup parent)
        {
            if (e.Name.LocalName == "requestFocus") return;
            if (e.Name.LocalName == "include")
            {
                string layout = ((string)e.Attribute("layout"))?.Replace("@layout/", "");
                int id = Host.Res.Id("layout", layout);
                // layout_* attributes on the include tag are not applied here, unlike Android,
                // which lets them override the included root's params; only the id is copied onto
                // the included view.
                View inc = Inflate(context, id, parent, false);
                string incId = new XmlAttributeSet(e).Android("id");
                if (incId != null) inc.Id = ParseId(incId);
                parent.AddView(inc, inc.LayoutParameters);
                return;
            }
            View v = Create(context, e);
            parent.AddView(v, LayoutParamsFor(parent, new XmlAttributeSet(e)));
        }

        static View Create(Context context, XElement e)
        {
            var attrs = new XmlAttributeSet(e);
            string tag = e.Name.LocalName == "view" ? (string)e.Attribute("class") : e.Name.LocalName;
            Type t = ViewType(tag) ?? throw new InvalidOperationException("Error inflating class " + tag);
            ConstructorInfo ctor = t.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(Context), typeof(IAttributeSet) }, null);
            View v;
            try
            {
                if (ctor != null) v = (View)ctor.Invoke(new object[] { context, attrs });
                else
                {
                    ctor = t.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(Context) }, null)
                        ?? throw new InvalidOperationException("Error inflating class " + tag + ": no (Context, IAttributeSet) constructor");
                    v = (View)ctor.Invoke(new object[] { context });
                }
            }
            catch (TargetInvocationException x) { throw new InvalidOperationException("Error inflating class " + tag + ": " + x.InnerException.Message, x.InnerException); }
            if (v is ViewGroup g)
                foreach (XElement c in e.Elements()) AddChild(context, c, g);
            return v;
        }

        static Type ViewType(string tag)
        {
            if (tag == null) return null;
            if (known.TryGetValue(tag, out Type t)) return t;
            if (!tag.Contains("."))
            {
                foreach (string ns in new[] { "Android.Widget.", "Android.Views.", "Android.Webkit." })
                {
                    t = typeof(View).Assembly.GetType(ns + tag);
                    if (t != null) return t;
                }
                return null;
            }
            if (tag.StartsWith("android.", StringComparison.Ordinal))
            {
                t = ViewType(tag.Substring(tag.LastIndexOf('.') + 1));
                if (t != null) return t;
            }
            Type[] app = Host.AppTypes;
            return app.FirstOrDefault(x => x.FullName == tag) ?? app.FirstOrDefault(x => string.Equals(x.FullName, tag, StringComparison.OrdinalIgnoreCase));
        }

        internal static int ParseId(string value)
        {
            if (value == null) return View.NoId;
            string name = value.Substring(value.IndexOf('/') + 1);
            // Framework ids such as @android:id/list give NoId here, unlike Android, which returns
            // the platform's id.
            if (value.StartsWith("@android:")) return View.NoId;
            int id = Host.Res.Id("id", name);
            return id != 0 ? id : View.NoId;
        }

        static int Dimension(string value, int fallback)
        {
            if (value == null) return fallback;
            if (value == "match_parent" || value == "fill_parent") return ViewGroup.LayoutParams.MatchParent;
            if (value == "wrap_content") return ViewGroup.LayoutParams.WrapContent;
            string num = new string(value.TakeWhile(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
            if (!float.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) return fallback;
            // Every unit but px is scaled by Density here, so sp ignores the font scale and in, mm
            // and pt count as dp; "16sp" at Density 2 gives 32. References such as @dimen/x fail
            // to parse and give the fallback, unlike Android, which resolves them.
            return value.EndsWith("px") ? (int)f : (int)Math.Round(f * Host.Density);
        }

        // The parent's kind of layout params, from android:layout_* (width, height, weight, margins, gravity).
        static ViewGroup.LayoutParams LayoutParamsFor(ViewGroup parent, XmlAttributeSet a)
        {
            int w = Dimension(a.Android("layout_width"), ViewGroup.LayoutParams.WrapContent);
            int h = Dimension(a.Android("layout_height"), ViewGroup.LayoutParams.WrapContent);
            ViewGroup.MarginLayoutParams p;
            switch (parent)
            {
                case LinearLayout _:
                    var lp = new LinearLayout.LayoutParams(w, h);
                    if (float.TryParse(a.Android("layout_weight"), NumberStyles.Float, CultureInfo.InvariantCulture, out float weight)) lp.Weight = weight;
                    p = lp; break;
                // RelativeLayout's placement rules (layout_below, layout_alignParent* and the
                // like) and layout_gravity are not read here, unlike Android.
                case RelativeLayout _: p = new RelativeLayout.LayoutParams(w, h); break;
                case FrameLayout _: p = new FrameLayout.LayoutParams(w, h); break;
                case AbsListView _: return new AbsListView.LayoutParams(w, h);
                case AndroidX.RecyclerView.Widget.RecyclerView _: p = new AndroidX.RecyclerView.Widget.RecyclerView.LayoutParams(w, h); break;
                default: p = new ViewGroup.MarginLayoutParams(w, h); break;
            }
            int m = Dimension(a.Android("layout_margin"), 0);
            p.SetMargins(Dimension(a.Android("layout_marginLeft") ?? a.Android("layout_marginStart"), m), Dimension(a.Android("layout_marginTop"), m),
                         Dimension(a.Android("layout_marginRight") ?? a.Android("layout_marginEnd"), m), Dimension(a.Android("layout_marginBottom"), m));
            return p;
        }

        // What View's own constructor reads: id, visibility, enabled, clickable, tag.
        internal static void ApplyView(View v, IAttributeSet attrs)
        {
            if (!(attrs is XmlAttributeSet a)) return;
            string id = a.Android("id");
            if (id != null) v.Id = ParseId(id);
            switch (a.Android("visibility"))
            {
                case "invisible": v.Visibility = ViewStates.Invisible; break;
                case "gone": v.Visibility = ViewStates.Gone; break;
            }
            if (a.Android("enabled") == "false") v.Enabled = false;
            if (a.Android("clickable") == "true") v.Clickable = true;
            if (a.Android("clickable") == "false") v.Clickable = false;
            string tag = a.Android("tag");
            if (tag != null) v.Tag = Host.ResolveText(tag);
        }

        // What TextView's constructor reads: text, hint.
        internal static void ApplyText(TextView v, IAttributeSet attrs)
        {
            if (!(attrs is XmlAttributeSet a)) return;
            string text = a.Android("text");
            if (text != null) v.Text = Host.ResolveText(text);
            string hint = a.Android("hint");
            if (hint != null) v.Hint = Host.ResolveText(hint);
        }

        internal static string Attribute(IAttributeSet attrs, string name) => (attrs as XmlAttributeSet)?.Android(name);
    }

    // The app's AndroidManifest.xml: its components and their intent filters.
    public sealed class AppManifest
    {
        public sealed class Filter
        {
            public List<string> Actions { get; } = new List<string>();
            public List<string> Categories { get; } = new List<string>();
            public List<string> Schemes { get; } = new List<string>();
            public int Priority { get; set; }
        }

        public sealed class Component
        {
            public string Kind { get; internal set; }   // activity, service, receiver
            public string Name { get; internal set; }
            public Type Type { get; internal set; }
            public string LaunchMode { get; internal set; }
            public List<Filter> Filters { get; } = new List<Filter>();
        }

        public string Package { get; private set; }
        public string Label { get; private set; }
        public int VersionCode { get; private set; } = 1;
        public string VersionName { get; private set; } = "1.0";
        public List<Component> Components { get; } = new List<Component>();

        const string MessagingEvent = "com.google.firebase.MESSAGING_EVENT";

        internal static AppManifest Load(string path, Assembly app)
        {
            var m = new AppManifest();
            Type[] types = Host.AppTypes;
            if (path != null && System.IO.File.Exists(path))
            {
                XNamespace android = XmlAttributeSet.AndroidNs;
                XElement root = XDocument.Load(path).Root;
                m.Package = (string)root.Attribute("package");
                if (int.TryParse((string)root.Attribute(android + "versionCode"), out int vc)) m.VersionCode = vc;
                m.VersionName = (string)root.Attribute(android + "versionName") ?? m.VersionName;
                XElement application = root.Element("application");
                m.Label = (string)application?.Attribute(android + "label");
                foreach (XElement e in application?.Elements() ?? Enumerable.Empty<XElement>())
                {
                    string kind = e.Name.LocalName;
                    if (kind != "activity" && kind != "service" && kind != "receiver") continue;
                    string name = (string)e.Attribute(android + "name");
                    if (name != null && name.StartsWith(".")) name = m.Package + name;
                    var c = new Component { Kind = kind, Name = name, Type = FindType(types, name), LaunchMode = (string)e.Attribute(android + "launchMode") };
                    foreach (XElement f in e.Elements("intent-filter"))
                    {
                        var filter = new Filter();
                        int.TryParse((string)f.Attribute(android + "priority"), out int pri);
                        filter.Priority = pri;
                        filter.Actions.AddRange(f.Elements("action").Select(x => (string)x.Attribute(android + "name")));
                        filter.Categories.AddRange(f.Elements("category").Select(x => (string)x.Attribute(android + "name")));
                        filter.Schemes.AddRange(f.Elements("data").Select(x => (string)x.Attribute(android + "scheme")).Where(s => s != null));
                        c.Filters.Add(filter);
                    }
                    m.Components.Add(c);
                }
            }
            // Components declared only by attributes (what Xamarin's build writes into the manifest).
            foreach (Type t in types)
            {
                if (m.Components.Any(c => c.Type == t)) continue;
                string kind = t.GetCustomAttribute<ActivityAttribute>() != null ? "activity"
                    : t.GetCustomAttribute<ServiceAttribute>() != null ? "service"
                    : t.GetCustomAttribute<BroadcastReceiverAttribute>() != null ? "receiver" : null;
                if (kind == null) continue;
                var c = new Component { Kind = kind, Name = t.FullName, Type = t };
                var act = t.GetCustomAttribute<ActivityAttribute>();
                if (act != null)
                {
                    if (act.LaunchMode != Android.Content.PM.LaunchMode.Multiple)
                        c.LaunchMode = char.ToLowerInvariant(act.LaunchMode.ToString()[0]) + act.LaunchMode.ToString().Substring(1);
                    if (act.MainLauncher)
                    {
                        var f = new Filter();
                        f.Actions.Add(Intent.ActionMain); f.Categories.Add(Intent.CategoryLauncher);
                        c.Filters.Add(f);
                    }
                }
                foreach (IntentFilterAttribute ifa in t.GetCustomAttributes<IntentFilterAttribute>())
                {
                    var f = new Filter { Priority = ifa.Priority };
                    f.Actions.AddRange(ifa.Actions ?? new string[0]);
                    f.Categories.AddRange(ifa.Categories ?? new string[0]);
                    if (ifa.DataScheme != null) f.Schemes.Add(ifa.DataScheme);
                    f.Schemes.AddRange(ifa.DataSchemes ?? new string[0]);
                    c.Filters.Add(f);
                }
                m.Components.Add(c);
            }
            return m;
        }

        static Type FindType(Type[] types, string name)
        {
            if (name == null) return null;
            return types.FirstOrDefault(t => t.FullName == name)
                ?? types.FirstOrDefault(t => string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase))
                ?? Single(types.Where(t => t.Name == name.Substring(name.LastIndexOfAny(new[] { '.', '/' }) + 1)
                                           && (typeof(Java.Lang.Object).IsAssignableFrom(t))));
        }

        static Type Single(IEnumerable<Type> ts) { var l = ts.Take(2).ToList(); return l.Count == 1 ? l[0] : null; }

        public Type LauncherActivity => Components.FirstOrDefault(c => c.Kind == "activity" && c.Type != null
            && c.Filters.Any(f => f.Actions.Contains(Intent.ActionMain) && f.Categories.Contains(Intent.CategoryLauncher)))?.Type;

        public Type MessagingService => Components.FirstOrDefault(c => c.Kind == "service" && c.Type != null
            && c.Filters.Any(f => f.Actions.Contains(MessagingEvent)))?.Type;

        static bool Matches(Filter f, Intent i)
        {
            // Unlike Android, an intent without an action never matches here (Android lets it pass
            // when the filter lists at least one action), and the intent's categories are not
            // checked against the filter.
            if (i.Action == null || !f.Actions.Contains(i.Action)) return false;
            if (f.Schemes.Count > 0) return i.Data != null && f.Schemes.Contains(i.Data.Scheme);
            return true;
        }

        IEnumerable<Component> Match(string kind, Intent i)
        {
            if (i.Component?.Type != null) return new[] { new Component { Kind = kind, Type = i.Component.Type } };
            if (i.Component != null) return Components.Where(c => c.Kind == kind && c.Type != null && c.Type.FullName == i.Component.ClassName);
            return Components.Where(c => c.Kind == kind && c.Type != null && c.Filters.Any(f => Matches(f, i)))
                             .OrderByDescending(c => c.Filters.Where(f => Matches(f, i)).Max(f => f.Priority));
        }

        internal Type ResolveActivity(Intent i) => Match("activity", i).FirstOrDefault()?.Type;
        internal Type ResolveService(Intent i) => Match("service", i).FirstOrDefault()?.Type;
        internal List<Type> ResolveReceivers(Intent i) => Match("receiver", i).Select(c => c.Type).ToList();

        internal LaunchMode LaunchModeOf(Type t)
        {
            switch (Components.FirstOrDefault(c => c.Type == t)?.LaunchMode)
            {
                case "singleTop": return Android.Content.PM.LaunchMode.SingleTop;
                case "singleTask": return Android.Content.PM.LaunchMode.SingleTask;
                case "singleInstance": return Android.Content.PM.LaunchMode.SingleInstance;
                default: return Android.Content.PM.LaunchMode.Multiple;
            }
        }
    }

    // The phone's address book: <data>/contacts.json, a list of {"name": "...", "numbers": ["..."], "photo": "..."}.
    // A query runs as SQL over one row per number (the columns ContactsContract names), as the contacts provider does.
    internal static class PhoneContacts
    {
        static readonly object sync = new object();
        static string FilePath => Path.Combine(Host.DataDir, "contacts.json");

        static JsonArray Read()
        {
            lock (sync)
                return System.IO.File.Exists(FilePath) ? (JsonArray)JsonValue.Parse(System.IO.File.ReadAllText(FilePath)) : new JsonArray();
        }

        internal static void Add(string name, string[] numbers)
        {
            lock (sync)
            {
                JsonArray all = Read();
                var c = new JsonObject { ["name"] = name, ["numbers"] = new JsonArray(numbers.Select(n => (JsonValue)n)) };
                all.Add(c);
                System.IO.File.WriteAllText(FilePath, all.ToString());
            }
        }

        internal static ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] args, string sortOrder)
        {
            string path = uri?.Path ?? "";
            if (!path.StartsWith("/data") && !path.StartsWith("/contacts") && !path.StartsWith("/phone_lookup"))
                return null;
            using (var db = new SqliteConnection("Data Source=:memory:"))
            {
                db.Open();
                Exec(db, "CREATE TABLE data (_id INTEGER PRIMARY KEY, contact_id TEXT, display_name TEXT, has_phone_number TEXT, " +
                         "data1 TEXT, photo_uri TEXT, photo_thumb_uri TEXT, mimetype TEXT)");
                JsonArray all = Read();
                int row = 0;
                for (int i = 0; i < all.Count; i++)
                {
                    JsonObject c = (JsonObject)all[i];
                    string id = c.ContainsKey("id") ? Text(c["id"]) : (i + 1).ToString();
                    string photo = c.ContainsKey("photo") ? Text(c["photo"]) : null;
                    JsonArray nums = c.ContainsKey("numbers") ? (JsonArray)c["numbers"] : new JsonArray();
                    foreach (JsonValue n in nums)
                    {
                        // Contacts without numbers get no row here, and /contacts queries also
                        // return one row per number rather than one per contact as in Android.
                        using (var cmd = new SqliteCommand("INSERT INTO data VALUES (@r, @c, @n, @h, @d, @p, @p, 'vnd.android.cursor.item/phone_v2')", db))
                        {
                            cmd.Parameters.AddWithValue("@r", ++row);
                            cmd.Parameters.AddWithValue("@c", id);
                            cmd.Parameters.AddWithValue("@n", c.ContainsKey("name") ? Text(c["name"]) : "");
                            cmd.Parameters.AddWithValue("@h", "1");
                            cmd.Parameters.AddWithValue("@d", Text(n));
                            cmd.Parameters.AddWithValue("@p", (object)photo ?? DBNull.Value);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                var where = new List<string>();
                string last = uri.LastPathSegment;
                if (long.TryParse(last, out long key)) where.Add(path.StartsWith("/contacts") ? "contact_id = '" + key + "'" : "_id = " + key);
                if (!string.IsNullOrEmpty(selection)) where.Add("(" + selection + ")");
                string cols = projection == null || projection.Length == 0 ? "*" : string.Join(", ", projection);
                string sql = "SELECT " + cols + " FROM data" + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "")
                           + (string.IsNullOrEmpty(sortOrder) ? "" : " ORDER BY " + sortOrder);
                using (var cmd = new SqliteCommand(ReplaceArgs(sql), db))
                {
                    for (int i = 0; args != null && i < args.Length; i++) cmd.Parameters.AddWithValue("@a" + i, args[i]);
                    using (var r = cmd.ExecuteReader())
                    {
                        var names = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToArray();
                        var cursor = new MatrixCursor(names);
                        while (r.Read())
                        {
                            var values = new object[r.FieldCount];
                            r.GetValues(values);
                            cursor.AddRowValues(values);
                        }
                        return cursor;
                    }
                }
            }
        }

        static string Text(JsonValue v) => v == null ? null : v.JsonType == JsonType.String ? (string)v : v.ToString();

        // "?" placeholders become named parameters, outside quoted literals.
        static string ReplaceArgs(string sql)
        {
            var sb = new System.Text.StringBuilder();
            bool quoted = false;
            int n = 0;
            foreach (char ch in sql)
            {
                if (ch == '\'') quoted = !quoted;
                if (ch == '?' && !quoted) sb.Append("@a").Append(n++); else sb.Append(ch);
            }
            return sb.ToString();
        }

        static void Exec(SqliteConnection db, string sql) { using (var c = new SqliteCommand(sql, db)) c.ExecuteNonQuery(); }
    }
}
