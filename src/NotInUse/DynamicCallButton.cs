/*
 * A press-and-hold call button: touching down expands the view and shows a label, and a 300 ms
 * timer counts ticks while the finger stays down. At the third tick, about 900 ms, an uncancelled
 * hold transfers to Number when ProgramManager.InTransferMode is set and calls Number otherwise.
 * The fourth tick collapses the view and stops the timer. In transfer mode a quick release instead
 * opens a dialog to transfer or attend. The cancelled, triggered and down flags are shared between
 * touch handling and the timer callbacks.
 */
using System;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.Runtime;
using solvelor.PeldaTro;
using GarneMex;
using Timer = System.Timers.Timer;

namespace PeldaTro.NotInUse
{
    public class DynamicCallButton : LinearLayout
    {
        bool cancelled;
        bool triggered;
        bool down;

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why
        /// handleElapsedTime posts its UI work through ProgramManager.MainHandler.
        /// </summary>
        Timer myTimer;
        /// <summary>
        /// Ticks since the timer was last enabled; stopTimer resets it to 0.
        /// </summary>
        int clockNum;
        /// <summary>
        /// Move events in the current gesture; more than 10 cancels the press.
        /// </summary>
        int moves;

        TextView text;
        Context ctx;

        public string Number;

        public DynamicCallButton(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {

        }

        public DynamicCallButton(Context context) : base(context)
        {
            Initialize(context);
        }

        void Initialize(Context context)
        {
            ctx = context;
            myTimer = new Timer(300);
            myTimer.Elapsed += (sender, e) => { handleElapsedTime(); };
            // Starts at its wrapped width, and the label has zero width and stays hidden until a
            // press expands both.
            LayoutParameters = new LinearLayout.LayoutParams(LayoutParams.WrapContent, LayoutParams.MatchParent);
            Orientation = Android.Widget.Orientation.Horizontal;

            text = new TextView(context);
            text.LayoutParameters = new LinearLayout.LayoutParams(0, LayoutParams.MatchParent);
            text.Visibility = ViewStates.Gone;
            text.SetBackgroundColor(Color.White);
            text.Gravity = GravityFlags.Center;
            AddView(text);
        }

        /// <summary>
        /// Counts the tick on the timer thread and checks the state on the main thread. Trace: with
        /// Down at 0 ms, ticks come at 300, 600 and 900 ms. At 900 ms clockNum is 3 and, if the
        /// finger is still down, the action runs. At 1200 ms clockNum is 4, so the view resets and
        /// the timer stops whether or not the action ran.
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

                        ProgramManager.CallHandler.MakeTransfer(Number);
                    }
                    else
                    {
                        text.Text = "Ringer";

                        ProgramManager.CallHandler.CallNumber(Number);
                    }
                }
                else if (clockNum == 4)
                {
                    Reset();
                    stopTimer();
                }
            });
        }

        /// <summary>
        /// Zeroing the count lets the next press start again from tick 0.
        /// </summary>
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

        /// <summary>
        /// Returns the button to its wrapped width and hides the label; the timer keeps running
        /// until stopTimer is called.
        /// </summary>
        public void Reset()
        {
            LayoutParameters = new LayoutParams(LayoutParams.WrapContent, LayoutParams.MatchParent);
            text.Visibility = ViewStates.Gone;
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            Console.WriteLine("CallButton OnTouchEvent");
            switch (e.Action)
            {
                // Returning true from Down is what makes Android deliver the Move, Up and Cancel
                // events of the same gesture to this view.
                case MotionEventActions.Down:
                    Console.WriteLine("CallButton MotionEventActions.Down");
                    moves = 0;
                    cancelled = false;
                    triggered = false;
                    down = true;

                    // Clears any tick count left from an earlier press before the timer is started
                    // again below.
                    stopTimer();

                    if (ProgramManager.InTransferMode == null)
                    {
                        text.SetTextColor(Android.Graphics.Color.ParseColor("#3FA9F5"));
                        text.Text = ctx.GetString(Resource.String.Attend);
                    }
                    else
                    {
                        text.SetTextColor(Android.Graphics.Color.ParseColor("#4FC602"));
                        text.Text = ctx.GetString(Resource.String.Transfer);
                    }

                    // The button and its label expand to fill the row while the press lasts.
                    text.LayoutParameters = new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
                    text.Visibility = ViewStates.Visible;

                    LayoutParameters = new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);

                    myTimer.Enabled = true;
                    return true;
                case MotionEventActions.Move:
                    Console.WriteLine("CallButton MotionEventActions.Move");

                    moves++;
                    // Small finger jitter is tolerated, but the eleventh Move event cancels the
                    // press, so the third tick then does nothing.
                    if (moves > 10)
                    {
                        down = false;
                        cancelled = true;
                        Reset();
                    }

                    break;

                case MotionEventActions.Up:
                    Console.WriteLine("CallButton MotionEventActions.Up");
                    down = false;

                    if (ProgramManager.InTransferMode != null)
                    {
                        // The dialog opens only on a release before the third tick, with no action
                        // taken and no cancel. Outside transfer mode a quick release does nothing.
                        if (!triggered && !cancelled && clockNum < 3)
                        {
                            openActionSheet();
                        }
                    }

                    break;

                case MotionEventActions.Cancel:
                    Console.WriteLine("CallButton MotionEventActions.Cancel");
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
            // The chosen item is matched by its localized text rather than by its index, so the
            // two strings must differ.
            AlertDialog.Builder b = new AlertDialog.Builder(new ContextThemeWrapper(ctx, Android.Resource.Style.ThemeDeviceDefaultLight));
            b.SetTitle(Number);
            string[] items = new string[] { ctx.GetString(Resource.String.TransferNumber), ctx.GetString(Resource.String.AttendNumber) };

            b.SetItems(items, (sender, e) =>
            {
                if (e.Which < items.Length)
                {
                    if (items[e.Which] == ctx.GetString(Resource.String.TransferNumber))
                    {
                        ProgramManager.CallHandler.MakeTransfer(Number);
                    }
                    else if (items[e.Which] == ctx.GetString(Resource.String.AttendNumber))
                    {
                        ProgramManager.CallHandler.AttendNumber(Number);
                    }
                }
            });
            b.SetNegativeButton(Resource.String.Cancel, (s, e) => { });

            b.Show();
        }
    }
}
