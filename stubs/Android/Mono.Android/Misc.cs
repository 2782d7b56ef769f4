// Stand-in for Android.OS, Android.Telephony, Android (Manifest, Resource), Firebase and Android.Gms parts the app uses.
// Plain state; the device program drives push messages through AndroidStandIn.Host. Worked out from the app's calls.
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Content;
using Android.Runtime;
using AndroidStandIn;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string CallPhone = "android.permission.CALL_PHONE";
            public const string ReadContacts = "android.permission.READ_CONTACTS";
            public const string WriteContacts = "android.permission.WRITE_CONTACTS";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string ReadPhoneState = "android.permission.READ_PHONE_STATE";
            public const string RecordAudio = "android.permission.RECORD_AUDIO";
            public const string SystemAlertWindow = "android.permission.SYSTEM_ALERT_WINDOW";
        }
    }

    public static class Resource
    {
        public static class Style
        {
            public const int Theme_Dialog = 16973835;
            public const int ThemeHoloLightDialog = 16973939;
            public const int ThemeDeviceDefaultDialog = 16974126;
            public const int ThemeDeviceDefaultLight = 16974123;
            public const int ThemeDeviceDefaultLightDialog = 16974130;
            public const int ThemeMaterialLightDialog = 16974393;
        }
    }
}

namespace Android.OS
{
    public enum BuildVersionCodes { Lollipop = 21, M = 23, N = 24, O = 26, P = 28, Q = 29, R = 30 }
    [Flags] public enum WakeLockFlags { Partial = 1, Full = 26, ProximityScreenOff = 32, AcquireCausesWakeup = 268435456, OnAfterRelease = 536870912 }

    public static class Build
    {
        public static string Model => Host.DeviceModel;
        /// <summary>
        /// Fixed value here, unlike Android, which reports the device maker.
        /// </summary>
        public static string Manufacturer => "StandIn";

        public static class VERSION
        {
            /// <summary>
            /// Only two release strings exist here, picked by whether SdkInt is at least 29, unlike
            /// Android, which reports the device's exact release.
            /// </summary>
            public static string Release => ((int)Host.SdkInt >= 29 ? "10" : "8.0.0");
            public static BuildVersionCodes SdkInt => Host.SdkInt;
        }
    }

    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> map = new Dictionary<string, object>();
        public Bundle() { }
        internal void Put(string key, object value) { map[key] = value; }
        public object Get(string key) => map.TryGetValue(key, out object v) ? v : null;
        public ICollection<string> KeySet() => map.Keys;
        public bool ContainsKey(string key) => map.ContainsKey(key);
        public bool IsEmpty => map.Count == 0;
        public int Size() => map.Count;
        public void PutString(string key, string value) => Put(key, value);
        public string GetString(string key) => Get(key) as string;
        public string GetString(string key, string defaultValue) => Get(key) as string ?? defaultValue;
        public void PutInt(string key, int value) => Put(key, value);
        public int GetInt(string key) => Get(key) is int i ? i : 0;
        public void PutBoolean(string key, bool value) => Put(key, value);
        public bool GetBoolean(string key) => Get(key) is bool b && b;
    }

    public interface IBinder : IJavaObject { }

    public class Binder : Java.Lang.Object, IBinder
    {
        public Binder() { }
    }

    public sealed class Looper : Java.Lang.Object
    {
        Looper() { }
        /// <summary>
        /// Does nothing here, unlike Android, which throws when the thread already has a Looper;
        /// MyLooper still gives null off the UI thread afterwards.
        /// </summary>
        public static void Prepare() { }
        public static Looper MainLooper { get; } = new Looper();
        public static Looper MyLooper() => Host.IsUiThread ? MainLooper : null;
    }

    public class PowerManager : Java.Lang.Object
    {
        /// <summary>
        /// Always true here, unlike Android, where it turns false while the device sleeps.
        /// </summary>
        public bool IsInteractive => true;
        public bool IsScreenOn => true;
        public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag) => new WakeLock(levelAndFlags, tag);

        public class WakeLock : Java.Lang.Object
        {
            int count;
            internal WakeLock(WakeLockFlags flags, string tag) { Flags = flags; Tag = tag; }
            public WakeLockFlags Flags { get; }
            public string Tag { get; }
            public bool IsHeld { get { lock (this) return count > 0; } }
            public void Acquire() { lock (this) count++; }
            /// <summary>
            /// The timeout is ignored here, unlike Android, which releases the lock when it runs
            /// out, so each call needs a matching Release.
            /// </summary>
            public void Acquire(long timeout) => Acquire();
            public void Release()
            {
                lock (this)
                {
                    if (count == 0) throw new Java.Lang.RuntimeException("WakeLock under-locked " + Tag);
                    count--;
                }
            }
        }
    }

    public class Vibrator : Java.Lang.Object
    {
        public bool HasVibrator => true;
        /// <summary>
        /// Only logs here, and the pattern overload and Cancel do nothing, unlike Android, which
        /// drives the vibrator.
        /// </summary>
        public void Vibrate(long milliseconds) { Host.Log("vibrate " + milliseconds + " ms"); }
        public void Vibrate(long[] pattern, int repeat) { }
        public void Cancel() { }
    }
}

namespace Android.Telephony
{
    public class TelephonyManager : Java.Lang.Object
    {
        public const string ActionPhoneStateChanged = "android.intent.action.PHONE_STATE";
        public const string ExtraIncomingNumber = "incoming_number";
        public static string ExtraState => "state";
        public static string ExtraStateIdle => "IDLE";
        public static string ExtraStateOffhook => "OFFHOOK";
        public static string ExtraStateRinging => "RINGING";
    }
}

namespace Android.Support.V4.App { internal static class NamespaceMarker { } }
namespace Android.Support.V4.View { internal static class NamespaceMarker { } }
namespace Android.Telecom { internal static class NamespaceMarker { } }
namespace Android.Speech.Tts { internal static class NamespaceMarker { } }
namespace Android.Locations { internal static class NamespaceMarker { } }
namespace Android.Bluetooth { internal static class NamespaceMarker { } }
namespace Android.AccessibilityServices { internal static class NamespaceMarker { } }

namespace Android.Gms.Common
{
    public class ConnectionResult : Java.Lang.Object
    {
        public const int Success = 0;
        public const int ServiceMissing = 1;
    }

    public class GoogleApiAvailability : Java.Lang.Object
    {
        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();
        /// <summary>
        /// Always Success here whatever the context, unlike Android, which checks the installed
        /// Play services.
        /// </summary>
        public int IsGooglePlayServicesAvailable(Context context) => ConnectionResult.Success;
        public bool IsUserResolvableError(int errorCode) => false;
        public string GetErrorString(int errorCode) => errorCode == ConnectionResult.Success ? "SUCCESS" : "SERVICE_MISSING";
    }
}

namespace Firebase.Iid
{
    public class FirebaseInstanceId : Java.Lang.Object
    {
        public static FirebaseInstanceId Instance { get; } = new FirebaseInstanceId();

        // One token per data folder, made the first time it is asked for.
        public string Token
        {
            get
            {
                string path = Path.Combine(Host.DataFile("firebase").AbsolutePath, "token");
                lock (Instance)
                {
                    if (!File.Exists(path)) File.WriteAllText(path, "standin-" + Guid.NewGuid().ToString("N") + ":APA91b" + Guid.NewGuid().ToString("N"));
                    return File.ReadAllText(path).Trim();
                }
            }
        }
    }
}

namespace Firebase.Messaging
{
    public class FirebaseMessagingService : Service
    {
        public FirebaseMessagingService() { }
        public virtual void OnMessageReceived(RemoteMessage message) { }
        public virtual void OnNewToken(string token) { }
    }

    public class RemoteMessage : Java.Lang.Object
    {
        public RemoteMessage(IDictionary<string, string> data) { Data = new Dictionary<string, string>(data); }
        public IDictionary<string, string> Data { get; }
        public string From { get; set; } = "standin-sender";
        public string MessageId { get; } = Guid.NewGuid().ToString("N");
        public long SentTime { get; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}
