/*
 * Full-screen view for one softphone call at a time. It shows the other party, state and duration,
 * and offers answer, hang up, speaker, hold, mute, transfer and an in-call keypad for DTMF.
 * Setting Call moves the invalidate event subscription onto the new call and queues a refresh of
 * the view, photo and keypad on the main handler. Call events then either refresh only the
 * duration or rerun Update, which maps the call state to the buttons shown and how they look.
 * Button handlers read _call when tapped, so they act on whatever call is current.
 */
using System;
using System.Text;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Provider;
using Android.Net;
using Android.Graphics;

using PeldaTro.CustomViews;

using GarneMex;
using GarneMex.SoftphoneManager;
using GarneMex.Contacts;
using GarneMex.Calls;
using PeldaTro.Handlers;
using PeldaTro.Pages;

using solvelor.PeldaTro;

namespace PeldaTro.Screens
{
    public class SipCallPopup : ScreenSolvelor
    {
        /// <summary>
        /// Backing field for Call; assign through the property so the event subscription moves with
        /// the call.
        /// </summary>
        SoftphoneCall _call = null;

        /// <summary>
        /// Assigning the same object does nothing. A different object, null included, unsubscribes
        /// the old call, subscribes the new one if it is non-null, and then runs callChanged.
        /// </summary>
        public SoftphoneCall Call
        {
            get
            {
                return _call;
            }
            set
            {
                bool changed = false;
                if (_call != value)
                {
                    if (_call != null)
                    {
                        _call.InvalidateEvent -= OnInvalidateCall;
                    }
                    if (value != null)
                    {
                        value.InvalidateEvent += OnInvalidateCall;
                    }
                    changed = true;
                }
                _call = value;
                if (changed)
                {
                    callChanged();
                }
            }
        }

        private Main MainActivity;

        // Views
        private TextView _title;
        private TextView _subTitle;
        private TextView _duration;
        private ImageView _image;
        private LinearLayout _hangupWrapper;
        private LinearLayout _answerWrapper;
        private LinearLayout _dialpadWrapper;
        private LinearLayout _outputWrapper;
        private LinearLayout _transferWrapper;
        private LinearLayout _pauseWrapper;
        private LinearLayout _micWrapper;

        private LinearLayout _callPadWrapp;
        private TextView _callPadNumberDisplay;

        // Buttons
        private ImageButton _hangupButton;
        private ImageButton _answerButton;
        private ImageButton _closeButton;
        private ImageButton _dialpadButton;
        private ImageButton _outputButton;
        private ImageButton _transferButton;
        private ImageButton _pauseButton;
        private ImageButton _micButton;
        private TextView _hangupButtonText;

        /// <summary>
        /// Label colors for each option: active while its feature is on (mic muted, call held,
        /// speaker on, keypad open), inactive otherwise.
        /// </summary>
        private Android.Graphics.Color activeColor;
        private Android.Graphics.Color inActiveColor;

        public SipCallPopup(Main activity, View rootView, SoftphoneCall call)
           : base((Activity)activity, rootView, "")
        {
            // The call screen hides both the title bar and the notification bar.
            ShowTitleBar = false;
            ShowNotificationBar = false;

            activeColor = Android.Graphics.Color.ParseColor("#3FA9F5");
            inActiveColor = Android.Graphics.Color.ParseColor("#CCCCCC");

            // ASSIGN ALL VIEWS
            MainActivity = activity;
            _title = activity.FindViewById<TextView>(Resource.Id.calls_popup_other_part_name);
            _subTitle = activity.FindViewById<TextView>(Resource.Id.calls_popup_other_part_status);
            _duration = activity.FindViewById<TextView>(Resource.Id.calls_popup_other_part_duration);
            _image = activity.FindViewById<ImageView>(Resource.Id.calls_popup_other_part_image);
            _hangupWrapper = activity.FindViewById<LinearLayout>(Resource.Id.call_popup_hangup_wrapper);
            _answerWrapper = activity.FindViewById<LinearLayout>(Resource.Id.call_popup_answer_wrapper);
            _dialpadWrapper = activity.FindViewById<LinearLayout>(Resource.Id.call_popup_dialpad_wrapper);
            _outputWrapper = activity.FindViewById<LinearLayout>(Resource.Id.call_popup_output_wrapper);
            _transferWrapper = activity.FindViewById<LinearLayout>(Resource.Id.call_popup_transfer_wrapper);
            _pauseWrapper = activity.FindViewById<LinearLayout>(Resource.Id.call_popup_pause_wrapper);
            _micWrapper = activity.FindViewById<LinearLayout>(Resource.Id.call_popup_mic_wrapper);

            // ASSIGN ALL BUTTONS

            _answerButton = activity.FindViewById<ImageButton>(Resource.Id.call_popup_answer);
            _hangupButton = activity.FindViewById<ImageButton>(Resource.Id.call_popup_hangup);
            _dialpadButton = activity.FindViewById<ImageButton>(Resource.Id.call_popup_dialpad);
            _outputButton = activity.FindViewById<ImageButton>(Resource.Id.call_popup_output);
            _transferButton = activity.FindViewById<ImageButton>(Resource.Id.call_popup_transfer);
            _pauseButton = activity.FindViewById<ImageButton>(Resource.Id.call_popup_pause);
            _micButton = activity.FindViewById<ImageButton>(Resource.Id.call_popup_mic);
            _hangupButtonText = activity.FindViewById<TextView>(Resource.Id.call_popup_hangup_text);

            // ADD BUTTON EVENTS
            _answerButton.Click += delegate {
                // These handlers use _call at tap time rather than the constructor argument, so
                // they follow later Call changes.
                ProgramManager.SoftphoneHandler.AnswerCall(_call);
            };
            _hangupButton.Click += delegate {
                ProgramManager.SoftphoneHandler.HangupCall(_call);
            };
            _closeButton = activity.FindViewById<ImageButton>(Resource.Id.calls_popup_close);
            _closeButton.Click += delegate {
                ProgramManager.MainHandler.Run(() => {
                    NavigationController.GoBack(true);
                });
            };
            _outputButton.Click += delegate {
                // Flips the shared speakerphone flag directly, then Update redraws the speaker
                // icon and label from that flag.
                MySoftphoneHandler.am.SpeakerphoneOn = !MySoftphoneHandler.am.SpeakerphoneOn;
                Update();
            };
            _transferButton.Click += delegate {
                // A failed transfer start only flashes an error message for 1000; the view is not
                // changed here.
                bool success = ProgramManager.SoftphoneHandler.StartTransfer(_call);
                if(!success)
                {
                    ProgramManager.MainHandler.FlashInfo(solvelor.PeldaTro.Main.MainActivity.GetString(Resource.String.ERROR_TRANSFER_TRANSFERFAILED), 1000);
                }
            };
            _pauseButton.Click += delegate {
                ProgramManager.SoftphoneHandler.ToggleHold(_call);
            };
            _micButton.Click += delegate {
                ProgramManager.SoftphoneHandler.ToggleMic(_call);
            };
            _dialpadButton.Click += delegate {
                // _callPadWrapp is looked up further down this constructor. This works because a
                // click can only arrive after the constructor has finished.
                if(_callPadWrapp.Visibility == ViewStates.Visible)
                {
                    closeDialpad();
                }
                else
                {
                    _callPadWrapp.Visibility = ViewStates.Visible;
                    _dialpadButton.SetImageResource(Resource.Drawable.callscreen_dialpad_on);
                    TextView dialpadText = activity.FindViewById<TextView>(Resource.Id.call_popup_dialpad_text);
                    dialpadText.SetTextColor(activeColor);
                }
            };

            _callPadWrapp = activity.FindViewById<LinearLayout>(Resource.Id.call_popup_pad_wrapp);
            _callPadNumberDisplay = activity.FindViewById<TextView>(Resource.Id.textview_keypad_display);


            // All twelve keypad buttons share one handler, which sends each button's own label as
            // the DTMF tone.
            Button button = (Button)activity.FindViewById(Resource.Id.btn_000);
            button.Click += PadNumberButtonPressed;
            button = (Button)activity.FindViewById(Resource.Id.btn_001);
            button.Click += PadNumberButtonPressed;
            button = (Button)activity.FindViewById(Resource.Id.btn_002);
            button.Click += PadNumberButtonPressed;
            button = (Button)activity.FindViewById(Resource.Id.btn_003);
            button.Click += PadNumberButtonPressed;
            button = (Button)activity.FindViewById(Resource.Id.btn_004);
            button.Click += PadNumberButtonPressed;
            button = (Button)activity.FindViewById(Resource.Id.btn_005);
            button.Click += PadNumberButtonPressed;
            button = (Button)activity.FindViewById(Resource.Id.btn_006);
            button.Click += PadNumberButtonPressed;
            button = (Button)activity.FindViewById(Resource.Id.btn_007);
            button.Click += PadNumberButtonPressed;
            button = (Button)activity.FindViewById(Resource.Id.btn_008);
            button.Click += PadNumberButtonPressed;
            button = (Button)activity.FindViewById(Resource.Id.btn_009);
            button.Click += PadNumberButtonPressed;
            button = (Button)activity.FindViewById(Resource.Id.btn_star);
            button.Click += PadNumberButtonPressed;
            button = (Button)activity.FindViewById(Resource.Id.btn_pound);
            button.Click += PadNumberButtonPressed;

            // Assigned last because the setter queues Update, which uses every view found above.
            Call = call;
        }

        private void PadNumberButtonPressed(object sender, EventArgs args)
        {
            // The label text, e.g. 5 for the five key, is passed to SendDTMF unchanged.
            string numberStr = ((Button)sender).Text;
            ProgramManager.SoftphoneHandler.SendDTMF(_call, numberStr);
        }

        /// <summary>
        /// Non-null args must be CallInvalidateEventArgs or the cast throws. A time update
        /// refreshes only the duration, and any other non-null update type is ignored. Null args
        /// mean a general change and queue a full Update.
        /// </summary>
        public void OnInvalidateCall(EventArgs args)
        {
            if(args != null)
            {
                CallInvalidateEventArgs invalidateArgs = (CallInvalidateEventArgs)args;
                if(invalidateArgs.TypeOfUpdate == "time")
                {
                    ProgramManager.MainHandler.Run(UpdateTime);
                    return;
                }
            }
            else
            {
                // Once the call has terminated, the popup unsubscribes so no further events from
                // that call reach it; _call itself still points to the call.
                if(_call?.GetState() == SoftphoneCallState.Terminated)
                {
                    _call.InvalidateEvent -= OnInvalidateCall;
                }

                ProgramManager.MainHandler.Run(Update);
            }
        }

        /// <summary>
        /// Does nothing without a call. Ringing shows hang up, and for incoming calls also answer
        /// with a cancel label. Connected and paused show hang up with the hangup label plus the
        /// advanced options. Terminated hides answer and hang up. Any other state leaves those
        /// wrappers as they were and hides the advanced options.
        /// </summary>
        public void Update() {
            if(_call == null) {
                return;
            }

            _title.Text = _call.GetOtherPartRepresentation();
            _subTitle.Text = _call.GetStateRepresentation();

            WebCall webCall = ProgramManager.SoftphoneHandler.GetWebCallBasedOnSoftphoneCall(_call);

            // CHECK MAIN STATE
            SoftphoneCallState mainState = _call.GetState();

            bool showAdvanced = false;

            if (mainState == SoftphoneCallState.Ringing)
            {
                _hangupWrapper.Visibility = ViewStates.Visible;
                if(_call.Incoming)
                {
                    _answerWrapper.Visibility = Android.Views.ViewStates.Visible;
                    _hangupButtonText.Text = MainActivity.GetString(Resource.String.call_hangup_screen_cancel);
                }
                else
                {
                    _answerWrapper.Visibility = Android.Views.ViewStates.Gone;
                    _hangupButtonText.Text = MainActivity.GetString(Resource.String.call_hangup_screen_hangup);
                }
                // Invisible rather than Gone keeps the duration's space reserved in the layout.
                _duration.Visibility = ViewStates.Invisible;
            }
            else if (mainState == SoftphoneCallState.Connected)
            {
                _duration.Visibility = ViewStates.Visible;
                _hangupWrapper.Visibility = ViewStates.Visible;
                _hangupButtonText.Text = MainActivity.GetString(Resource.String.call_hangup_screen_hangup);
                _answerWrapper.Visibility = Android.Views.ViewStates.Gone;
                showAdvanced = true;
            }
            else if (mainState == SoftphoneCallState.Terminated)
            {
                _hangupWrapper.Visibility = ViewStates.Gone;
                _answerWrapper.Visibility = Android.Views.ViewStates.Gone;
                _duration.Visibility = ViewStates.Invisible;
            }
            else if (mainState == SoftphoneCallState.Paused)
            {
                _duration.Visibility = ViewStates.Visible;
                _hangupWrapper.Visibility = ViewStates.Visible;
                _hangupButtonText.Text = MainActivity.GetString(Resource.String.call_hangup_screen_hangup);
                _answerWrapper.Visibility = Android.Views.ViewStates.Gone;
                showAdvanced = true;
            }

            // SHOW / HIDE ADVANCED BUTTONS
            if(showAdvanced)
            {
                _dialpadWrapper.Visibility = ViewStates.Visible;
                _outputWrapper.Visibility = ViewStates.Visible;
                _pauseWrapper.Visibility = ViewStates.Visible;
                _transferWrapper.Visibility = ViewStates.Visible;
                _micWrapper.Visibility = ViewStates.Visible;

                // Each option's icon and label color mirror the call or speaker state; for
                // example, a muted call shows the muted mic icon with the active label color.
                _micButton.SetImageResource(_call.AudioMute ? Resource.Drawable.callscreen_mic_muted : Resource.Drawable.callscreen_mic);

                TextView callscreenMicShowTest = MainActivity.FindViewById<TextView>(Resource.Id.call_popup_mic_text);
                callscreenMicShowTest.SetTextColor(_call.AudioMute ? activeColor : inActiveColor);

                _pauseButton.SetImageResource(_call.Paused ? Resource.Drawable.callscreen_play : Resource.Drawable.callscreen_pause);
                TextView calscreenPauseText = MainActivity.FindViewById<TextView>(Resource.Id.call_popup_pause_text);
                calscreenPauseText.SetTextColor(_call.Paused ? activeColor : inActiveColor);

                bool speaker = MySoftphoneHandler.am.SpeakerphoneOn;
                _outputButton.SetImageResource(speaker ? Resource.Drawable.callscreen_speaker_on : Resource.Drawable.callscreen_speaker);
                TextView callscreenOpsText = MainActivity.FindViewById<TextView>(Resource.Id.call_popup_output_text);
                callscreenOpsText.SetTextColor(speaker ? activeColor : inActiveColor);
            }
            else
            {
                _dialpadWrapper.Visibility = ViewStates.Gone;
                _outputWrapper.Visibility = ViewStates.Gone;
                _pauseWrapper.Visibility = ViewStates.Gone;
                _transferWrapper.Visibility = ViewStates.Gone;
                _micWrapper.Visibility = ViewStates.Gone;
            }

            // Without a matching web call, transfer is dimmed to 0.1 alpha but stays visible and
            // clickable while advanced options are shown.
            if (webCall != null)
            {
                _transferWrapper.Alpha = 1.0f;
            }
            else
            {
                _transferWrapper.Alpha = 0.1f;
            }

            // FOR PAD ADVANCED
            _callPadNumberDisplay.Text = _call.DTMFSent;
            // The keypad display is set from the call's DTMFSent before the duration is refreshed.
            UpdateTime();
        }

        /// <summary>
        /// Also called alone for time events, so it touches only the duration text, which stays
        /// blank without a call.
        /// </summary>
        public void UpdateTime()
        {
            if(_call != null)
            {
                _duration.Text = _call.Duration;
            }
            else
            {
                _duration.Text = "";
            }
        }

        /// <summary>
        /// Prefers the app contact's photo, taken from the user or phonebook photo folder depending
        /// on whether the contact ID starts with extension. A missing file is queued for download
        /// and the placeholder is shown meanwhile. The phone contact's image URI is read through
        /// MediaStore only when there is no app contact. Any exception is reported and also ends
        /// with the placeholder image.
        /// </summary>
        private void UpdateOtherPartImage()
        {
            Bitmap bitmap = null;

            try
            {
                if (_call != null && _call.OtherPartContact != null)
                {
                    if (!string.IsNullOrEmpty(_call.OtherPartContact.PhotoFileName))
                    {
                        MainHandler.ImageFolder folder;
                        // Ordinal comparison keeps the prefix check independent of the current
                        // culture.
                        folder = _call.OtherPartContact.ID.StartsWith("extension", StringComparison.Ordinal) ? MainHandler.ImageFolder.userphoto : MainHandler.ImageFolder.phonebookphoto;

                        if (ProgramManager.MainHandler.ImageExists(folder, _call.OtherPartContact.PhotoFileName))
                        {
                            bitmap = BitmapFactory.DecodeFile(ProgramManager.MainHandler.GetImageFullPath(folder, _call.OtherPartContact.PhotoFileName));
                        }
                        else
                        {
                            ProgramManager.ImageWorker.QueueImageDownload(_call.OtherPartContact.PhotoFileName);
                        }
                    }
                }
                else if (_call != null && _call.OtherPartPhoneContact != null)
                {
                    if (_call.OtherPartPhoneContact.ImageUri != null)
                    {
                        bitmap = MediaStore.Images.Media.GetBitmap(solvelor.PeldaTro.Main.MainActivity.ContentResolver, Android.Net.Uri.Parse(_call.OtherPartPhoneContact.ImageUri));
                    }
                }
            }
            catch (Exception e)
            {
                ProgramManager.MainHandler.ReportException("UpdateOtherPartImage", e, true);
            }

            if (bitmap != null)
            {
                _image.SetImageBitmap(bitmap);
            }
            else
            {
                bitmap = BitmapFactory.DecodeResource(MainActivity.Resources, Resource.Drawable.quamenia_unknown);
                _image.SetImageBitmap(bitmap);
            }
        }

        /// <summary>
        /// Hides the keypad and resets its icon and label to the inactive look.
        /// </summary>
        private void closeDialpad()
        {
            _callPadWrapp.Visibility = ViewStates.Gone;
            _dialpadButton.SetImageResource(Resource.Drawable.callscreen_dialpad);
            TextView dialpadText = MainActivity.FindViewById<TextView>(Resource.Id.call_popup_dialpad_text);
            dialpadText.SetTextColor(inActiveColor);
        }

        /// <summary>
        /// All three steps touch views, so they are posted through MainHandler.Run. Closing the
        /// keypad means a newly assigned call starts with it hidden.
        /// </summary>
        private void callChanged()
        {
            ProgramManager.MainHandler.Run(() => 
            {
                Update();
                UpdateOtherPartImage();
                closeDialpad();
            });
        }

        public override void OnScreenLoaded()=>
            base.OnScreenLoaded ();

        /// <summary>
        /// Refreshes from the current call so the view matches the call's state at the moment the
        /// screen is shown.
        /// </summary>
        public override void OnScreenWillAppear() {
            base.OnScreenWillAppear ();
            Update();
        }

        public override void OnScreenDidDisappear()=>
            base.OnScreenDidDisappear ();

        public override void OnScreenWillDisappear()=>
            base.OnScreenWillDisappear ();
    }
}
