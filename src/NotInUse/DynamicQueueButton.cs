/*
 * A queue row button combining a QueueButton icon with a hidden label, driven by the same 300 ms
 * tick scheme as the call button. In transfer mode a press shows the transfer label and starts the
 * timer, and holding to the third tick transfers to the queue's Extension. Outside transfer mode
 * the timer is not started. There, releasing the press opens a dialog for changing the status on
 * the queue, and the choice is passed by index to ProgramManager.PageQueues. The dialog is kept so
 * that CloseActionSheet can dismiss it from outside.
 */
using System;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Graphics;
using Android.Support.V4.App;

using Xamarin.Mobile;
using Android.Runtime;
using Android.Content.Res;
using Android.Provider;
using Android.Support.V4.View;
using solvelor.PeldaTro;
using GarneMex;
using PeldaTro.Screens;
using Android.Content.PM;
using Android.Telephony;
using Android.Views.InputMethods;
using GarneMex.Messages;
using System.Threading;
using System.Timers;
using Android.Telecom;
using Android.Util;
using GarneMex.Networking;
using PhoneNumbers;
using GarneMex.Queues;
using Timer = System.Timers.Timer;

namespace PeldaTro.NotInUse
{
    public class DynamicQueueButton : LinearLayout
    {
        /// <summary>
        /// The last dialog shown, kept so CloseActionSheet can cancel it; it is null until the
        /// first dialog opens.
        /// </summary>
        AlertDialog alert;

        bool cancelled;
        bool triggered;
        bool down;

        Timer myTimer;//timer
        int clockNum;//timer
        int moves;

        TextView text;
        Context ctx;

        /// <summary>
        /// Holds the Queue in lQueue. Owners set it and call SetIcon after construction, and both
        /// openActionSheet and the transfer read it.
        /// </summary>
        public QueueButton btn;

        void Initialize(Context context)
        {
            ctx = context;
            myTimer = new Timer(300);
            myTimer.Elapsed += (sender, e) => { handleElapsedTime(); };
            LayoutParameters = new LinearLayout.LayoutParams(LayoutParams.WrapContent, LayoutParams.MatchParent);
            Orientation = Android.Widget.Orientation.Horizontal;



            btn = new QueueButton(context);
            btn.LayoutParameters = new LinearLayout.LayoutParams(LayoutParams.WrapContent, LayoutParams.MatchParent);
            // Padding is given in dp converted to pixels, 10 dp on the left and 3 dp on the right:
            // for example 30 and 9 pixels at density 3.
            btn.SetPadding((int)(Resources.DisplayMetrics.Density * 10), 0,(int)( Resources.DisplayMetrics.Density * 3), 0);//left, 0, right, 0
            btn.SetScaleType(ImageView.ScaleType.FitCenter);
            AddView(btn);

            text = new TextView(context);
            text.LayoutParameters = new LinearLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
            text.Visibility = ViewStates.Gone;
            text.SetBackgroundColor(Color.White);
            text.Gravity = GravityFlags.Center;
            AddView(text);

        }

        /// <summary>
        /// Only the transfer path exists here. Since the timer runs only in transfer mode, the
        /// third tick of a held press transfers to the queue extension, and the fourth resets the
        /// view and stops the timer.
        /// </summary>
        void handleElapsedTime()
        {
            clockNum++;

            ProgramManager.MainHandler.Run(() =>
            {

                if (!cancelled && down && clockNum == 3)
                {
                    triggered = true;

                    if (ProgramManager.InTransferMode != null)
                    {
                        text.Text = "Kopplar";

                        ProgramManager.CallHandler.MakeTransfer(btn.lQueue.Extension);
                    }
                }
                else if (clockNum == 4)
                {
                    Reset();
                    stopTimer();
                }



            });
        }


        void stopTimer()
        {
            myTimer.Enabled = false;
            clockNum = 0;
        }



        void cancel()
        {
            Console.WriteLine("TouchesCancelled");
            cancelled = true;
        }


        public void Reset()
        {
            LayoutParameters = new LayoutParams(LayoutParams.WrapContent, LayoutParams.MatchParent);
            text.Visibility = ViewStates.Gone;


        }



        public DynamicQueueButton(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {

        }

        public DynamicQueueButton(Context context) : base(context)
        {
            Initialize(context);
        }


        public override bool OnTouchEvent(MotionEvent e)
        {
            Console.WriteLine("CallButton OnTouchEvent");
            switch (e.Action)
            {
                case MotionEventActions.Down:
                    moves = 0;
                    cancelled = false;
                    triggered = false;
                    down = true;

                    stopTimer();

                    // The timer is started only in transfer mode, so outside it clockNum stays 0
                    // for the whole press.
                    if (ProgramManager.InTransferMode != null)
                    {
                        text.SetTextColor(Android.Graphics.Color.ParseColor("#4FC602"));
                        text.Text = ctx.GetString(Resource.String.Transfer);
                        myTimer.Enabled = true;
                    }


                    text.LayoutParameters = new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
                    text.Visibility = ViewStates.Visible;

                    LayoutParameters = new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);

                    return true;
                case MotionEventActions.Move:
                    moves++;
                    if (moves > 10)
                    {
                        down = false;
                        cancelled = true;
                        Reset();
                    }

                    break;

                case MotionEventActions.Up:
                    down = false;

                    // Outside transfer mode clockNum is 0 and triggered is false. Any release not
                    // cancelled by movement or by Cancel therefore collapses the view and then
                    // opens the status dialog.
                    if (ProgramManager.InTransferMode == null)
                    {
                        if (!triggered && !cancelled && clockNum < 3)
                        {
                            Reset();
                            stopTimer();
                            openActionSheet();
                        }
                    }

                    break;

                case MotionEventActions.Cancel:
                    down = false;
                    cancelled = true;
                    Reset();
                    break;

                case MotionEventActions.Outside:
                    down = false;
                    cancelled = true;
                    Reset();
                    break;
            }



            return false;
        }

        void openActionSheet()
        {
            AlertDialog.Builder b = new AlertDialog.Builder(new ContextThemeWrapper(ctx, Android.Resource.Style.ThemeDeviceDefaultLight));
            b.SetTitle("Set your status for " + btn.lQueue.Name);
            // The status is read once when the dialog opens and is passed back with the choice, so
            // the meaning of the index follows it. Offline offers login at 0; Online offers pause
            // at 0 and logout at 1; Paused offers resume at 0 and logout at 1.
            QueueStatus qs = btn.lQueue.GetQueueStatus();
            string[] items = null;
            if (qs == QueueStatus.Offline)
            {
                items = new string[] { ProgramManager.MainHandler.GetStringByKeyName("login")};
            }
            if (qs == QueueStatus.Online)
            {
                items = new string[]{ProgramManager.MainHandler.GetStringByKeyName("pause"),
                ProgramManager.MainHandler.GetStringByKeyName("logout")};
            }
            if (qs == QueueStatus.Paused)
            {
              items = new string[]{ProgramManager.MainHandler.GetStringByKeyName("resume"), 
                              ProgramManager.MainHandler.GetStringByKeyName("logout")};
            }

                b.SetItems(items, (sender, e) =>
                {
                    // Errors from the status change are caught and written to the console, so they
                    // do not escape the dialog callback.
                    try
                    {
                        if (e.Which < items.Length)
                        {
						    ProgramManager.PageQueues.HandleQueueStatusChanged(btn.lQueue, qs, e.Which);
                        }
                    }
                    catch (Exception error)
                    {
                        Console.WriteLine(error.Message);
                    }
                });
                b.SetNegativeButton(Resource.String.Cancel, (s, e) => { });

            // Create and then Show, rather than Builder.Show, so the dialog instance can be kept
            // in alert.
            alert = b.Create();
            alert.Show();
        }

        /// <summary>
        /// Cancels the last dialog shown; it does nothing before the first dialog has opened.
        /// </summary>
        public void CloseActionSheet()
        {
            if (alert != null)
            {
                alert.Cancel();
            }
        }
    }
}
