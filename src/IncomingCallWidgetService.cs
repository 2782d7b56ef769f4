/*
 * A service that draws a floating, draggable call-information widget over other apps. OnCreate
 * inflates the layout, attaches the drag listener and adds the view to the window manager, placing
 * it at the last saved position or at the centre. OnStartCommand fills the texts from intent
 * extras, picking a queue, transferred or outgoing layout. It also wires the hide button and, on
 * Android O and later, moves the service to the foreground with a notification. OnTouch moves the
 * window by the finger's travel, and OnDestroy saves the window position to shared preferences and
 * removes the view; _layoutParams is the state shared by creation, dragging and saving.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.Core.App;
using PeldaTro.CustomViews.Implementations;

namespace PeldaTro
{
    [Service]
    class IncomingCallWidgetService : Service, View.IOnTouchListener
    {
        IWindowManager _windowManager;
        WindowManagerLayoutParams _layoutParams;
        View _floatingView;
        /// <summary>
        /// Window position and raw finger position captured on touch down. Move offsets from these
        /// values instead of adding up per-event deltas.
        /// </summary>
        int _initialX;
        int _initialY;
        float _initialTouchX;
        float _initialTouchY;
        
        public override void  OnCreate()
        {
            base.OnCreate();
            try { 
                // Inflate the floating view layout we created  
                _floatingView = LayoutInflater.From(this).Inflate(Resource.Layout.IncomingCallWidget, null);
            
                // Add the touch listener to the floating view 
                SetTouchListener();


            
                ISharedPreferences sharedPreferences = PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
                // A value of -1 means no position has been stored yet. Both coordinates must be
                // stored for the saved spot to be used.
                int _widgetStartX = sharedPreferences.GetInt("widgetX", -1);
                int _widgetStartY = sharedPreferences.GetInt("widgetY", -1);

                // Initialize WindowManager and LayoutParams for the floating view  
                _layoutParams = new WindowManagerLayoutParams(
                        ViewGroup.LayoutParams.WrapContent,
                        ViewGroup.LayoutParams.WrapContent,
                        Build.VERSION.SdkInt >= BuildVersionCodes.O ? WindowManagerTypes.ApplicationOverlay : WindowManagerTypes.Toast,
                        WindowManagerFlags.NotFocusable | WindowManagerFlags.ShowWhenLocked,
                        Format.Translucent)
                { Gravity = GravityFlags.Center };

                // With Center gravity, X and Y are offsets from the screen centre. Without a saved
                // position they stay at 0 and the widget appears in the middle.
                if(_widgetStartX != -1 && _widgetStartY != -1)
                {
                    _layoutParams.X = _widgetStartX;
                    _layoutParams.Y = _widgetStartY;
                }

                // The view is added here, before any intent has filled it. OnStartCommand only
                // changes its contents.
                _windowManager = GetSystemService(WindowService).JavaCast<IWindowManager>();
                _windowManager.AddView(_floatingView, _layoutParams);
            }
            catch (Exception e)
            {
                // Errors during creation are reported, and on O and later the service leaves
                // foreground state.
                MyMainHandler.ReportExceptionSafe("widgetOnCreate", e);
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    StopForeground(true);
                }
            }
            
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            try { 
                Context context = Android.App.Application.Context;

                // With a null intent nothing is filled, but the method still returns
                // RedeliverIntent.
                if (intent != null)
                {   
                    // Set Theme
                    int arrowId = Resource.Mipmap.outline_call_missed_outgoing_white_24;
                    try { 
                        // The alternate colours and padding apply only when the lowercased app
                        // label equals a fixed name. The padding converts 10 dp to pixels with
                        // rounding, so density 2.75 gives 28 px.
                        if(this.ApplicationInfo.LoadLabel(this.PackageManager).ToLower().Equals("voicego")) {
                            _floatingView.FindViewById<ImageView>(Resource.Id.imageRedTriangle).SetBackgroundResource(Resource.Drawable.widget_triangle_red);
                            _floatingView.FindViewById<ImageView>(Resource.Id.imageArrow).SetBackgroundResource(Resource.Drawable.outline_call_missed_outgoing_orange_24);
                            _floatingView.FindViewById<LinearLayout>(Resource.Id.widget_background).SetBackgroundResource(Resource.Drawable.widget_background_voicego);
                            _floatingView.FindViewById<LinearLayout>(Resource.Id.widget_background).SetPadding((int)(10 * Resources.DisplayMetrics.Density + 0.5f),0,0,0);
                            _floatingView.FindViewById<TextView>(Resource.Id.textView_name).SetTextColor(Color.ParseColor("#ffffff"));
                            arrowId = Resource.Mipmap.outline_call_missed_outgoing_orange_24;
                        }
                    }
                    catch(Exception e)
                    {
                        // A theming failure is only logged, and the default look and the white
                        // arrow stay in place.
                        System.Console.WriteLine("theme error: " + e);
                    }

                    // Fill widgets
                    if (!intent.GetStringExtra("queueName").Equals(""))
                    {
                        // This is the queue branch, chosen when queueName is non-empty. It is
                        // tested before transferedFrom, so a call with both values shows the
                        // queue. Only this branch sets the arrow icon, using the themed arrowId.
                        // The name, pbx and branch extras must be present, because a missing extra
                        // returns null and Equals then throws into the outer catch.
                        _floatingView.FindViewById<ImageView>(Resource.Id.imageArrow).SetBackgroundResource(arrowId);
                        _floatingView.FindViewById<LinearLayout>(Resource.Id.linearLayout_transferedFrom).Visibility = ViewStates.Visible;
                        _floatingView.FindViewById<TextView>(Resource.Id.textView_transferedFrom).Text = intent.GetStringExtra("queueName");
                        _floatingView.FindViewById<TextView>(Resource.Id.textViewType).Text = context.Resources.GetString(Resource.String.inbound_call);
                        // When name and pbx are both empty, the number is shown in the name field
                        // and the number and pbx fields keep their layout text.
                        if (intent.GetStringExtra("name").Equals("") && intent.GetStringExtra("pbx").Equals(""))
                        {
                            _floatingView.FindViewById<TextView>(Resource.Id.textView_name).Text = intent.GetStringExtra("number");
                        }
                        else
                        {
                            _floatingView.FindViewById<TextView>(Resource.Id.textView_name).Text = intent.GetStringExtra("name");
                            _floatingView.FindViewById<TextView>(Resource.Id.textView_number).Text = intent.GetStringExtra("number");
                            // Keeps only the text before the first " (", so "Sales (12)" becomes
                            // "Sales". The outgoing branch shows pbx unsplit.
                            _floatingView.FindViewById<TextView>(Resource.Id.textView_pbx).Text = intent.GetStringExtra("pbx").Split(" (")[0];
                        }
                    }
                    else if (!intent.GetStringExtra("transferedFrom").Equals(""))
                    {
                        // Transferred branch, used when there is no queue name but transferedFrom
                        // is non-empty.
                        _floatingView.FindViewById<TextView>(Resource.Id.textViewType).Text = context.Resources.GetString(Resource.String.transfered_call);
                        _floatingView.FindViewById<LinearLayout>(Resource.Id.linearLayout_transferedFrom).Visibility = ViewStates.Visible;
                        _floatingView.FindViewById<TextView>(Resource.Id.textView_transferedFrom).Text = intent.GetStringExtra("transferedFrom");
                        if (intent.GetStringExtra("name").Equals("") && intent.GetStringExtra("pbx").Equals(""))
                        {
                            _floatingView.FindViewById<TextView>(Resource.Id.textView_name).Text = intent.GetStringExtra("number");
                        }
                        else
                        {
                            _floatingView.FindViewById<TextView>(Resource.Id.textView_name).Text = intent.GetStringExtra("name");
                            _floatingView.FindViewById<TextView>(Resource.Id.textView_number).Text = intent.GetStringExtra("number");
                            _floatingView.FindViewById<TextView>(Resource.Id.textView_pbx).Text = intent.GetStringExtra("pbx").Split(" (")[0];
                        }
                    }
                    else
                    {
                        // Outgoing branch. The transferred-from row keeps the visibility it has in
                        // the layout.
                        _floatingView.FindViewById<TextView>(Resource.Id.textViewType).Text = context.Resources.GetString(Resource.String.outgoing_call);
                        if (intent.GetStringExtra("name").Equals("") && intent.GetStringExtra("pbx").Equals(""))
                        {
                            _floatingView.FindViewById<TextView>(Resource.Id.textView_name).Text = intent.GetStringExtra("number");
                        }
                        else
                        {
                            _floatingView.FindViewById<TextView>(Resource.Id.textView_name).Text = intent.GetStringExtra("name");
                            _floatingView.FindViewById<TextView>(Resource.Id.textView_number).Text = intent.GetStringExtra("number");
                            _floatingView.FindViewById<TextView>(Resource.Id.textView_pbx).Text = intent.GetStringExtra("pbx");
                        }
                    }

                    // Clips the frame's children to the outline of its background, such as rounded
                    // corners.
                    _floatingView.FindViewById<FrameLayout>(Resource.Id.widget_background_frame).ClipToOutline = true;

                    Button btnClose = _floatingView.FindViewById<Button>(Resource.Id.button_hide);
                    btnClose.Click += (sender, e) =>
                    {
                        // Stopping the service runs OnDestroy, which saves the position and
                        // removes the floating view.
                        StopService(intent);
                    };

                    if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                    {

                        NotificationManager notificationManager = (NotificationManager)GetSystemService(NotificationService);

                        // On O and later a foreground service needs a notification on a channel.
                        // Creating a channel whose id already exists does nothing.
                        NotificationChannel chan = new NotificationChannel("callWidget", "Call Widget Channel", NotificationImportance.Default);
                        notificationManager.CreateNotificationChannel(chan);

                        NotificationCompat.Builder notificationBuilder = new NotificationCompat.Builder(this, "callWidget")
                            .SetSmallIcon(Resource.Mipmap.outline_call_missed_outgoing_white_24);

                        // Notification id 1 is fixed, so repeated starts replace the same
                        // notification.
                        StartForeground(1, notificationBuilder.Build());
                        // Sends a timestamped marker through the exception reporter so the widget
                        // start can be traced.
                        MyMainHandler.ReportExceptionSafe(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff") +  "WidgetService StartForeground called / done", new Exception("DebugCallWidget"), true);
                    }
                    else
                    {
                        MyMainHandler.ReportExceptionSafe(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff") + "WidgetService done", new Exception("DebugCallWidget"), true);
                    }
                }
            }
            catch (Exception e)
            {
                MyMainHandler.ReportExceptionSafe("widgetOnStartCommand", e);
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    StopForeground(true);
                }
            }

            // RedeliverIntent asks the system to restart the service and resend the last intent if
            // the system kills it.
            return StartCommandResult.RedeliverIntent;
        }

        public override IBinder OnBind(Intent intent)
        {
            // Binding is not supported, so clients can only start or stop the service.
            return null;
        }

        public bool OnTouch(View v, MotionEvent e)
        {
            try
            {
                switch (e.Action)
                {
                    // Returning true on Down is needed for the view to keep receiving the Move
                    // events of the same gesture. Other actions fall through and return false.
                    case MotionEventActions.Down:

                        // Record the position where you clicked at
                        _initialX = _layoutParams.X;
                        _initialY = _layoutParams.Y;
                        _initialTouchX = e.RawX;
                        _initialTouchY = e.RawY;
                        return true;
                    case MotionEventActions.Move:
                        // For example, a window at X=40 touched at RawX 300 and dragged to RawX
                        // 350 moves to X = 40 + 50 = 90.
                        _layoutParams.X = _initialX + (int)(e.RawX - _initialTouchX);
                        _layoutParams.Y = _initialY + (int)(e.RawY - _initialTouchY);
                        _windowManager.UpdateViewLayout(_floatingView, _layoutParams);
                        return true;
                }
            }
            catch(Exception err)
            {
                MyMainHandler.ReportExceptionSafe("widgetOnTouch", err);
            }
            
            return false;
        }

        private void SetTouchListener()
        {
            // Only the background frame responds to drags. The close button inside it keeps its
            // own click handling.
            var viewWidget = _floatingView.FindViewById<FrameLayout>(Resource.Id.widget_background_frame);
            viewWidget.SetOnTouchListener(this);
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            try
            {
                // _floatingView is null if inflation failed in OnCreate, in which case nothing is
                // saved or removed.
                if (_floatingView != null)
                {
                    ISharedPreferences sharedPreferences = PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
                    ISharedPreferencesEditor editor = sharedPreferences.Edit();
                    editor.PutInt("widgetX", _layoutParams.X);
                    editor.PutInt("widgetY", _layoutParams.Y);
                    // Apply, available from SDK 9, writes in the background. Commit writes
                    // synchronously and is used on older versions.
                    if ((int)Build.VERSION.SdkInt >= 9)
                    {
                        editor.Apply();
                    }
                    else
                    {
                        editor.Commit();
                    }

                    // Removing the view takes the overlay off the screen. The saved position is
                    // reused by the next OnCreate.
                    _windowManager.RemoveView(_floatingView);
                }
            }
            catch (Exception e)
            {
                MyMainHandler.ReportExceptionSafe("widgetOnDestroy", e);
            }
        }
    }
}
