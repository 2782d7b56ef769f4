// Stand-in for Android.App and AndroidX.Core.App/Content: activities, services, dialogs, notifications,
// the manifest attributes. The lifecycle is driven by AndroidStandIn.Host. Behaviour worked out from the app's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidStandIn;

namespace Android.App
{
    /// <summary>
    /// Imitates Android's activities, services, dialogs and notifications on top of the Host class.
    /// Host runs the internal Do methods to drive each activity's lifecycle, and they record the
    /// reached state. Dialogs register with Host when shown and unregister when dismissed.
    /// Notifications, permissions and pending intents pass their work straight to Host. AlertDialog
    /// adds PressButton and PressItem so a caller can act as the user.
    /// </summary>
    public enum Result { Canceled = 0, Ok = -1, FirstUser = 1 }
    public enum StartCommandResult { StickyCompatibility = 0, Sticky = 1, NotSticky = 2, RedeliverIntent = 3 }
    [Flags] public enum StartCommandFlags { Redelivery = 1, Retry = 2 }
    public enum NotificationImportance { None = 0, Min = 1, Low = 2, Default = 3, High = 4, Max = 5 }
    [Flags] public enum PendingIntentFlags { OneShot = 1073741824, NoCreate = 536870912, CancelCurrent = 268435456, UpdateCurrent = 134217728, Immutable = 67108864 }

    // ---------------------------------------------------------------- Application
    public class Application : ContextWrapper
    {
        public Application() : base(null) { }
        public static Context Context => Host.AppContext;
        public virtual void OnCreate() { }
    }

    // ---------------------------------------------------------------- Activity
    public class Activity : ContextThemeWrapper
    {
        internal enum State { New, Created, Started, Resumed, Paused, Stopped, Destroyed }
        internal State state = State.New;
        internal Activity caller;
        internal int requestCode = -1;
        internal Result resultCode = Result.Canceled;
        internal Intent resultData;
        Window window;

        public Activity() { }

        public Intent Intent { get; set; }
        public Window Window => window ?? (window = new Window(this));
        public IWindowManager WindowManager => Host.WindowManager;
        public LayoutInflater LayoutInflater => new LayoutInflater(this);
        /// <summary>
        /// Always null in this stub, unlike Android, which returns the view that holds focus in the
        /// activity's window.
        /// </summary>
        public View CurrentFocus => null;
        public Android.Media.Stream VolumeControlStream { get; set; }
        public bool IsFinishing { get; internal set; }
        public bool IsDestroyed => state == State.Destroyed;
        public Activity Parent => null;
        public ComponentName ComponentName => new ComponentName(this, GetType());
        internal bool IsResumed => state == State.Resumed;

        public void SetIntent(Intent newIntent) { Intent = newIntent; }

        public virtual void SetContentView(int layoutResID)
        {
            var decor = (ViewGroup)Window.DecorView;
            decor.RemoveAllViews();
            Layouts.Inflate(this, layoutResID, decor, true);
        }

        public virtual void SetContentView(View view)
        {
            var decor = (ViewGroup)Window.DecorView;
            decor.RemoveAllViews();
            decor.AddView(view, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
        }

        public View FindViewById(int id) => Window.DecorView.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => Window.DecorView.FindViewById<T>(id);

        /// <summary>
        /// Always true in this stub and never throws, unlike Android, which reports whether the
        /// feature is supported and throws if content has already been set.
        /// </summary>
        public bool RequestWindowFeature(WindowFeatures featureId) => true;
        public void RunOnUiThread(Action action) => Host.RunOnUiThread(action);

        public void StartActivityForResult(Intent intent, int requestCode) => Host.StartActivity(this, intent, requestCode);
        public void StartActivityForResult(Type activityType, int requestCode) => StartActivityForResult(new Intent(this, activityType), requestCode);

        public void SetResult(Result resultCode) { this.resultCode = resultCode; resultData = null; }
        public void SetResult(Result resultCode, Intent data) { this.resultCode = resultCode; resultData = data; }
        public virtual void Finish() => Host.FinishActivity(this);
        public void FinishAffinity() { foreach (Activity a in Host.Activities.ToArray()) a.Finish(); }
        public virtual bool MoveTaskToBack(bool nonRoot) => Host.MoveTaskToBack();
        public void RequestPermissions(string[] permissions, int requestCode) => Host.RequestPermissions(this, permissions, requestCode);
        /// <summary>
        /// Always false in this stub, unlike Android, where the answer depends on whether the user
        /// has denied the permission before.
        /// </summary>
        public bool ShouldShowRequestPermissionRationale(string permission) => false;

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnRestart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPostResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }
        public virtual void OnConfigurationChanged(Configuration newConfig) { }
        public virtual void OnBackPressed() { Finish(); }
        public virtual bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back) { OnBackPressed(); return true; }
            return false;
        }

        // Called by the host in the order Android calls them.
        internal void DoCreate(Bundle b) { OnCreate(b); state = State.Created; }
        internal void DoStart() { OnStart(); state = State.Started; }
        internal void DoRestart() { OnRestart(); }
        internal void DoResume() { OnResume(); OnPostResume(); state = State.Resumed; Window.DecorView.DispatchAttached(true); }
        internal void DoPause() { OnPause(); state = State.Paused; }
        internal void DoStop() { OnStop(); state = State.Stopped; }
        internal void DoDestroy() { OnDestroy(); state = State.Destroyed; Window.DecorView.DispatchAttached(false); }
        internal void DoNewIntent(Intent i) => OnNewIntent(i);
        internal void DoActivityResult(int code, Result result, Intent data) => OnActivityResult(code, result, data);
        internal void DoConfigurationChanged(Configuration c) => OnConfigurationChanged(c);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Name { get; set; }
        public bool MainLauncher { get; set; }
        public bool Exported { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
        public bool Exported { get; set; }
        public bool Enabled { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string[] DataSchemes { get; set; }
        public int Priority { get; set; }
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
    }

    public class ActivityManager : Java.Lang.Object
    {
        /// <summary>
        /// Leaves outInfo untouched in this stub, unlike Android, which fills it in. The stub's
        /// MemoryInfo instead carries fixed values: 1 &lt;&lt; 30 bytes available, 2 &lt;&lt; 30
        /// total, a 128 &lt;&lt; 20 byte threshold and no low-memory flag.
        /// </summary>
        public void GetMemoryInfo(MemoryInfo outInfo) { }

        public class MemoryInfo : Java.Lang.Object
        {
            public long AvailMem { get; } = 1L << 30;
            public long TotalMem { get; } = 2L << 30;
            public bool LowMemory { get; } = false;
            public long Threshold { get; } = 128L << 20;
        }
    }

    public class TaskStackBuilder : Java.Lang.Object
    {
        TaskStackBuilder() { }
    }

    // ---------------------------------------------------------------- Service
    public abstract class Service : ContextWrapper
    {
        internal int lastStartId;
        internal int foregroundId = -1;

        protected Service() : base(null) { }

        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public virtual IBinder OnBind(Intent intent) => null;
        public virtual bool OnUnbind(Intent intent) => false;
        public virtual void OnDestroy() { }

        public void StopSelf() => Host.StopService(GetType());
        public void StopSelf(int startId) { if (startId == lastStartId) StopSelf(); }
        public bool StopSelfResult(int startId) { if (startId != lastStartId) return false; StopSelf(); return true; }

        public void StartForeground(int id, Notification notification)
        {
            foregroundId = id;
            Host.PostNotification(null, id, notification);
        }

        public void StopForeground(bool removeNotification)
        {
            if (removeNotification && foregroundId >= 0) Host.CancelNotification(null, foregroundId);
            foregroundId = -1;
        }
    }

    // ---------------------------------------------------------------- dialogs
    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        Window window;
        IDialogInterfaceOnDismissListener dismissListener;
        IDialogInterfaceOnCancelListener cancelListener;

        public Dialog(Context context) { Context = context; }
        /// <summary>
        /// The theme is ignored in this stub, unlike Android, which styles the dialog with it.
        /// </summary>
        public Dialog(Context context, int themeResId) : this(context) { }

        public Context Context { get; }
        public Window Window => window ?? (window = new Window(Context));
        public bool IsShowing { get; private set; }
        public bool Cancelable { get; private set; } = true;
        public string Title { get; protected set; }

        public event EventHandler DismissEvent;
        public event EventHandler CancelEvent;
        public event EventHandler ShowEvent;

        public virtual void SetTitle(string title) { Title = title; }
        public void SetTitle(int titleId) { SetTitle(Context.GetString(titleId)); }
        public void SetCancelable(bool flag) { Cancelable = flag; }
        /// <summary>
        /// Ignored in this stub, unlike Android, where it decides whether a touch outside the
        /// dialog cancels it.
        /// </summary>
        public void SetCanceledOnTouchOutside(bool cancel) { }
        public void SetOnDismissListener(IDialogInterfaceOnDismissListener listener) { dismissListener = listener; }
        public void SetOnCancelListener(IDialogInterfaceOnCancelListener listener) { cancelListener = listener; }

        public void SetContentView(View view)
        {
            var decor = (ViewGroup)Window.DecorView;
            decor.RemoveAllViews();
            if (view != null) decor.AddView(view);
        }

        public void SetContentView(int layoutResID)
        {
            var decor = (ViewGroup)Window.DecorView;
            decor.RemoveAllViews();
            Layouts.Inflate(Context, layoutResID, decor, true);
        }

        public View FindViewById(int id) => Window.DecorView.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => Window.DecorView.FindViewById<T>(id);

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        bool created;

        public virtual void Show()
        {
            if (IsShowing) return;
            if (!created) { created = true; OnCreate(null); }
            IsShowing = true;
            Host.ShowDialog(this);
            Window.DecorView.DispatchAttached(true);
            ShowEvent?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Does nothing in this stub, unlike Android, which hides the dialog's window while it
        /// stays showing.
        /// </summary>
        public void Hide() { }

        public virtual void Dismiss()
        {
            if (!IsShowing) return;
            IsShowing = false;
            Host.RemoveDialog(this);
            Window.DecorView.DispatchAttached(false);
            DismissEvent?.Invoke(this, EventArgs.Empty);
            dismissListener?.OnDismiss(this);
        }

        public virtual void Cancel()
        {
            CancelEvent?.Invoke(this, EventArgs.Empty);
            cancelListener?.OnCancel(this);
            Dismiss();
        }
    }

    public class AlertDialog : Dialog
    {
        internal sealed class ButtonInfo
        {
            public string Text;
            public EventHandler<DialogClickEventArgs> Handler;
            public IDialogInterfaceOnClickListener Listener;
        }

        internal readonly Dictionary<int, ButtonInfo> buttons = new Dictionary<int, ButtonInfo>();
        internal string[] items;
        internal EventHandler<DialogClickEventArgs> itemHandler;
        internal IDialogInterfaceOnClickListener itemListener;
        View view;

        protected AlertDialog(Context context) : base(context) { }
        protected AlertDialog(Context context, int themeResId) : base(context) { }

        // What the host's screen shows of an alert dialog.
        public string Message { get; private set; }
        public IReadOnlyList<string> Items => items ?? new string[0];
        public View View => view;
        public string ButtonText(int which) => buttons.TryGetValue(which, out ButtonInfo b) ? b.Text : null;
        /// <summary>
        /// Exists only in this stub. Sorting on the negated key lists Positive (-1) first, then
        /// Negative (-2), then Neutral (-3).
        /// </summary>
        public IEnumerable<KeyValuePair<int, string>> Buttons => buttons.OrderBy(b => -b.Key).Select(b => new KeyValuePair<int, string>(b.Key, b.Value.Text));

        public void SetMessage(string message) { Message = message; }
        public void SetView(View view)
        {
            this.view = view;
            SetContentView(view);
        }

        public void SetButton(int whichButton, string text, EventHandler<DialogClickEventArgs> handler)
            => buttons[whichButton] = new ButtonInfo { Text = text, Handler = handler };
        public void SetButton(string text, EventHandler<DialogClickEventArgs> handler) => SetButton((int)DialogButtonType.Positive, text, handler);
        public void SetButton2(string text, EventHandler<DialogClickEventArgs> handler) => SetButton((int)DialogButtonType.Negative, text, handler);
        public void SetButton3(string text, EventHandler<DialogClickEventArgs> handler) => SetButton((int)DialogButtonType.Neutral, text, handler);

        // The user presses a button (DialogButtonType value): its handler runs, then the dialog goes.
        public void PressButton(int which)
        {
            if (buttons.TryGetValue(which, out ButtonInfo b))
            {
                b.Handler?.Invoke(this, new DialogClickEventArgs(which));
                b.Listener?.OnClick(this, which);
            }
            Dismiss();
        }

        // The user picks item N of the list.
        public void PressItem(int index)
        {
            itemHandler?.Invoke(this, new DialogClickEventArgs(index));
            itemListener?.OnClick(this, index);
            Dismiss();
        }

        public class Builder : Java.Lang.Object
        {
            readonly Context context;
            string title, message;
            View view;
            int viewLayout;
            string[] items;
            EventHandler<DialogClickEventArgs> itemHandler;
            IDialogInterfaceOnClickListener itemListener;
            readonly Dictionary<int, ButtonInfo> buttons = new Dictionary<int, ButtonInfo>();
            IDialogInterfaceOnDismissListener dismissListener;
            bool cancelable = true;

            public Builder(Context context) { this.context = context; }
            public Builder(Context context, int themeResId) : this(context) { }
            public Context Context => context;

            public Builder SetTitle(string title) { this.title = title; return this; }
            public Builder SetTitle(int titleId) { title = context.GetString(titleId); return this; }
            public Builder SetMessage(string message) { this.message = message; return this; }
            public Builder SetMessage(int messageId) { message = context.GetString(messageId); return this; }
            public Builder SetView(View view) { this.view = view; viewLayout = 0; return this; }
            public Builder SetView(int layoutResId) { viewLayout = layoutResId; view = null; return this; }
            public Builder SetCancelable(bool cancelable) { this.cancelable = cancelable; return this; }
            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler) { this.items = items; itemHandler = handler; return this; }
            public Builder SetItems(string[] items, IDialogInterfaceOnClickListener listener) { this.items = items; itemListener = listener; return this; }
            public Builder SetOnDismissListener(IDialogInterfaceOnDismissListener listener) { dismissListener = listener; return this; }

            Builder Button(DialogButtonType which, string text, EventHandler<DialogClickEventArgs> h, IDialogInterfaceOnClickListener l)
            {
                buttons[(int)which] = new ButtonInfo { Text = text, Handler = h, Listener = l };
                return this;
            }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Positive, text, handler, null);
            public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Positive, context.GetString(textId), handler, null);
            public Builder SetPositiveButton(string text, IDialogInterfaceOnClickListener listener) => Button(DialogButtonType.Positive, text, null, listener);
            public Builder SetPositiveButton(int textId, IDialogInterfaceOnClickListener listener) => Button(DialogButtonType.Positive, context.GetString(textId), null, listener);
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Negative, text, handler, null);
            public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Negative, context.GetString(textId), handler, null);
            public Builder SetNegativeButton(string text, IDialogInterfaceOnClickListener listener) => Button(DialogButtonType.Negative, text, null, listener);
            public Builder SetNegativeButton(int textId, IDialogInterfaceOnClickListener listener) => Button(DialogButtonType.Negative, context.GetString(textId), null, listener);
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Neutral, text, handler, null);
            public Builder SetNeutralButton(int textId, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Neutral, context.GetString(textId), handler, null);

            public AlertDialog Create()
            {
                var d = new AlertDialog(context);
                d.SetTitle(title);
                d.SetMessage(message);
                if (viewLayout != 0) d.SetView(Layouts.Inflate(context, viewLayout, null, false));
                else if (view != null) d.SetView(view);
                d.items = items;
                d.itemHandler = itemHandler;
                d.itemListener = itemListener;
                foreach (var b in buttons) d.buttons[b.Key] = b.Value;
                d.SetCancelable(cancelable);
                if (dismissListener != null) d.SetOnDismissListener(dismissListener);
                return d;
            }

            public AlertDialog Show()
            {
                AlertDialog d = Create();
                d.Show();
                return d;
            }
        }
    }

    public class DatePickerDialog : AlertDialog
    {
        int year, month, day;
        readonly EventHandler<DateSetEventArgs> callBack;

        public DatePickerDialog(Context context, EventHandler<DateSetEventArgs> callBack, int year, int monthOfYear, int dayOfMonth) : base(context)
        {
            this.callBack = callBack; this.year = year; month = monthOfYear; day = dayOfMonth;
            // The stub's button labels are the fixed English words "OK" and "Cancel", unlike
            // Android, which uses the system's localized strings.
            SetButton((int)DialogButtonType.Positive, "OK", (s, e) => callBack?.Invoke(this, new DateSetEventArgs(this.year, month, day)));
            SetButton((int)DialogButtonType.Negative, "Cancel", null);
        }

        // The user picks a date (month 0-11, as Android counts) and presses OK.
        public void UpdateDate(int year, int month, int dayOfMonth) { this.year = year; this.month = month; day = dayOfMonth; }

        public class DateSetEventArgs : EventArgs
        {
            public DateSetEventArgs(int year, int monthOfYear, int dayOfMonth) { Year = year; MonthOfYear = monthOfYear; DayOfMonth = dayOfMonth; }
            public int Year { get; }
            public int MonthOfYear { get; }
            public int DayOfMonth { get; }
            public DateTime Date => new DateTime(Year, MonthOfYear + 1, DayOfMonth);
        }
    }

    public class TimePickerDialog : AlertDialog
    {
        int hour, minute;

        /// <summary>
        /// The stub ignores is24HourView, unlike Android, which uses it to pick the clock format.
        /// </summary>
        public TimePickerDialog(Context context, EventHandler<TimeSetEventArgs> callBack, int hourOfDay, int minute, bool is24HourView) : base(context)
        {
            hour = hourOfDay; this.minute = minute;
            SetButton((int)DialogButtonType.Positive, "OK", (s, e) => callBack?.Invoke(this, new TimeSetEventArgs(hour, this.minute)));
            SetButton((int)DialogButtonType.Negative, "Cancel", null);
        }

        public void UpdateTime(int hourOfDay, int minuteOfHour) { hour = hourOfDay; minute = minuteOfHour; }

        public class TimeSetEventArgs : EventArgs
        {
            public TimeSetEventArgs(int hourOfDay, int minute) { HourOfDay = hourOfDay; Minute = minute; }
            public int HourOfDay { get; }
            public int Minute { get; }
        }
    }

    // ---------------------------------------------------------------- notifications
    public class Notification : Java.Lang.Object
    {
        public string ChannelId { get; internal set; }
        public string Title { get; internal set; }
        public string Text { get; internal set; }
        public int SmallIcon { get; internal set; }
        public Bitmap LargeIcon { get; internal set; }
        public PendingIntent ContentIntent { get; internal set; }
        public bool AutoCancel { get; internal set; }
        public bool Ongoing { get; internal set; }
        public int Priority { get; internal set; }
        public Android.Net.Uri Sound { get; internal set; }
        public IList<Action> Actions { get; } = new List<Action>();
        public long When { get; internal set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        public class Action : Java.Lang.Object
        {
            public Action(int icon, string title, PendingIntent intent) { Icon = icon; Title = title; ActionIntent = intent; }
            public int Icon { get; }
            public string Title { get; }
            public PendingIntent ActionIntent { get; }
        }
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; Importance = importance; }
        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public string Description { get; set; }
        public string Group { get; set; }
        public Android.Net.Uri Sound { get; private set; }
        public void SetSound(Android.Net.Uri sound, Android.Media.AudioAttributes audioAttributes) { Sound = sound; }
        /// <summary>
        /// Ignored in this stub, unlike Android, where it turns vibration on or off for the
        /// channel.
        /// </summary>
        public void EnableVibration(bool vibration) { }
    }

    public class NotificationChannelGroup : Java.Lang.Object
    {
        public NotificationChannelGroup(string id, string name) { Id = id; Name = name; }
        public string Id { get; }
        public string Name { get; }
    }

    public class NotificationManager : Java.Lang.Object
    {
        public void Notify(int id, Notification notification) => Host.PostNotification(null, id, notification);
        public void Notify(string tag, int id, Notification notification) => Host.PostNotification(tag, id, notification);
        public void Cancel(int id) => Host.CancelNotification(null, id);
        public void Cancel(string tag, int id) => Host.CancelNotification(tag, id);
        public void CancelAll() => Host.CancelAllNotifications();
        public void CreateNotificationChannel(NotificationChannel channel) { lock (Host.NotificationChannels) Host.NotificationChannels[channel.Id] = channel; }
        /// <summary>
        /// Ignored in this stub, unlike Android, which registers the group.
        /// </summary>
        public void CreateNotificationChannelGroup(NotificationChannelGroup group) { }
        public NotificationChannel GetNotificationChannel(string channelId)
        {
            lock (Host.NotificationChannels) return Host.NotificationChannels.TryGetValue(channelId, out NotificationChannel c) ? c : null;
        }
    }

    public class PendingIntent : Java.Lang.Object
    {
        PendingIntent(Intent intent, int requestCode) { Intent = intent; RequestCode = requestCode; }
        public Intent Intent { get; }
        public int RequestCode { get; }

        /// <summary>
        /// The stub ignores flags and builds a new PendingIntent on each call, unlike Android.
        /// There, a matching intent and request code share one token, and NoCreate can return null.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, [GeneratedEnum] PendingIntentFlags flags)
            => new PendingIntent(new Intent(intent), requestCode);

        // What the system does when the user taps the notification or its action: start the activity.
        public void Send() => Host.StartActivityFromOutside(new Intent(Intent).AddFlags(ActivityFlags.NewTask));
    }
}

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) => Host.RequestPermissions(activity, permissions, requestCode);
        public static bool ShouldShowRequestPermissionRationale(Activity activity, string permission) => false;
    }

    public static class NotificationCompat
    {
        public const int PriorityDefault = 0;
        public const int PriorityLow = -1;
        public const int PriorityMin = -2;
        public const int PriorityHigh = 1;
        public const int PriorityMax = 2;

        public class Builder : Java.Lang.Object
        {
            readonly Notification n = new Notification();

            public Builder(Context context, string channelId) { n.ChannelId = channelId; }

            public Builder SetContentTitle(string title) { n.Title = title; return this; }
            public Builder SetContentText(string text) { n.Text = text; return this; }
            public Builder SetSmallIcon(int icon) { n.SmallIcon = icon; return this; }
            public Builder SetLargeIcon(Bitmap icon) { n.LargeIcon = icon; return this; }
            public Builder SetContentIntent(PendingIntent intent) { n.ContentIntent = intent; return this; }
            public Builder SetAutoCancel(bool autoCancel) { n.AutoCancel = autoCancel; return this; }
            public Builder SetOngoing(bool ongoing) { n.Ongoing = ongoing; return this; }
            public Builder SetPriority(int pri) { n.Priority = pri; return this; }
            public Builder SetSound(Android.Net.Uri sound) { n.Sound = sound; return this; }
            public Builder AddAction(int icon, string title, PendingIntent intent) { n.Actions.Add(new Notification.Action(icon, title, intent)); return this; }

            public Notification Build()
            {
                var copy = new Notification
                {
                    ChannelId = n.ChannelId, Title = n.Title, Text = n.Text, SmallIcon = n.SmallIcon, LargeIcon = n.LargeIcon,
                    ContentIntent = n.ContentIntent, AutoCancel = n.AutoCancel, Ongoing = n.Ongoing, Priority = n.Priority, Sound = n.Sound
                };
                foreach (var a in n.Actions) copy.Actions.Add(a);
                return copy;
            }
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission) => Host.CheckPermission(permission);
        public static Color GetColor(Context context, int id) => context.Resources.GetColor(id);
    }
}
