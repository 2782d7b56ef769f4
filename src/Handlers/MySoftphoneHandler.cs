/*
 * Connects softphone call events to the Android device. It sets up the audio manager, vibrator,
 * wake locks, proximity listener and a silent call notification channel. On each call event it
 * switches the audio mode and volume stream, starts or stops the ringer and microphone, and opens
 * or closes the call popup. InitAbstract fills the static fields that the call handlers use
 * without null checks, so it has to run first. Lifecycle calls and intents pass through
 * CheckIfPushWakeUp, which tracks a register wakeup and arms a ten-second timer that sends the app
 * to the background if no call turns up.
 */
using System;
using AndroidX.Core.App;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Hardware;
using Android.Media;
using Android.OS;
using Android.Provider;
using Android.Views;
using Android.Widget;
using baresipdotnet;
using System.Collections;
using System.IO;
using PeldaTro.Screens;
using GarneMex;
using System.Threading;
using PeldaTro.misc.permission;
using PeldaTro.CustomViews;
using solvelor;
using PeldaTro.SoftphoneManager;
using GarneMex.SoftphoneManager;
using System.Timers;
using Application = Android.App.Application;
using Stream = Android.Media.Stream;
using Timer = System.Timers.Timer;
using AndroidX.Core.Content;

namespace PeldaTro.Handlers
{
    /// <summary>
    /// One instance is bound to the activity given to the constructor, and view lookups, system
    /// services and UI-thread posts mostly go through it. The notification and notification-bar
    /// code uses the static MainActivity member of the activity class instead.
    /// </summary>
    public class MySoftphoneHandler : SoftphoneHandler
    {

        private solvelor.PeldaTro.Main MainActivity;
        /// <summary>
        /// Set true by OnResume and false by OnPause and OnStop. CallEndedAbstract reads it to turn
        /// the screen on when a call other than the current one ends while the activity is not in
        /// front.
        /// </summary>
        private bool activityInForeground = false;
        /// <summary>
        /// Created on the first SetCallPopup and reused after that. Later calls only swap its Call,
        /// so one popup object serves every call.
        /// </summary>
        SipCallPopup sipCallpopup = null;


        /// <summary>
        /// Non-null only while a push wakeup countdown is running. SetScreenOn(true) and non-wakeup
        /// intents cancel it, and DoBackgroundingTasks leaves the registration alone while it
        /// exists.
        /// </summary>
        public Timer WakeupTimer = null;
        public const int REQUEST_MIC_CAMERA_PERMISSIONS = 2;

        /// <summary>
        /// Created in InitAbstract. Every wake-lock call in this class except the one in
        /// HandleIntent assumes it is already set.
        /// </summary>
        public static WakeLocks wakelocks = null;
        /// <summary>
        /// True while the app runs because of a SOFTPHONE_REGISTER intent. It is cleared when an
        /// outgoing call starts, when any call connects, and when the wakeup timer fires with no
        /// current call; OnResume recomputes it from the intent.
        /// </summary>
        public static bool pushWakeup = false;

        public static AudioManager am;
        public static Vibrator vibrator;
        /// <summary>
        /// Loop flag for the vibration thread that StartRinger starts. StopRinger clears it, and
        /// the thread sees the change on its next check, up to four seconds later.
        /// </summary>
        public static bool vibratorRunning = false;

        /// <summary>
        /// The ringtone that is currently playing. StartRinger sets it, and StopRinger stops it and
        /// sets it to null, both under ringerlock.
        /// </summary>
        public static Ringtone r;

        /// <summary>
        /// Proximity listener that is registered when a call goes to the earpiece and unregistered
        /// when the current call ends.
        /// </summary>
        public static SensorListener sensorListener;

        /// <summary>
        /// Makes StartRinger and StopRinger exclude each other, so the ringtone field and the
        /// vibration flag change together.
        /// </summary>
        private Object ringerlock = new Object();

        public MySoftphoneHandler(solvelor.PeldaTro.Main mainActivity)
        {
            MainActivity = mainActivity;
        }


        public override void InitAbstract()
        {
            is_init_abstract = true;

            sensorListener = new SensorListener(this);

            am = (AudioManager)Android.App.Application.Context.ApplicationContext.GetSystemService(Context.AudioService);
            vibrator = (Vibrator)Android.App.Application.Context.GetSystemService(Context.VibratorService);

            wakelocks = new WakeLocks();

            // Reading the launching intent's action may arm the wakeup timer. The result decides
            // further down whether a partial wake lock is taken.
            pushWakeup = this.CheckIfPushWakeUp(MainActivity.Intent.Action);


            // Notification channels exist only from API level 26. On older versions
            // NotificationCompat.Builder ignores the channel id, so there is nothing to create.
            if ((int) Build.VERSION.SdkInt >= 26)
            {
                var notificationManager = (NotificationManager)this.MainActivity.GetSystemService(Context.NotificationService);

                string softphone_group = "softphone_group";
                notificationManager.CreateNotificationChannelGroup(new NotificationChannelGroup(softphone_group, "Softphone"));

                // SetActiveCallNotification posts to this "call" channel. Clearing the channel's
                // sound keeps those posts silent, which leaves audible ringing to StartRinger.
                var softphone_calls_channel = new NotificationChannel("call", "call", NotificationImportance.Default)
                {
                    Description = "Softphone",
                };
                softphone_calls_channel.SetSound(null, null);
                softphone_calls_channel.Group = softphone_group;

                notificationManager.CreateNotificationChannel(softphone_calls_channel);
            }



            // The event passes the new orientation boxed as an object, so it is cast back before
            // the layout is updated.
            this.MainActivity.OrientationChanged += (object value) =>
            {
                Android.Content.Res.Orientation orientation = (Android.Content.Res.Orientation)value;
                bool landscape = orientation == Android.Content.Res.Orientation.Landscape;
                OrientationChange(landscape);
            };


            // Applies the layout once for the activity's current orientation, through the main
            // handler, so the starting layout does not wait for an orientation event.
            GarneMex.ProgramManager.MainHandler.Run(delegate
            {
                Android.Content.Res.Orientation orientation = this.MainActivity.Resources.Configuration.Orientation;
                bool landscape = orientation == Android.Content.Res.Orientation.Landscape;
                OrientationChange(landscape);
            });


            // A wakeup that arrives before registration takes the partial wake lock. It is
            // released later by SetScreenOn(true), CallEndedAbstract, OnResume without a wakeup,
            // DoBackgroundingTasks when idle and not woken, or the wakeup timer.
            if (pushWakeup)
            {
                if (!Baresip.Registered())
                {
                    wakelocks.PartialWakeLockAcquire();
                }
            }
        }


        /// <summary>
        /// Landscape lays the button bar out horizontally and gives the softphone panel weight 1 at
        /// full height, so it shares the space. Portrait stacks the bar vertically and gives the
        /// panel a fixed 230 dp with no weight. The dp value becomes pixels through the screen
        /// density: a density of 2.0 gives 460 px and 3.0 gives 690 px.
        /// </summary>
        private void OrientationChange(bool lanscape)
        {
            LinearLayout radioGroup = this.MainActivity.FindViewById<LinearLayout>(Resource.Id.sip_buttontbar);
            RelativeLayout softphoneLayout = this.MainActivity.FindViewById<RelativeLayout>(Resource.Id.softphone_layout);

            var display = this.MainActivity.WindowManager.DefaultDisplay;
            var screenWidth = new Point();

            display.GetSize(screenWidth);
            int width = screenWidth.X;



            if (lanscape)
            {
                radioGroup.Orientation = Android.Widget.Orientation.Horizontal;
                // The new parameters are built from the current ones, so the width carries over
                // and only the weight and height change. Assigning them back makes the view lay
                // out again.
                LinearLayout.LayoutParams layoutParameters = new LinearLayout.LayoutParams(softphoneLayout.LayoutParameters);
                layoutParameters.Weight = 1;
                layoutParameters.Height = LinearLayout.LayoutParams.MatchParent;
                softphoneLayout.LayoutParameters = layoutParameters;
            }
            else
            {
                radioGroup.Orientation = Android.Widget.Orientation.Vertical;
                LinearLayout.LayoutParams layoutParameters = new LinearLayout.LayoutParams(softphoneLayout.LayoutParameters);
                layoutParameters.Weight = 0;
                layoutParameters.Height = (int)(230 * this.MainActivity.Resources.DisplayMetrics.Density);
                softphoneLayout.LayoutParameters = layoutParameters;
            }

        }

        /// <summary>
        /// Runtime permission prompts exist only from API level 23, so older versions return at
        /// once. Missing permissions are collected (here only audio recording) and requested in one
        /// call; if everything is granted, nothing is requested.
        /// </summary>
        private void CheckPermissions()
        {
            if ((int)Build.VERSION.SdkInt < 23)
            {
                return;
            }
            ArrayList arrPerm = new ArrayList();


            var audioPermcheck = Android.Manifest.Permission.RecordAudio;
            if (this.MainActivity.CheckSelfPermission(audioPermcheck) != Android.Content.PM.Permission.Granted)
            {
                arrPerm.Add(audioPermcheck);
            }

            if (arrPerm.Count > 0)
            {
                // The ArrayList holds plain objects, so each entry is cast back to string for the
                // request array.
                string[] permArr = new string[arrPerm.Count];
                for (int i = 0; i < arrPerm.Count; i++)
                {
                    permArr[i] = (string)arrPerm[i];
                }
                PermissionRequester.Request(permArr, null, true);
            }



        }

        /// <summary>
        /// Copies the ringback and call-waiting sounds from the app assets into a sounds folder
        /// under home, overwriting any earlier copies. Each asset is read whole into memory before
        /// it is written.
        /// </summary>
        protected void WriteSounds()
        {
            string sound_folder = home + "/sounds";
            if (!Directory.Exists(sound_folder))
            {
                System.IO.Directory.CreateDirectory(sound_folder);
            }


            var sound_ringback_src = "sounds/ringback.wav";
            var sound_ringback = sound_folder + "/ringback.wav";
            using (var ms = new MemoryStream())
            {
                Android.App.Application.Context.Assets.Open(sound_ringback_src).CopyTo(ms);
                File.WriteAllBytes(sound_ringback, ms.ToArray());
            }

            var sound_callwaiting_src = "sounds/callwaiting.wav";
            var sound_callwaiting = sound_folder + "/callwaiting.wav";
            using (var ms = new MemoryStream())
            {
                Android.App.Application.Context.Assets.Open(sound_callwaiting_src).CopyTo(ms);
                File.WriteAllBytes(sound_callwaiting, ms.ToArray());
            }

        }

        /// <summary>
        /// The config asset is copied to config_path on every call and overwrites any earlier file.
        /// The sounds are copied only when the stored sounds version is older than the one set in
        /// code.
        /// </summary>
        override protected void WriteConfig()
        {
            if (!Directory.Exists(home))
            {
                System.IO.Directory.CreateDirectory(home);
            }

            string config = "";
            using (StreamReader sr = new StreamReader(Android.App.Application.Context.Assets.Open("config")))
            {
                config = sr.ReadToEnd();
            }
            File.WriteAllText(config_path, config);

            try
            {
                // Example: on the first run no softphone_sounds_version is stored, TryParse fails
                // and leaves 0, and 0 < 1, so the sounds are written and "1" is saved. The next
                // run parses 1 and skips them. Raising sounds_version to 2 rewrites them once on
                // every install.
                int sounds_version = 1;
                int current_sounds_version = 0;

                string s_current_sounds_version = ProgramManager.MainHandler.GetPersistentData("softphone_sounds_version");
                Int32.TryParse(s_current_sounds_version, out current_sounds_version);

                if (current_sounds_version < sounds_version)
                {
                    this.WriteSounds();
                    ProgramManager.MainHandler.SetPersistentData("softphone_sounds_version", "" + sounds_version);
                }



            }
            catch (Exception ex)
            {
                // A failure while writing the sounds is reported but does not undo the config,
                // which has already been written. The version is not saved in that case, so the
                // next call tries the sounds again.
                ProgramManager.ReportException("WriteConfig WriteSounds", ex, true);
            }




        }

        /// <summary>
        /// Checks for missing permissions and asks for them before the SIP client is set up.
        /// </summary>
        public override void InitSIPClientAbstract()
        {
            CheckPermissions();
        }


        /// <summary>
        /// Turning the screen on also ends any push wakeup countdown, so the app is no longer sent
        /// to the background automatically. It also acquires the full wake lock and releases the
        /// partial one. Turning the screen off releases only the full lock. The window's
        /// keep-screen-on flag is then set or cleared through the main handler.
        /// </summary>
        public void SetScreenOn(bool enable)
        {
            Console.WriteLine("SetScreenOn");

            if (enable)
            {
                if (WakeupTimer != null)
                {
                    WakeupTimer.Stop();
                    WakeupTimer.Dispose();
                    WakeupTimer = null;
                }

                wakelocks.FullWakeLockAcquire();
                wakelocks.PartialWakeLockRelease();

            }
            else
            {
                wakelocks.FullWakeLockRelease();
            }




            GarneMex.ProgramManager.MainHandler.Run(delegate
            {
            if (enable)
                {
                    MainActivity.Window.AddFlags(WindowManagerFlags.KeepScreenOn);
                }
                else
                {
                    MainActivity.Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
                }
            });



        }

        /// <summary>
        /// Normal ringer mode vibrates only when the system VibrateWhenRinging setting is 1, with 0
        /// assumed when the setting is missing. Silent mode never vibrates and vibrate mode always
        /// does. Any other mode value keeps the default false.
        /// </summary>
        private bool DetectVibrate()
        {
            bool vibrate = false;

            switch (am.RingerMode)
            {
                case RingerMode.Normal:
                    if (1 == Settings.System.GetInt(this.MainActivity.ContentResolver, Settings.System.VibrateWhenRinging, 0))
                    {
                        vibrate = true;
                    }
                    else
                    {
                        vibrate = false;
                    }
                    break;
                case RingerMode.Silent:
                    vibrate = false;
                    break;
                case RingerMode.Vibrate:
                    vibrate = true;
                    break;
            }

            return vibrate;
        }

        /// <summary>
        /// All of the work runs under ringerlock. Vibration runs on its own thread when the device
        /// has a vibrator and DetectVibrate returns true, and it continues until StopRinger clears
        /// vibratorRunning.
        /// </summary>
        private void StartRinger()
        {

            lock (ringerlock)
            {
                if (vibrator != null && vibrator.HasVibrator)
                {
                    if (this.DetectVibrate())
                    {
                        vibratorRunning = true;
                        new Thread(() =>
                        {
                            while (vibratorRunning)
                            {
                                // Vibrate returns without waiting, so each cycle lasts about four
                                // seconds: one second of vibration followed by three quiet
                                // seconds.
                                vibrator.Vibrate(1000);
                                Thread.Sleep(4000);
                            }
                        }).Start();

                    }
                }


                try
                {
                    //play the ringer
                    Android.Net.Uri uri = RingtoneManager.GetDefaultUri(RingtoneType.Ringtone);
                    // Uses the system's default ringtone. GetRingtone can return null when none
                    // can be loaded; the exception that follows is caught and reported, and any
                    // vibration already started keeps going.
                    r = RingtoneManager.GetRingtone(this.MainActivity.ApplicationContext, uri);
                    r.Play();
                }
                catch (Exception ex)
                {
                    ProgramManager.ReportException("StartRinger", ex, true);
                }

            }

        }

        /// <summary>
        /// Stops and forgets the ringtone and ends the vibration loop; with nothing ringing it only
        /// clears the flag. Answering, hanging up, connecting and ending a call all call it.
        /// </summary>
        protected override void StopRinger()
        {
            lock (ringerlock)
            {

                if (r != null)
                {
                    r.Stop();
                    r = null;
                }
                vibratorRunning = false;

            }
        }

        /// <summary>
        /// Every incoming call turns the screen on and gets the popup. Only a call that arrives
        /// with no other current call, or that is itself current, rings. Normal mode with the ring
        /// stream makes the volume keys adjust the ringer.
        /// </summary>
        protected override void IncomingCallAbstract(SoftphoneCall call)
        {

            this.CheckPermissions();

            this.SetScreenOn(true);

            if (CurrentCall == null || CurrentCall == call)
            {
                this.StartRinger();

                am.Mode = Mode.Normal;
                MainActivity.VolumeControlStream = Stream.Ring;

            }

            this.SetCallPopup(call);
        }

        /// <summary>
        /// Clearing pushWakeup stops the wakeup timer from sending the app away during this call.
        /// Communication mode with the speaker off sends audio to the earpiece. The proximity
        /// listener is registered at once, while an incoming call registers it only when it
        /// connects.
        /// </summary>
        protected override void OutgoingCallAbstract(SoftphoneCall call)
        {

            this.CheckPermissions();

            this.SetScreenOn(true);

            pushWakeup = false;

            am.Mode = Mode.InCommunication;

            am.SpeakerphoneOn = false;

            MainActivity.VolumeControlStream = Stream.VoiceCall;

            sensorListener.mSensorManager.RegisterListener(sensorListener, sensorListener.mProximity, SensorDelay.Normal);

            this.SetCallPopup(call);
        }

        /// <summary>
        /// Repeats the outgoing call's audio setup so incoming calls get it too, and stops the
        /// ringer. The proximity listener is registered here only for incoming calls, because an
        /// outgoing call registered it already. The microphone starts only here and on resume.
        /// </summary>
        protected override void CallConnectedAbstract(SoftphoneCall call)
        {

            pushWakeup = false;

            this.SetScreenOn(true);

            am.Mode = Mode.InCommunication;

            am.SpeakerphoneOn = false;

            MainActivity.VolumeControlStream = Stream.VoiceCall;

            this.StopRinger();

            if (call.Incoming)
            {
                sensorListener.mSensorManager.RegisterListener(sensorListener, sensorListener.mProximity, SensorDelay.Normal);
            }

            baresipdotnet.AndroidMicrophone.Start();

            this.SetCallPopup(call);
        }

        /// <summary>
        /// The full teardown happens only when the ending call is the current one or no call is
        /// current. It releases the screen and wake locks, stops the microphone and ringer, removes
        /// the proximity listener and returns audio to normal. When another call stays current, the
        /// screen is turned on if the activity is not in front.
        /// </summary>
        protected override void CallEndedAbstract(SoftphoneCall call)
        {



            if (CurrentCall == null || call == CurrentCall)
            {
                this.SetScreenOn(false);
                wakelocks.PartialWakeLockRelease();

                baresipdotnet.AndroidMicrophone.Stop();

                this.StopRinger();

                sensorListener.mSensorManager.UnregisterListener(sensorListener);


                am.Mode = Mode.Normal;

                MainActivity.VolumeControlStream = Stream.Ring;
            }
            else
            {
                if (!this.activityInForeground)
                {
                    this.SetScreenOn(true);
                }
            }

        }

        /// <summary>
        /// Pausing stops the microphone and returns audio to normal mode with the ring stream;
        /// CallResumedAbstract reverses this.
        /// </summary>
        protected override void CallPausedAbstract(SoftphoneCall call)
        {
            baresipdotnet.AndroidMicrophone.Stop();

            am.Mode = Mode.Normal;
            MainActivity.VolumeControlStream = Stream.Ring;
        }
        /// <summary>
        /// The audio mode and stream are restored before the microphone starts again.
        /// </summary>
        protected override void CallResumedAbstract(SoftphoneCall call)
        {
            am.Mode = Mode.InCommunication;
            MainActivity.VolumeControlStream = Stream.VoiceCall;
            baresipdotnet.AndroidMicrophone.Start();

        }

        /// <summary>
        /// Runs on the UI thread. With a softphone, the status dot turns grey and the panel is
        /// shown; without one, the dot turns red and the panel is removed from the layout.
        /// </summary>
        protected override void HasSoftphone(bool yes)
        {
            MainActivity.RunOnUiThread(new Action(() =>
            {
                if (yes)
                {
                    MainActivity.FindViewById<ImageView>(Resource.Id.softphone_status).SetImageResource(Resource.Drawable.grey_dot);
                    MainActivity.FindViewById<RelativeLayout>(Resource.Id.softphone_layout).Visibility = ViewStates.Visible;
                }
                else
                {
                    MainActivity.FindViewById<ImageView>(Resource.Id.softphone_status).SetImageResource(Resource.Drawable.red_dot);
                    MainActivity.FindViewById<RelativeLayout>(Resource.Id.softphone_layout).Visibility = ViewStates.Gone;
                }
            }));
        }
        /// <summary>
        /// The state strings "green", "yellow" and "red" choose the icons and text colour, and any
        /// other value leaves them as they were. text is a resource key name; it is resolved to a
        /// string and shown for every state.
        /// </summary>
        public override void SetRegistered(string state, string text)
        {

            MainActivity.RunOnUiThread(new Action(() =>
            {
                ImageView registered_light = MainActivity.FindViewById<ImageView>(Resource.Id.softphone_status);
                TextView status = MainActivity.FindViewById<TextView>(Resource.Id.softphone_text);
                ImageView dnd_light = MainActivity.FindViewById<ImageView>(Resource.Id.softphone_dnd);

                if (state == "green")
                {
                    registered_light.SetImageResource(Resource.Drawable.green_dot);
                    dnd_light.SetImageResource(Resource.Drawable.grey_moon);
                    status.SetTextColor(Android.Graphics.Color.Green);
                }
                else if (state == "yellow")
                {
                    registered_light.SetImageResource(Resource.Drawable.yellow_dot);
                    dnd_light.SetImageResource(Resource.Drawable.grey_dot);
                    status.SetTextColor(Android.Graphics.Color.Yellow);
                }
                else if (state == "red")
                {
                    registered_light.SetImageResource(Resource.Drawable.yellow_dot);
                    dnd_light.SetImageResource(Resource.Drawable.grey_dot);
                    status.SetTextColor(Android.Graphics.Color.Red);
                }


                status.Text = ProgramManager.MainHandler.GetStringByKeyName(text);
            }));
        }




        /// <summary>
        /// Marks the activity as in front. Only when a softphone device exists does it re-read the
        /// wakeup from the intent action (which may start or cancel the timer), take or release the
        /// partial wake lock to match, and register again if Baresip is initiated.
        /// </summary>
        public void OnResume(string IntentAction)
        {


            this.activityInForeground = true;

            if (this.MySoftphoneDevice != null) // sipclient exists
            {
                pushWakeup = this.CheckIfPushWakeUp(IntentAction);

                if (!pushWakeup)
                {
                    wakelocks.PartialWakeLockRelease();
                }
                else
                {
                    wakelocks.PartialWakeLockAcquire();
                }

                if (Baresip.IsInitiated())
                {
                    Baresip.Register();
                }

            }
        }

        /// <summary>
        /// Only clears the foreground flag; the backgrounding work waits for OnStop.
        /// </summary>
        public void OnPause()
        {

            this.activityInForeground = false;

        }

        public void OnStop()
        {
            this.activityInForeground = false;

            this.DoBackgroundingTasks();


        }

        /// <summary>
        /// With a call active, the partial wake lock is taken; with no call and no push wakeup,
        /// both locks are released. If registered and no wakeup countdown is running, it
        /// unregisters, so an app started by a wakeup stays registered through its ten-second
        /// window. Exceptions are reported instead of escaping the lifecycle call.
        /// </summary>
        private void DoBackgroundingTasks()
        {

            try
            {

                if (Baresip.IsInitiated() && this.MySoftphoneDevice != null)
                {
                    if (Baresip.Callactive())
                    {
                        wakelocks.PartialWakeLockAcquire();
                    }
                    else if (!pushWakeup)
                    {
                        wakelocks.FullWakeLockRelease();
                        wakelocks.PartialWakeLockRelease();
                    }

                    if (Baresip.Registered() && this.WakeupTimer == null)
                    {
                        Baresip.Unregister();
                    }
                }

            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("DoBackgroundingTasks", ex, true);
            }
        }

        /// <summary>
        /// Only a SOFTPHONE_REGISTER action counts as a wakeup: it restarts a one-shot ten-second
        /// timer and returns true. Any other action cancels a pending timer and returns false. The
        /// method does not set pushWakeup itself; callers store the result.
        /// </summary>
        public bool CheckIfPushWakeUp(string IntentAction)
        {
            Console.WriteLine("CheckIfPushWakeUp");
            if (IntentAction == "SOFTPHONE_REGISTER")
            {
                Console.WriteLine("its a wakeup!");

                if (this.WakeupTimer != null)
                {
                    WakeupTimer.Stop();
                    WakeupTimer.Dispose();
                    WakeupTimer = null;
                }

                // With AutoReset off, the timer fires once. Example: after a wakeup at 0 s with no
                // call, the app is sent back at 10 s. An outgoing or connected call before then
                // clears pushWakeup, and a call that is current at 10 s also stops it. A second
                // wakeup at 6 s restarts the full ten seconds.
                WakeupTimer = new Timer(10000);
                WakeupTimer.AutoReset = false;
                // The handler runs on a thread-pool thread, because the timer has no synchronizing
                // object. It disposes the timer first so that WakeupTimer reads as null
                // afterwards.
                WakeupTimer.Elapsed += new ElapsedEventHandler((sender, e) =>
                {
                    WakeupTimer.Stop();
                    WakeupTimer.Dispose();
                    WakeupTimer = null;

                    if (pushWakeup)
                    {
                        if (this.CurrentCall == null) // no activecall, do wakeup
                        {
                            // Clears the flag, marks the program paused and stopped, kills the
                            // services, moves the task back and releases both wake locks before
                            // unregistering.
                            pushWakeup = false;

                            ProgramManager.Paused = true;
                            ProgramManager.Stopped = true;
                            this.MainActivity.KillServices();
                            this.MainActivity.MoveTaskToBack(true);

                            wakelocks.PartialWakeLockRelease();
                            wakelocks.FullWakeLockRelease();

                            if (Baresip.Registered())
                            {
                                Baresip.Unregister();
                            }
                        }
                    }
                });
                WakeupTimer.Start();

                return true;
            }
            else
            {
                if (this.WakeupTimer != null)
                {
                    WakeupTimer.Stop();
                    WakeupTimer.Dispose();
                    WakeupTimer = null;
                }

                return false;
            }


        }

        /// <summary>
        /// Ignored until initialisation is done. A wakeup intent sets pushWakeup, takes the partial
        /// wake lock and returns there. Otherwise the notification actions answer, hang up or
        /// reopen the current call.
        /// </summary>
        public void HandleIntent(Intent intent)
        {

            if (!is_init)
            {
                return;
            }

            if (this.CheckIfPushWakeUp(intent.Action))
            {
                pushWakeup = true;

                if (wakelocks != null)
                {
                    wakelocks.PartialWakeLockAcquire();
                }

                return;
            }


            if (intent.Action == "SOFTPHONE_CALL_ANSWER")
            {
                this.AnswerCall(this.CurrentCall);
            }


            if (intent.Action == "SOFTPHONE_CALL_HANGUP")
            {
                this.HangupCall(this.CurrentCall);
            }
            if (intent.Action == "SOFTPHONE_OPEN_CALL")
            {
                if (this.CurrentCall != null)
                {
                    this.SetScreenOn(true);
                    this.SetCallPopup(this.CurrentCall);
                }
            }

        }


        /// <summary>
        /// While the current call has not ended, the persistent notification is replaced by an
        /// ongoing call notification on the "call" channel. Otherwise the call notification is
        /// removed and the persistent one is shown again.
        /// </summary>
        public void SetActiveCallNotification()
        {
            Android.App.NotificationManager notificationManager = (NotificationManager)solvelor.PeldaTro.Main.MainActivity.GetSystemService(Context.NotificationService);

            if (this.CurrentCall != null && this.CurrentCall.Ended == null)
            {
                var openCallIntent = new Intent(solvelor.PeldaTro.Main.MainActivity, solvelor.PeldaTro.Main.MainActivity.Class);
                openCallIntent.SetAction("SOFTPHONE_OPEN_CALL");
                // The three PendingIntents share request code 0 but carry different actions, so
                // Android keeps them apart. UpdateCurrent refreshes an existing one that matches.
                PendingIntent openCallPendingIntent = PendingIntent.GetActivity(solvelor.PeldaTro.Main.MainActivity, 0, openCallIntent, PendingIntentFlags.UpdateCurrent);

                // NotificationCompat priority 2 is the maximum level.
                int priority = 2;


                var softphoneCallNotification = new NotificationCompat.Builder(solvelor.PeldaTro.Main.MainActivity, "call")
                                                .SetAutoCancel(false)
                                                .SetContentIntent(openCallPendingIntent)
                                                .SetSmallIcon(Resource.Drawable.ic_call_white_24dp)
                                                .SetContentText(this.CurrentCall.DisplayName)
                                                .SetOngoing(true)
                                                .SetPriority(priority);


                var softphoneState = this.CurrentCall.GetState();


                var hangupIntent = new Intent(solvelor.PeldaTro.Main.MainActivity, solvelor.PeldaTro.Main.MainActivity.Class);
                hangupIntent.SetAction("SOFTPHONE_CALL_HANGUP");
                PendingIntent hangupPendingIntent = PendingIntent.GetActivity(solvelor.PeldaTro.Main.MainActivity, 0, hangupIntent, PendingIntentFlags.UpdateCurrent);

                // Ringing offers answer and hang up, while connected and paused calls offer only
                // ending the call. Other states get no title and no action buttons.
                if (softphoneState == SoftphoneCallState.Ringing)
                {
                    var answerIntent = new Intent(solvelor.PeldaTro.Main.MainActivity, solvelor.PeldaTro.Main.MainActivity.Class);
                    answerIntent.SetAction("SOFTPHONE_CALL_ANSWER");
                    PendingIntent answerPendingIntent = PendingIntent.GetActivity(solvelor.PeldaTro.Main.MainActivity, 0, answerIntent, PendingIntentFlags.UpdateCurrent);

                    softphoneCallNotification
                     .SetContentTitle(CurrentCall.GetStateRepresentation())
                     .AddAction(Resource.Drawable.ic_call_green, MainActivity.GetString(Resource.String.answer), answerPendingIntent)
                     .AddAction(Resource.Drawable.ic_call_end_white_24dp, MainActivity.GetString(Resource.String.hang_up), hangupPendingIntent);
                }
                else if (softphoneState == SoftphoneCallState.Connected)
                {
                    softphoneCallNotification
                    .SetContentTitle(CurrentCall.GetStateRepresentation())
                    .AddAction(Resource.Drawable.ic_call_end_white_24dp, MainActivity.GetString(Resource.String.softphone_menu_end_active_call), hangupPendingIntent);
                }
                else if (softphoneState == SoftphoneCallState.Paused)
                {
                    softphoneCallNotification
                    .SetContentTitle(CurrentCall.GetStateRepresentation())
                    .AddAction(Resource.Drawable.ic_call_end_white_24dp, MainActivity.GetString(Resource.String.softphone_menu_end_active_call), hangupPendingIntent);
                }


                notificationManager.Cancel(solvelor.PeldaTro.Main.NotificationPersistent);

                notificationManager.Notify(solvelor.PeldaTro.Main.NotificationSoftphoneCall, softphoneCallNotification.Build());

            }
            else
            {
                notificationManager.Cancel(solvelor.PeldaTro.Main.NotificationSoftphoneCall);

                solvelor.PeldaTro.Main.ShowPersistantNotification();
            }
        }

        /// <summary>
        /// Refreshes the call notification whenever the current call changes.
        /// </summary>
        protected override void CurrentCallUpdated(SoftphoneCall oldCall)
        {
            this.SetActiveCallNotification();

        }

        /// <summary>
        /// The popup counts as shown while its NavigationController is set. A null or terminated
        /// call pops it on the UI thread if it is shown; any other call presents it on the UI
        /// thread if it is not yet shown.
        /// </summary>
        public override void SetCallPopup(SoftphoneCall call)
        {

            if (sipCallpopup == null)
            {
                sipCallpopup = new SipCallPopup(MainActivity, MainActivity.FindViewById<LinearLayout>(Resource.Id.call_layout), call);
            }
            else
            {
                sipCallpopup.Call = call;
            }

            // sipCallpopup.Call was just set to call, so this condition comes down to a null call
            // or a terminated one.
            if ((call == null) || sipCallpopup.Call == call && call.GetState() == SoftphoneCallState.Terminated)
            {
                // close the popup
                if (sipCallpopup.NavigationController != null)
                {
                    MainActivity.RunOnUiThread(new Action(() =>
                    {
                        sipCallpopup.NavigationController.PopScreen(true);
                    }));
                }
            }
            else
            {
                if (sipCallpopup.NavigationController == null)
                {
                    MainActivity.RunOnUiThread(new Action(() =>
                    {
                        MainActivity.NavigationController.PresentScreen(sipCallpopup, true);
                    }));
                }
            }


        }


        /// <summary>
        /// Does nothing for a null call or one that has already ended. The ringer stops before
        /// Baresip answers.
        /// </summary>
        public override void AnswerCallAbstract(SoftphoneCall call)
        {
            if (call != null)
            {
                if (call.Ended == null)
                {
                    this.StopRinger();
                    Baresip.Answer(call.BaseCall);
                }
            }
        }


        /// <summary>
        /// Uses the same checks as answering: null or ended calls are ignored, and the ringer stops
        /// before Baresip hangs up.
        /// </summary>
        public override void HangupCallAbstract(SoftphoneCall call)
        {
            if (call != null)
            {
                if (call.Ended == null)
                {
                    this.StopRinger();
                    Baresip.Hangup(call.BaseCall);
                }
            }
        }


        /// <summary>
        /// Through the main handler, replaces the bar's contents with a fresh focused layout for
        /// the current call. With no current call, the bar is left as it was.
        /// </summary>
        protected override void UpdateNotificationBarAbstract()
        {
            ProgramManager.MainHandler.Run(delegate
            {
                LinearLayout NotificationBar = solvelor.PeldaTro.Main.MainActivity.FindViewById<LinearLayout>(Resource.Id.notificationBar);

                if (this.CurrentCall != null)
                {
                    Console.WriteLine("Current call");

                    NotificationBar.RemoveAllViews();
                    InSipCallLayout callLayout = new InSipCallLayout(MainActivity, this.CurrentCall);
                    callLayout.IsFocusedCallLayout = true;
                    NotificationBar.AddView(callLayout);
                }
            });

        }

        /// <summary>
        /// Posts a missed-call notification that opens the call log page once (OneShot) and clears
        /// the activities above it. The tag and id are fixed, so each new missed call replaces the
        /// previous notification.
        /// </summary>
        protected override void MissedCallAbstract(SoftphoneCall call)
        {
            Intent resultIntent = new Intent(MainActivity, typeof(solvelor.PeldaTro.Main));
            resultIntent.AddFlags(ActivityFlags.ClearTop);
            resultIntent.SetAction("OPEN_PAGE_CallLog");
            var resultPendingIntent = PendingIntent.GetActivity(MainActivity, 0, resultIntent, PendingIntentFlags.OneShot);

            var notification = new NotificationCompat.Builder(MainActivity, "msg")
                .SetSmallIcon(Resource.Drawable.message)
                .SetContentTitle(MainActivity.GetString(Resource.String.missed_call))
                .SetContentText(call.DisplayName)
                .SetAutoCancel(true)
                .SetSound(RingtoneManager.GetDefaultUri(RingtoneType.Notification))
                .SetContentIntent(resultPendingIntent);

            Android.App.NotificationManager notificationManager = (NotificationManager)MainActivity.GetSystemService(Context.NotificationService);
            notificationManager.Notify("missed_call", solvelor.PeldaTro.Main.NotificationSoftphoneMessage, notification.Build());


            // If the app was started by a wakeup and no other call is current, it is sent to the
            // background as the wakeup timer does. pushWakeup, the wake locks and the registration
            // are left as they are.
            if (pushWakeup)
            {
                if (this.CurrentCall == null || this.CurrentCall == call)
                {

                    ProgramManager.Paused = true;
                    ProgramManager.Stopped = true;
                    this.MainActivity.KillServices();
                    this.MainActivity.MoveTaskToBack(true);
                }
            }

        }



    }




}
