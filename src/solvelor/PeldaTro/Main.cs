/*
 * Hosts the app's launcher activity. OnCreate finds the pages and popups in the main layout, wires
 * the menu to the navigation controller, creates every handler in ProgramManager and then asks the
 * main handler to initialize the application. Start, run later by the main handler, starts
 * ProgramManager and opens the first page. Later intents, lifecycle callbacks, activity results
 * and the back key are passed on to the softphone handler, the navigation controller or the
 * current page. The static MainActivity field lets other code reach this instance, and the local
 * service is bound while the app is initialized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Json;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Database;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Core.App;
using GarneMex;
using PeldaTro;
using PeldaTro.CustomViews;
using PeldaTro.Handlers;
using PeldaTro.Pages;
using PeldaTro.Screens;
using PeldaTro.misc.permission;
using static Android.Provider.ContactsContract.CommonDataKinds;

namespace solvelor.PeldaTro
{
    // The launcher activity: builds the main screen, the handlers and the navigation, then starts the application.
    [Activity(Label = "@string/app_name", MainLauncher = true, LaunchMode = LaunchMode.SingleTask, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.KeyboardHidden | ConfigChanges.Orientation)]
    [IntentFilter(new string[] { "android.intent.action.CALL_PRIVILEGED" }, Categories = new string[] { "android.intent.category.DEFAULT" }, DataScheme = "tel")]
    public class Main : Activity
    {
        // Set in OnCreate to the most recently created instance; static members such as
        // ShowPersistantNotification rely on it, so OnCreate must have run first.
        public static Main MainActivity;
        // True between OnResume and OnPause, that is, while the activity is in the foreground.
        public static bool isRunning;
        public const float CornerSize = 10;
        public const int Margin = 10;
        // Notification ids: posting with an id that is already shown replaces that notification,
        // and KillServices cancels only NotificationPersistent.
        public const int NotificationPersistent = 100;
        public const int NotificationSoftphoneCall = 101;
        public const int NotificationSoftphoneMessage = 102;
        public const int NotificationCallback = 103;
        public const int NotificationMessage = 104;

        public NavigationController NavigationController;
        public DeviceScreen DeviceScreen;
        public LoadingBar MainLoadingBar;
        public Dictionary<ProgramManager.PageType, View> PageMap;
        public View PageCallView, PageExtensionView, PageCallLogView, PageTransferView, PageCallbackView, PageMessagesView;
        public ScrollView PageQueuesView, PageSettingsView;
        public LinearLayout PageVoicemailView;
        public View PopupContactCard, PopupCallLog, PopupQueues, FullActiveCallList;
        public Dictionary<string, int> statusDic = new Dictionary<string, int>();
        // Bundles kept by request code for use when a started activity returns; OnActivityResult
        // reads entry 101 as the contact whose photo is being replaced and does not remove it.
        public Dictionary<int, Bundle> RequestCodeBundle = new Dictionary<int, Bundle>();
        // The number the next picked active call is to be transferred to; set by
        // TransferCallDirectButtonAction.
        public string transferInActiveCalls = "";
        public AlertDialog.Builder MessageBuilder;
        public Android.Net.Uri ContactUri = Android.Net.Uri.Parse("content://contacts/people/");
        // Raised from OnConfigurationChanged with the new Orientation value, boxed as object.
        public event Action<object> OrientationChanged;

        // The lifecycle and intent callbacks below call it directly.
        private MySoftphoneHandler softphoneHandler;
        // Null when the service is not bound; OnResume takes that as the sign that KillServices
        // ran and the service must be bound again.
        private MainServiceConnection serviceConnection;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            // Set first so code run by the handlers created below can already reach this activity.
            MainActivity = this;

            // Must come before SetContentView, because Android throws when a window feature is
            // requested after the content is set.
            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.main);

            PageCallView = FindViewById(Resource.Id.PageCallView);
            PageExtensionView = FindViewById(Resource.Id.PageExtensionView);
            // The transfer page reuses the extension page's view.
            PageTransferView = PageExtensionView;
            PageCallLogView = FindViewById(Resource.Id.PageCallLogView);
            PageQueuesView = FindViewById<ScrollView>(Resource.Id.PageQueuesView);
            PageSettingsView = FindViewById<ScrollView>(Resource.Id.mainview);
            PageCallbackView = FindViewById(Resource.Id.PageCallbackView);
            PageMessagesView = FindViewById(Resource.Id.PageMessagesView);
            PageVoicemailView = FindViewById<LinearLayout>(Resource.Id.PageVoicemailView);
            PopupContactCard = FindViewById(Resource.Id.popupContactCard);
            PopupCallLog = FindViewById(Resource.Id.PopupCallLog);
            PopupQueues = FindViewById(Resource.Id.popup_queues_block);
            FullActiveCallList = FindViewById(Resource.Id.FullActiveCallList);
            MainLoadingBar = FindViewById<LoadingBar>(Resource.Id.MainLoadingBar);
            MessageBuilder = new AlertDialog.Builder(new ContextThemeWrapper(this, Android.Resource.Style.Theme_Dialog));
            global::PeldaTro.CustomViews.Implementations.QueueView.SetUpImages(this);
            new global::PeldaTro.CustomViews.Implementations.ContactView(this);   // its static images (ConversationView, PhoneContactView use them)

            NavigationController = new NavigationController(this);
            DeviceScreen = new DeviceScreen(this, FindViewById(Resource.Id.PageDevicesView), GetString(Resource.String.lblpagedevices_title));

            // The main menu
            PageMap = new Dictionary<ProgramManager.PageType, View>
            {
                { ProgramManager.PageType.Call, FindViewById(Resource.Id.menuCall) },
                { ProgramManager.PageType.Contacts, FindViewById(Resource.Id.menuContacts) },
                { ProgramManager.PageType.CallLog, FindViewById(Resource.Id.menuCallLog) },
                { ProgramManager.PageType.ActiveCalls, FindViewById(Resource.Id.menuActiveCalls) },
                { ProgramManager.PageType.Queues, FindViewById(Resource.Id.menuQueues) },
                { ProgramManager.PageType.Messages, FindViewById(Resource.Id.menuMessages) },
                { ProgramManager.PageType.Voicemail, FindViewById(Resource.Id.menuVoicemail) },
                { ProgramManager.PageType.Callback, FindViewById(Resource.Id.menuCallback) },
                { ProgramManager.PageType.Devices, FindViewById(Resource.Id.menuDevices) },
                { ProgramManager.PageType.Settings, FindViewById(Resource.Id.menuSettings) },
            };
            foreach (var entry in PageMap)
            {
                // Each lambda captures this per-iteration local, so every menu item opens its own
                // page.
                ProgramManager.PageType page = entry.Key;
                entry.Value.Click += (sender, e) => NavigationController.ChangePage(page);
            }

            // Both global transfer buttons toggle the same mode, so entering and leaving transfer
            // mode share one action.
            FindViewById(Resource.Id.globalBtnToggleTransferMode).Click += (sender, e) => ProgramManager.PageCall.ToggleTransferModeWithActiveCall();
            FindViewById(Resource.Id.globalBtnExitTransferMode).Click += (sender, e) => ProgramManager.PageCall.ToggleTransferModeWithActiveCall();

            // The handlers; the main handler first, everything else uses it
            ProgramManager.MainHandler = new MyMainHandler(this);
            ProgramManager.ContactHandler = new MyContactHandler();
            ProgramManager.CallHandler = new MyCallHandler();
            ProgramManager.QueueHandler = new MyQueueHandler();
            ProgramManager.DeviceHandler = new MyDeviceHandler();
            ProgramManager.CallbackHandler = new MyCallbackHandler();
            ProgramManager.MessageHandler = new MyMessageHandler();
            ProgramManager.SoftphoneHandler = softphoneHandler = new MySoftphoneHandler(this);
            ProgramManager.VoicemailHandler = new MyVoicemailHandler();

            // Notification channels exist from API 26 on; on older versions NotificationCompat
            // ignores the channel id given to the builder.
            if ((int)Build.VERSION.SdkInt >= 26)
            {
                var notificationManager = (NotificationManager)GetSystemService(NotificationService);
                // The "msg" id is the channel that ShowPersistantNotification posts to.
                notificationManager.CreateNotificationChannel(new NotificationChannel("msg", "msg", NotificationImportance.Default));
            }

            // Called after every handler is assigned, so the initialization can find each of them
            // in ProgramManager.
            ProgramManager.MainHandler.InitApplication();
        }

        // Run on a worker thread by MyMainHandler.InitApplicationAbstract
        public void Start()
        {
            // Runs on the calling thread; only the page change is posted to the UI thread, because
            // views may only be touched there.
            ProgramManager.Start();
            RunOnUiThread(() => NavigationController.ChangePage(StartPage()));
        }

        // The page an OPEN_PAGE_<PageType> intent asks for, else the call page
        private ProgramManager.PageType StartPage()
        {
            ProgramManager.PageType page;
            string action = Intent.Action ?? "";
            // E.g. the action OPEN_PAGE_Queues parses to PageType.Queues, while an unknown suffix,
            // any other action or no action falls back to Call. This Enum.TryParse overload is
            // case-sensitive.
            return action.StartsWith("OPEN_PAGE_") && Enum.TryParse(action.Substring("OPEN_PAGE_".Length), out page) ? page : ProgramManager.PageType.Call;
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            // Replaces the activity's Intent so that StartPage and OnResume see the new intent,
            // not the one the activity was created with.
            SetIntent(intent);
            // The softphone handler sees every new intent before the checks below.
            softphoneHandler.HandleIntent(intent);

            if (intent.Action == "AUTHENTICATED" || !ProgramManager.Init)
            {
                // Signed in, or an intent closed the login screen before the start: go on as at the start
                ProgramManager.MainHandler.InitApplication();
            }
            else if (ProgramManager.Init && intent.Action == "android.intent.action.CALL_PRIVILEGED")
            {
                // SchemeSpecificPart is the number after "tel:", e.g. tel:123 gives 123.
                ProgramManager.PageCall.SetNumberOnDisplay(intent.Data.SchemeSpecificPart);
                NavigationController.ChangePage(ProgramManager.PageType.Call);
            }
            else if (ProgramManager.Init && intent.Action != null && intent.Action.StartsWith("OPEN_PAGE_"))
            {
                // StartPage reads the intent set above.
                NavigationController.ChangePage(StartPage());
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            isRunning = true;
            // Receives the current intent's action, which OnNewIntent may have replaced.
            softphoneHandler.OnResume(Intent.Action);

            // Until initialization has finished, nothing is reconnected or updated here.
            if (ProgramManager.Init)
            {
                // Back from the background (KillServices): reconnect
                if (serviceConnection == null)
                {
                    SetupService();
                    ProgramManager.QueueToEvents();
                }
                // Runs on every resume once the app is initialized, whether or not the service was
                // rebound.
                ProgramManager.MainHandler.MakeNecessaryUpdates();
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            isRunning = false;
            softphoneHandler.OnPause();
        }

        protected override void OnStop()
        {
            base.OnStop();
            softphoneHandler.OnStop();
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Cancelled picks and results without data are ignored, and RequestCodeBundle is left
            // unchanged.
            if (resultCode != Result.Ok || data == null)
                return;

            // Code 101 also needs the contact stored under the same key; without it the picked
            // image is dropped.
            if (requestCode == 101 && RequestCodeBundle.ContainsKey(101))
            {
                // The photo picked for the contact in RequestCodeBundle[101] (MyPageExtensions)
                Bundle contact = RequestCodeBundle[101];
                // Contacts with an extension key are sent by extension, others by their phonebook
                // value.
                string key = contact.ContainsKey("extension") ? "extension" : "phonebook";
                string image64;
                // Reads the whole picked image into memory and Base64-encodes it; every 3 bytes
                // become 4 characters, so the upload is about a third larger than the file.
                using (Stream input = ContentResolver.OpenInputStream(data.Data))
                using (MemoryStream image = new MemoryStream())
                {
                    input.CopyTo(image);
                    image64 = Convert.ToBase64String(image.ToArray());
                }
                ProgramManager.MainHandler.HideLoadingBar();
                // The JSON built here is a one-entry object such as {"extension":"<value from the
                // bundle>"}; the result goes to PageExtensions.update_photoCompleted.
                ProgramManager.WebService.Beginupdate_photo(image64, "{}", new JsonObject { { key, contact.GetString(key) } }.ToString(), ProgramManager.PageExtensions.update_photoCompleted, null);
            }
            else if (requestCode == 102)
            {
                // The phone contact picked for the open priority list (PriorityListDetailsScreen)
                ICursor cursor = ContentResolver.Query(data.Data, new string[] { Phone.InterfaceConsts.DisplayName, Phone.InterfaceConsts.Data1 }, null, null, null);
                var screen = (ProgramManager.PagePriority as MyPagePriority).CurrentScreen;
                // Nothing is added when the cursor has no row or no priority list screen is open;
                // the cursor is closed either way.
                if (cursor.MoveToFirst() && screen != null)
                {
                    screen.PriorityList.AddPriorityNumber(cursor.GetString(0), cursor.GetString(1), false);
                }
                cursor.Close();
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            PermissionRequester.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        public override void OnConfigurationChanged(Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
            // Needs ConfigChanges.Orientation in the Activity attribute; without it Android would
            // recreate the activity instead of calling this method.
            OrientationChanged?.Invoke(newConfig.Orientation);
        }

        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            // Back goes through the navigation controller, and returning true stops the default
            // behaviour of finishing the activity.
            if (keyCode == Keycode.Back)
            {
                NavigationController.GoBack(true);
                return true;
            }
            return base.OnKeyDown(keyCode, e);
        }

        public void BackButtonPressed(object sender, EventArgs e)
        {
            // Same action as the hardware back key, for top bar back buttons.
            NavigationController.GoBack(true);
        }

        // Transfer a call to number: the user picks the call among the active calls (InCallLayout does the transfer)
        public void TransferCallDirectButtonAction(string number)
        {
            // Stored for the active call list, which is presented below with a back button on its
            // left.
            transferInActiveCalls = number;
            TopBarButton back = new TopBarButton(this, Resources.GetString(Resource.String.back_button_text));
            back.Click += BackButtonPressed;
            NavigationController.PresentScreen(new ActiveCallsScreen(this, FullActiveCallList, Resources.GetString(Resource.String.lblpagequeue_activecalls))
            {
                TopBarButtonsLeft = new List<TopBarButton> { back }
            }, true);
        }

        // Expects no connection to be bound yet, and OnResume calls it only when serviceConnection
        // is null. AutoCreate creates the service for as long as the binding exists if it is not
        // already running.
        public void SetupService()
        {
            serviceConnection = new MainServiceConnection();
            BindService(new Intent(this, typeof(LocalService)), serviceConnection, Bind.AutoCreate);
        }

        public void KillServices()
        {
            // Null after this, which OnResume reads as the signal to bind again.
            if (serviceConnection != null)
            {
                UnbindService(serviceConnection);
                serviceConnection = null;
            }
            // Also stops the service in case it was started and not only bound, then removes the
            // persistent notification.
            StopService(new Intent(this, typeof(LocalService)));
            ((NotificationManager)GetSystemService(NotificationService)).Cancel(NotificationPersistent);
        }

        // The ongoing notification shown while the app runs (replaced by the call notification during a softphone call)
        public static void ShowPersistantNotification()
        {
            Intent intent = new Intent(MainActivity, typeof(Main));
            // Tapping the notification opens Main; since Main is SingleTask, a running instance
            // receives it through OnNewIntent.
            PendingIntent pendingIntent = PendingIntent.GetActivity(MainActivity, 0, intent, PendingIntentFlags.UpdateCurrent);
            // Posts to the "msg" channel that OnCreate creates on API 26 and later.
            var notification = new NotificationCompat.Builder(MainActivity, "msg")
                .SetSmallIcon(Resource.Drawable.ic_notification)
                .SetContentTitle(MainActivity.GetString(Resource.String.app_name))
                .SetContentIntent(pendingIntent)
                .SetOngoing(true);
            ((NotificationManager)MainActivity.GetSystemService(NotificationService)).Notify(NotificationPersistent, notification.Build());
        }

        public void ShowInputPopup(Action<string> onOk, string title, string message, string text, string okText)
        {
            // onOk receives the field's text as it is when the positive button is pressed; cancel
            // closes the dialog without calling anything.
            EditText input = new EditText(this);
            input.Text = text;
            input.SetSelectAllOnFocus(true);
            var builder = new AlertDialog.Builder(new ContextThemeWrapper(this, Android.Resource.Style.ThemeDeviceDefaultLight));
            builder.SetTitle(title);
            builder.SetMessage(message);
            builder.SetView(input);
            builder.SetPositiveButton(okText, (sender, e) => onOk(input.Text));
            builder.SetNegativeButton(Resource.String.ButtonCancel, (sender, e) => { });
            // Showing the dialog is posted to the UI thread, so the call may come from any thread;
            // the builder itself is configured on the calling thread.
            RunOnUiThread(() => builder.Show());
        }

        public void ShowAlertPopup(string title, string message, string okText, string cancelText, EventHandler<DialogClickEventArgs> onOk, EventHandler<DialogClickEventArgs> onCancel, bool cancelable)
        {
            var builder = new AlertDialog.Builder(new ContextThemeWrapper(this, Android.Resource.Style.ThemeDeviceDefaultLight));
            builder.SetTitle(title);
            builder.SetMessage(message);
            // Null texts and handlers fall back to the default OK and Cancel strings and to
            // do-nothing handlers, so both buttons are always shown.
            builder.SetPositiveButton(okText ?? GetString(Resource.String.ok), onOk ?? delegate { });
            builder.SetNegativeButton(cancelText ?? GetString(Resource.String.ButtonCancel), onCancel ?? delegate { });
            // When cancelable is false, the back key and taps outside the dialog do not close it.
            builder.SetCancelable(cancelable);
            RunOnUiThread(() => builder.Show());
        }

        public int DpToPx(int dp)
        {
            // E.g. 10 dp at density 2.0 gives 20 px; the cast truncates, so 3 dp at density 1.5
            // gives 4 (4.5 truncated).
            return (int)(dp * Resources.DisplayMetrics.Density);
        }

        public bool CanDrawOverlays()
        {
            // Before API 23 overlay permission is granted at install, so this returns true without
            // checking the settings.
            return Build.VERSION.SdkInt < BuildVersionCodes.M || Android.Provider.Settings.CanDrawOverlays(this);
        }

        // The image at path; scaled down to size in height when it is more than twice as high
        public static Bitmap loadBitmap(string path, int size)
        {
            // Null when the file is missing or cannot be decoded, and then returned as is.
            Bitmap bitmap = BitmapFactory.DecodeFile(path);
            if (bitmap == null || bitmap.Height <= 2 * size)
                return bitmap;
            // Keeps the aspect ratio with integer math: a 400x1000 image with size 200 becomes
            // 80x200.
            return Bitmap.CreateScaledBitmap(bitmap, bitmap.Width * size / bitmap.Height, size, true);
        }
    }
}
