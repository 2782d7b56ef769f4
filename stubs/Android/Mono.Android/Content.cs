// Stand-in for Android.Content (+ PM, Res), Android.Database, Android.Provider, Android.Preferences, Android.Net:
// contexts, intents, resources, preferences and the phone's contacts. Behaviour worked out from the app's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Database;
using Android.OS;
using Android.Runtime;
using Android.Views;
using AndroidStandIn;

namespace Android.Content
{
    /// <summary>
    /// Imitates Android's contexts, intents, resources, preferences, cursors, URIs and contacts on
    /// top of the Host class. Each context answers from Host's app-wide state. An intent keeps its
    /// extras in a dictionary and copies them into a new Bundle when asked. Shared preferences load
    /// an XML map file into memory once per path and rewrite the whole file on each commit.
    /// ContentResolver queries return a MatrixCursor of rows already read.
    /// </summary>
    [Flags]
    public enum ActivityFlags
    {
        NoHistory = 0x40000000, SingleTop = 0x20000000, NewTask = 0x10000000, ClearTop = 0x04000000,
        ReorderToFront = 0x00020000, NoAnimation = 0x00010000, ClearTask = 0x00008000, ClearWhenTaskReset = 0x00080000,
        ExcludeFromRecents = 0x00800000, BroughtToFront = 0x00400000
    }

    [Flags] public enum Bind { None = 0, AutoCreate = 1 }
    public enum FileCreationMode { Private = 0 }
    public enum DialogButtonType { Positive = -1, Negative = -2, Neutral = -3 }

    public abstract class Context : Java.Lang.Object
    {
        public const string ActivityService = "activity";
        public const string AudioService = "audio";
        public const string ClipboardService = "clipboard";
        public const string ConnectivityService = "connectivity";
        public const string InputMethodService = "input_method";
        public const string LayoutInflaterService = "layout_inflater";
        public const string NotificationService = "notification";
        public const string PowerService = "power";
        public const string SensorService = "sensor";
        public const string TelephonyService = "phone";
        public const string VibratorService = "vibrator";
        public const string WindowService = "window";

        public virtual Context ApplicationContext => Host.AppContext;
        public ApplicationInfo ApplicationInfo => Host.AppInfo;
        public AssetManager Assets => Host.Assets;
        public ContentResolver ContentResolver => Host.ContentResolver;
        public PackageManager PackageManager => Host.PackageManager;
        public string PackageName => Host.PackageName;
        public virtual Resources Resources => Host.Resources;
        public Java.IO.File FilesDir => Host.DataFile("files");
        public Java.IO.File CacheDir => Host.DataFile("cache");
        public Java.IO.File GetExternalFilesDir(string type) => Host.DataFile(type == null ? "external" : System.IO.Path.Combine("external", type));
        public Java.IO.File GetDatabasePath(string name) => new Java.IO.File(System.IO.Path.Combine(Host.DataFile("databases").AbsolutePath, name));

        public string GetString(int resId) => Resources.GetString(resId);
        public string GetString(int resId, params Java.Lang.Object[] formatArgs) => Resources.GetString(resId, formatArgs);

        public Permission CheckSelfPermission(string permission) => Host.CheckPermission(permission);
        public Permission CheckCallingOrSelfPermission(string permission) => Host.CheckPermission(permission);

        public virtual Java.Lang.Object GetSystemService(string name) => Host.GetSystemService(this, name);

        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => SharedPreferences.Open(name);

        public virtual void StartActivity(Intent intent) => Host.StartActivity(this, intent, -1);
        public void StartActivity(Type type) => StartActivity(new Intent(this, type));
        public virtual ComponentName StartService(Intent service) => Host.StartService(service);
        /// <summary>
        /// The same as StartService in this stub, unlike Android, which requires the service to
        /// call StartForeground soon after it starts.
        /// </summary>
        public ComponentName StartForegroundService(Intent service) => Host.StartService(service);
        public bool StopService(Intent service) => Host.StopService(service);
        /// <summary>
        /// The flags are not passed on in this stub, unlike Android, where leaving out AutoCreate
        /// means the service is not created by the bind.
        /// </summary>
        public bool BindService(Intent service, IServiceConnection conn, Bind flags) => Host.BindService(service, conn);
        public void UnbindService(IServiceConnection conn) => Host.UnbindService(conn);
        public void SendBroadcast(Intent intent) => Host.SendBroadcast(intent);
    }

    public class ContextWrapper : Context
    {
        public ContextWrapper(Context @base) { BaseContext = @base; }
        public Context BaseContext { get; }
    }

    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(string pkg, string cls) { PackageName = pkg; ClassName = cls; }
        public ComponentName(Context context, Type type) : this(Host.PackageName, type.FullName) { Type = type; }
        public string PackageName { get; }
        public string ClassName { get; }
        internal Type Type { get; set; }
        public override string ToString() => "ComponentInfo{" + PackageName + "/" + ClassName + "}";
    }

    public interface IServiceConnection : IJavaObject
    {
        void OnServiceConnected(ComponentName name, IBinder service);
        void OnServiceDisconnected(ComponentName name);
    }

    public interface IDialogInterface : IJavaObject
    {
        void Cancel();
        void Dismiss();
    }

    public interface IDialogInterfaceOnClickListener : IJavaObject { void OnClick(IDialogInterface dialog, int which); }
    public interface IDialogInterfaceOnDismissListener : IJavaObject { void OnDismiss(IDialogInterface dialog); }
    public interface IDialogInterfaceOnCancelListener : IJavaObject { void OnCancel(IDialogInterface dialog); }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
        public string Label { get; set; }
        public string Name { get; set; }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    // ---------------------------------------------------------------- Intent
    public class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionCall = "android.intent.action.CALL";
        public const string ActionDial = "android.intent.action.DIAL";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionSendto = "android.intent.action.SENDTO";
        public const string ActionInsert = "android.intent.action.INSERT";
        public const string ActionPick = "android.intent.action.PICK";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ActionBootCompleted = "android.intent.action.BOOT_COMPLETED";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string ExtraEmail = "android.intent.extra.EMAIL";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        readonly Dictionary<string, object> extras = new Dictionary<string, object>();
        internal readonly List<string> categories = new List<string>();

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context packageContext, Type type) { Component = new ComponentName(packageContext, type); }
        public Intent(Context packageContext, Java.Lang.Class cls) : this(packageContext, cls.Type) { }
        public Intent(Intent other)
        {
            Action = other.Action; Data = other.Data; Type = other.Type; Flags = other.Flags; Component = other.Component;
            foreach (var kv in other.extras) extras[kv.Key] = kv.Value;
            categories.AddRange(other.categories);
        }

        public string Action { get; private set; }
        public Android.Net.Uri Data { get; private set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }
        public ComponentName Component { get; private set; }
        public ICollection<string> Categories => categories;
        public string DataString => Data?.ToString();

        public Bundle Extras
        {
            get
            {
                if (extras.Count == 0) return null;
                var b = new Bundle();
                foreach (var kv in extras) b.Put(kv.Key, kv.Value);
                return b;
            }
        }

        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetData(Android.Net.Uri data) { Data = data; Type = null; return this; }
        public Intent SetType(string type) { Type = type; Data = null; return this; }
        public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent AddCategory(string category) { categories.Add(category); return this; }
        public Intent SetComponent(ComponentName component) { Component = component; return this; }
        public Intent SetClass(Context context, Type type) { Component = new ComponentName(context, type); return this; }
        /// <summary>
        /// Ignored in this stub, unlike Android, which uses the package to limit which apps can
        /// receive the intent.
        /// </summary>
        public Intent SetPackage(string package) { return this; }

        public Intent PutExtra(string name, string value) { extras[name] = value; return this; }
        public Intent PutExtra(string name, string[] value) { extras[name] = value; return this; }
        public Intent PutExtra(string name, int value) { extras[name] = value; return this; }
        public Intent PutExtra(string name, long value) { extras[name] = value; return this; }
        public Intent PutExtra(string name, bool value) { extras[name] = value; return this; }
        public Intent PutExtra(string name, Intent value) { extras[name] = value; return this; }
        public Intent PutExtras(Bundle bundle) { foreach (string k in bundle.KeySet()) extras[k] = bundle.Get(k); return this; }

        public bool HasExtra(string name) => extras.ContainsKey(name);
        /// <summary>
        /// For a non-string extra the stub returns its ToString text, unlike Android, which returns
        /// null.
        /// </summary>
        public string GetStringExtra(string name) => extras.TryGetValue(name, out object v) ? v as string ?? v?.ToString() : null;
        public string[] GetStringArrayExtra(string name) => extras.TryGetValue(name, out object v) ? v as string[] : null;
        public int GetIntExtra(string name, int defaultValue) => extras.TryGetValue(name, out object v) && v is int i ? i : defaultValue;
        public long GetLongExtra(string name, long defaultValue) => extras.TryGetValue(name, out object v) && v is long l ? l : defaultValue;
        public bool GetBooleanExtra(string name, bool defaultValue) => extras.TryGetValue(name, out object v) && v is bool b ? b : defaultValue;
        internal object GetExtra(string name) => extras.TryGetValue(name, out object v) ? v : null;
        internal IEnumerable<KeyValuePair<string, object>> AllExtras => extras;

        public static Intent CreateChooser(Intent target, string title)
            => new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);

        public override string ToString()
        {
            var parts = new List<string>();
            if (Action != null) parts.Add("act=" + Action);
            if (Data != null) parts.Add("dat=" + Data);
            if (Type != null) parts.Add("typ=" + Type);
            if (Component != null) parts.Add("cmp=" + Component.ClassName);
            if (Flags != 0) parts.Add("flg=0x" + ((int)Flags).ToString("x"));
            foreach (var kv in extras)
                parts.Add(kv.Key + "=" + (kv.Value is string[] a ? "[" + string.Join(",", a) + "]" : kv.Value));
            return "Intent { " + string.Join(" ", parts) + " }";
        }
    }

    public class IntentFilter : Java.Lang.Object
    {
        public IntentFilter(string action) { Actions.Add(action); }
        public IList<string> Actions { get; } = new List<string>();
        public void AddAction(string action) { Actions.Add(action); }
    }

    // ---------------------------------------------------------------- clipboard
    public class ClipData : Java.Lang.Object
    {
        ClipData(string label, string text) { Label = label; Text = text; }
        public string Label { get; }
        public string Text { get; }
        public static ClipData NewPlainText(string label, string text) => new ClipData(label, text);
        public override string ToString() => Text;
    }

    public class ClipboardManager : Java.Lang.Object
    {
        public ClipData PrimaryClip { get => Host.Clip; set => Host.Clip = value; }
        public bool HasPrimaryClip => Host.Clip != null;
    }

    // ---------------------------------------------------------------- shared preferences
    public interface ISharedPreferences : IJavaObject
    {
        ISharedPreferencesEditor Edit();
        bool Contains(string key);
        int GetInt(string key, int defValue);
        long GetLong(string key, long defValue);
        bool GetBoolean(string key, bool defValue);
        string GetString(string key, string defValue);
    }

    public interface ISharedPreferencesEditor : IJavaObject
    {
        void Apply();
        bool Commit();
        ISharedPreferencesEditor Clear();
        ISharedPreferencesEditor Remove(string key);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutLong(string key, long value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor PutString(string key, string value);
    }

    // One file per name in <data>/shared_prefs/NAME.xml, in Android's own <map> format.
    internal sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
    {
        static readonly Dictionary<string, SharedPreferences> open = new Dictionary<string, SharedPreferences>();
        readonly string path;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal static SharedPreferences Open(string name)
        {
            string path = Path.Combine(Host.DataFile("shared_prefs").AbsolutePath, name + ".xml");
            lock (open)
            {
                if (!open.TryGetValue(path, out SharedPreferences p)) open[path] = p = new SharedPreferences(path);
                return p;
            }
        }

        internal static void ForgetAll() { lock (open) open.Clear(); }

        SharedPreferences(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            foreach (var e in System.Xml.Linq.XDocument.Load(path).Root.Elements())
            {
                string key = (string)e.Attribute("name");
                string v = (string)e.Attribute("value");
                switch (e.Name.LocalName)
                {
                    case "string": values[key] = e.Value; break;
                    case "int": values[key] = int.Parse(v); break;
                    case "long": values[key] = long.Parse(v); break;
                    case "boolean": values[key] = bool.Parse(v); break;
                }
            }
        }

        /// <summary>
        /// A stored value of another type gives the default in this stub, unlike Android, which
        /// throws ClassCastException.
        /// </summary>
        T Get<T>(string key, T def) { lock (values) return values.TryGetValue(key, out object v) && v is T t ? t : def; }
        public bool Contains(string key) { lock (values) return values.ContainsKey(key); }
        public int GetInt(string key, int defValue) => Get(key, defValue);
        public long GetLong(string key, long defValue) => Get(key, defValue);
        public bool GetBoolean(string key, bool defValue) => Get(key, defValue);
        public string GetString(string key, string defValue) => Get(key, defValue);
        public ISharedPreferencesEditor Edit() => new Editor(this);

        void Write()
        {
            var root = new System.Xml.Linq.XElement("map");
            foreach (var kv in values)
            {
                string kind = kv.Value is string ? "string" : kv.Value is int ? "int" : kv.Value is long ? "long" : "boolean";
                var e = new System.Xml.Linq.XElement(kind, new System.Xml.Linq.XAttribute("name", kv.Key));
                if (kv.Value is string s) e.Value = s; else e.SetAttributeValue("value", kv.Value is bool b ? (b ? "true" : "false") : kv.Value.ToString());
                root.Add(e);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            new System.Xml.Linq.XDocument(new System.Xml.Linq.XDeclaration("1.0", "utf-8", "yes"), root).Save(path);
        }

        sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            readonly SharedPreferences prefs;
            readonly Dictionary<string, object> changes = new Dictionary<string, object>();
            bool clear;
            public Editor(SharedPreferences p) { prefs = p; }
            ISharedPreferencesEditor Put(string key, object v) { changes[key] = v; return this; }
            public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
            public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);
            public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
            public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
            public ISharedPreferencesEditor Remove(string key) => Put(key, null);
            public ISharedPreferencesEditor Clear() { clear = true; return this; }
            /// <summary>
            /// Writes to disk at once in this stub, unlike Android, which updates memory at once
            /// and writes the file in the background.
            /// </summary>
            public void Apply() => Commit();
            public bool Commit()
            {
                lock (prefs.values)
                {
                    if (clear) prefs.values.Clear();
                    foreach (var kv in changes)
                        if (kv.Value == null) prefs.values.Remove(kv.Key); else prefs.values[kv.Key] = kv.Value;
                    prefs.Write();
                }
                return true;
            }
        }
    }

    // ---------------------------------------------------------------- content resolver (the phone's contacts)
    public class ContentResolver : Java.Lang.Object
    {
        public ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
            => PhoneContacts.Query(uri, projection, selection, selectionArgs, sortOrder);

        public Stream OpenInputStream(Android.Net.Uri uri) => File.OpenRead(Host.LocalPath(uri));
    }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }
    [Flags] public enum PackageInfoFlags { Activities = 1, MetaData = 128 }
    [Flags] public enum ConfigChanges { Orientation = 128, KeyboardHidden = 32, Keyboard = 16, ScreenSize = 1024, Locale = 4 }
    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }
    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1 }

    public class PackageItemInfo : Java.Lang.Object
    {
        public string Name { get; internal set; }
        public string PackageName { get; internal set; }
        public string LoadLabel(PackageManager pm) => Host.AppLabel;
    }

    public class ApplicationInfo : PackageItemInfo
    {
        public string DataDir => Host.DataDir;
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; internal set; }
        public int VersionCode { get; internal set; }
        public string VersionName { get; internal set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        public class NameNotFoundException : Exception { public NameNotFoundException(string name) : base(name) { } }

        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            if (packageName != Host.PackageName) throw new NameNotFoundException(packageName);
            return new PackageInfo { PackageName = packageName, VersionCode = Host.VersionCode, VersionName = Host.VersionName };
        }

        public Intent GetLaunchIntentForPackage(string packageName)
        {
            if (packageName != Host.PackageName) return null;
            Type t = Host.Manifest.LauncherActivity;
            if (t == null) return null;
            var i = new Intent(Intent.ActionMain);
            i.AddCategory(Intent.CategoryLauncher);
            i.SetComponent(new ComponentName(Host.AppContext, t));
            return i;
        }
    }
}

namespace Android.Content.Res
{
    public enum Orientation { Undefined = 0, Portrait = 1, Landscape = 2 }

    public class AssetManager : Java.Lang.Object
    {
        public Stream Open(string fileName)
        {
            string path = Host.AssetsDir == null ? null : Path.Combine(Host.AssetsDir, fileName);
            if (path == null || !File.Exists(path)) throw new Java.IO.FileNotFoundException(fileName);
            return File.OpenRead(path);
        }
        public string[] List(string path)
        {
            string dir = Host.AssetsDir == null ? null : Path.Combine(Host.AssetsDir, path);
            return dir != null && Directory.Exists(dir) ? Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).ToArray() : new string[0];
        }
    }

    public class ColorStateList : Java.Lang.Object
    {
        ColorStateList(Android.Graphics.Color c) { DefaultColor = c; }
        public Android.Graphics.Color DefaultColor { get; }
        public static ColorStateList ValueOf(Android.Graphics.Color color) => new ColorStateList(color);
    }

    public class Configuration : Java.Lang.Object
    {
        public Java.Util.Locale Locale => Host.Locale;
        public Orientation Orientation => Host.Orientation;
    }

    public class Resources : Java.Lang.Object
    {
        public class NotFoundException : Exception { public NotFoundException(string message) : base(message) { } }

        public Configuration Configuration { get; } = new Configuration();
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();

        public string GetString(int id) => Host.Res.String(id);
        public string GetString(int id, params Java.Lang.Object[] formatArgs)
            => Java.Lang.StringFormat.Format(GetString(id), formatArgs);
        public string GetText(int id) => GetString(id);
        public int GetIdentifier(string name, string defType, string defPackage) => Host.Res.Id(defType, name);
        public string GetResourceEntryName(int resid) => Host.Res.AnyName(resid) ?? throw new NotFoundException("Unable to find resource ID #0x" + resid.ToString("x"));
        public Android.Graphics.Color GetColor(int id) => Host.Res.Color(id);
        public Android.Graphics.Drawables.Drawable GetDrawable(int id)
            => new Android.Graphics.Drawables.BitmapDrawable(this, Android.Graphics.BitmapFactory.DecodeResource(this, id));
        /// <summary>
        /// Always 0 in this stub, unlike Android, which returns the dimension converted to pixels.
        /// </summary>
        public int GetDimensionPixelSize(int id) => 0;
    }
}

namespace Java.Lang
{
    internal static class StringFormat
    {
        // Android format strings (%s, %d, %1$s) with .NET arguments.
        internal static string Format(string format, Java.Lang.Object[] args)
        {
            int next = 0;
            return System.Text.RegularExpressions.Regex.Replace(format, @"%(?:(\d+)\$)?([sdf%])", m =>
            {
                if (m.Groups[2].Value == "%") return "%";
                int i = m.Groups[1].Success ? int.Parse(m.Groups[1].Value) - 1 : next++;
                return i < args.Length ? args[i]?.ToString() : m.Value;
            });
        }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        /// <summary>
        /// Turns the path into a full path at once, so Path and AbsolutePath give the same text. In
        /// Java, Path keeps the path as it was given.
        /// </summary>
        public File(string path) { AbsolutePath = System.IO.Path.GetFullPath(path); }
        public File(File parent, string child) : this(System.IO.Path.Combine(parent.AbsolutePath, child)) { }
        public string AbsolutePath { get; }
        public string Path => AbsolutePath;
        public string Name => System.IO.Path.GetFileName(AbsolutePath);
        public bool Exists() => System.IO.File.Exists(AbsolutePath) || Directory.Exists(AbsolutePath);
        /// <summary>
        /// Always true in this stub, unlike Java, which returns false when the directory already
        /// exists or cannot be made.
        /// </summary>
        public bool Mkdirs() { Directory.CreateDirectory(AbsolutePath); return true; }
        public override string ToString() => AbsolutePath;
    }

    public class IOException : System.IO.IOException { public IOException(string message) : base(message) { } }
    public class FileNotFoundException : IOException { public FileNotFoundException(string message) : base(message) { } }
}

namespace Android.Database
{
    public interface ICursor : IJavaObject
    {
        int Count { get; }
        int ColumnCount { get; }
        int Position { get; }
        void Close();
        int GetColumnIndex(string columnName);
        string GetColumnName(int columnIndex);
        string GetString(int columnIndex);
        int GetInt(int columnIndex);
        long GetLong(int columnIndex);
        bool MoveToFirst();
        bool MoveToNext();
        bool MoveToPosition(int position);
    }

    public abstract class DataSetObserver : Java.Lang.Object
    {
        public virtual void OnChanged() { }
        public virtual void OnInvalidated() { }
    }

    // Rows already read; what ContentResolver.Query hands back.
    public class MatrixCursor : Java.Lang.Object, ICursor
    {
        readonly string[] columns;
        readonly List<object[]> rows = new List<object[]>();
        int pos = -1;

        public MatrixCursor(string[] columnNames) { columns = columnNames; }
        public void AddRow(Java.Lang.Object[] columnValues) => rows.Add(columnValues.Select(v => (object)v?.ToString()).ToArray());
        internal void AddRowValues(object[] values) => rows.Add(values);

        public int Count => rows.Count;
        public int ColumnCount => columns.Length;
        public int Position => pos;
        public void Close() { }
        public int GetColumnIndex(string columnName) => Array.IndexOf(columns, columnName);
        public string GetColumnName(int columnIndex) => columns[columnIndex];
        object Cell(int i)
        {
            // Throws IndexOutOfRangeException in this stub, with the message Android uses, where
            // Android throws CursorIndexOutOfBoundsException.
            if (pos < 0 || pos >= rows.Count) throw new IndexOutOfRangeException("Index " + pos + " requested, with a size of " + rows.Count);
            return rows[pos][i];
        }
        public string GetString(int columnIndex) { object v = Cell(columnIndex); return v == null || v is DBNull ? null : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture); }
        public int GetInt(int columnIndex) { object v = Cell(columnIndex); return v == null || v is DBNull ? 0 : Convert.ToInt32(v); }
        public long GetLong(int columnIndex) { object v = Cell(columnIndex); return v == null || v is DBNull ? 0 : Convert.ToInt64(v); }
        public bool MoveToPosition(int position) { pos = Math.Max(-1, Math.Min(position, rows.Count)); return pos >= 0 && pos < rows.Count; }
        public bool MoveToFirst() => MoveToPosition(0);
        public bool MoveToNext() => MoveToPosition(pos + 1);
    }
}

namespace Android.Database.Sqlite { internal static class NamespaceMarker { } }

namespace Android.Preferences
{
    public static class PreferenceManager
    {
        public static ISharedPreferences GetDefaultSharedPreferences(Context context)
            => Android.Content.SharedPreferences.Open(Host.PackageName + "_preferences");
    }
}

namespace Android.Provider
{
    public static class ContactsContract
    {
        public const string Authority = "com.android.contacts";

        public static class Contacts
        {
            public const string ContentType = "vnd.android.cursor.dir/contact";
            public static Android.Net.Uri ContentUri => Android.Net.Uri.Parse("content://com.android.contacts/contacts");
        }

        public static class Data
        {
            public static class InterfaceConsts
            {
                public const string Id = "_id";
                public const string ContactId = "contact_id";
                public const string Data1 = "data1";
                public const string DisplayName = "display_name";
                public const string Mimetype = "mimetype";
            }
        }

        public static class CommonDataKinds
        {
            public static class Phone
            {
                public const string ContentItemType = "vnd.android.cursor.item/phone_v2";
                public static Android.Net.Uri ContentUri => Android.Net.Uri.Parse("content://com.android.contacts/data/phones");
                public const string Number = "data1";

                public static class InterfaceConsts
                {
                    public const string Id = "_id";
                    public const string ContactId = "contact_id";
                    public const string Data1 = "data1";
                    public const string DisplayName = "display_name";
                    public const string HasPhoneNumber = "has_phone_number";
                    public const string PhotoUri = "photo_uri";
                    public const string PhotoThumbnailUri = "photo_thumb_uri";
                }
            }
        }

        public static class Intents
        {
            public static class Insert
            {
                public const string Name = "name";
                public const string Phone = "phone";
                public const string Email = "email";
            }
        }
    }

    public static class MediaStore
    {
        public static class Images
        {
            public static class Media
            {
                public static Android.Graphics.Bitmap GetBitmap(ContentResolver cr, Android.Net.Uri url)
                    => Android.Graphics.BitmapFactory.DecodeFile(Host.LocalPath(url)) ?? throw new Java.IO.FileNotFoundException(url?.ToString());
            }
        }
    }

    public static class Settings
    {
        public const string ActionManageOverlayPermission = "android.settings.action.MANAGE_OVERLAY_PERMISSION";
        public const string ActionApplicationDetailsSettings = "android.settings.APPLICATION_DETAILS_SETTINGS";

        public static bool CanDrawOverlays(Context context) => Host.CanDrawOverlays;

        public static class System
        {
            public const string VibrateWhenRinging = "vibrate_when_ringing";
            public static int GetInt(ContentResolver cr, string name, int def) => Host.SystemSettings.TryGetValue(name, out int v) ? v : def;
        }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string text;
        Uri(string text) { this.text = text; }

        public static Uri Parse(string uriString) => new Uri(uriString);
        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath);

        public string Scheme { get { int i = text.IndexOf(':'); return i > 0 && text.IndexOf('/') is int s && (s < 0 || s > i) ? text.Substring(0, i) : null; } }
        public string SchemeSpecificPart
        {
            get
            {
                string s = Scheme == null ? text : text.Substring(Scheme.Length + 1);
                int hash = s.IndexOf('#');
                return global::System.Uri.UnescapeDataString(hash >= 0 ? s.Substring(0, hash) : s);
            }
        }
        public string Path
        {
            get
            {
                string s = SchemeSpecificPart;
                if (s.StartsWith("//")) { int i = s.IndexOf('/', 2); s = i < 0 ? "" : s.Substring(i); }
                int q = s.IndexOf('?');
                return q >= 0 ? s.Substring(0, q) : s;
            }
        }
        public string LastPathSegment => Path.TrimEnd('/').Split('/').LastOrDefault();
        public override string ToString() => text;
        public override bool Equals(object obj) => obj is Uri u && u.text == text;
        public override int GetHashCode() => text.GetHashCode();
    }

    public class NetworkInfo : Java.Lang.Object
    {
        public bool IsConnected => Host.NetworkConnected;
        public bool IsAvailable => Host.NetworkConnected;
        /// <summary>
        /// Always "WIFI" in this stub, unlike Android, which names the actual network type.
        /// </summary>
        public string TypeName => "WIFI";
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        public NetworkInfo ActiveNetworkInfo => Host.NetworkConnected ? new NetworkInfo() : null;
    }
}

namespace Android.Net.Wifi { internal static class NamespaceMarker { } }
