/*
 * Shows one call as a row: an outer layout whose background drawable reflects the call's state
 * wraps a custom-drawn view that paints the caller's name, the duration, the localized state and
 * the other party. While it is attached to a window, the outer layout listens to the call's
 * InvalidateEvent, and through the main handler it refreshes its background and redraws the
 * details. A click first completes a pending transfer if the main activity holds a target,
 * otherwise opens the softphone popup for a matching softphone call, and only when neither applies
 * shows a dialog of call actions built from the call handler's button keys.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Text;
using GarneMex;
using GarneMex.Calls;
using GarneMex.Contacts;
using GarneMex.SoftphoneManager;
using solvelor;
using solvelor.PeldaTro;
using PeldaTro.Screens;

namespace PeldaTro.CustomViews
{
    public class InCallLayoutDetails : View
    {
        public WebCall Call;
        string viewstate;
        /// <summary>
        /// Used on every Draw to produce the displayed name; the callback it receives repaints this
        /// view.
        /// </summary>
        private NamedPhoneNumber NamedPhoneNumber = new NamedPhoneNumber();
        public Paint p;

        public InCallLayoutDetails(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {

        }

        public InCallLayoutDetails(Context context, WebCall call) : base(context)
        {
            Call = call;

            p = new Paint();
            p.AntiAlias = true;
            LinearLayout.LayoutParams lp = new LinearLayout.LayoutParams(Android.Views.ViewGroup.LayoutParams.FillParent, (int)(50 * this.Context.Resources.DisplayMetrics.Density), 1f);
            LayoutParameters = lp;
        }

        public override void Draw(Canvas canvas)
        {
            base.Draw(canvas);

            p.TextSize = 15 * this.Context.Resources.DisplayMetrics.Density;

            viewstate = Call.State();
            // The state text is recomputed on every draw. The four known states map to localized
            // strings, in_queue also gets the queue name appended, and any other state is drawn as
            // its raw value.
            if (viewstate == "in_queue")
            {
                viewstate = Context.GetString(Resource.String.in_queue) + " " + Call.Queue;
            }
            else if (viewstate == "active")
            {
                viewstate = Context.GetString(Resource.String.active);
            }
            else if (viewstate == "hold")
            {
                viewstate = Context.GetString(Resource.String.on_hold);
            }
            else if (viewstate == "calling")
            {
                viewstate = Context.GetString(Resource.String.calling);
            }

            // While any call is in transfer mode, all text turns white and a hint to pick another
            // call is appended to the state line.
            if (ProgramManager.InTransferMode != null)
            {
                p.Color = Color.White;
                viewstate = viewstate + " - " + Context.GetString(Resource.String.in_transfer_mode_click_other_call);
            }
            else
            {
                p.Color = Color.Black;
            }

            p.FakeBoldText = true;
            // The duration is right-aligned: its measured width plus a 10 dp margin is subtracted
            // from the view width. The first line's baseline is at 22 dp.
            canvas.DrawText(Call.Duration, this.Width - p.MeasureText(Call.Duration) - 10 * this.Context.Resources.DisplayMetrics.Density, 22 * this.Context.Resources.DisplayMetrics.Density, p);

            // The callback uses PostInvalidate, which Android allows from any thread, and it
            // schedules another Draw.
            string nameToDisplay = this.NamedPhoneNumber.GenerateName(Call.Number, Call.Name, phone =>
            {
                this.PostInvalidate();
            });
            canvas.DrawText(nameToDisplay, 10 * this.Context.Resources.DisplayMetrics.Density, 22 * this.Context.Resources.DisplayMetrics.Density, p);


            p.FakeBoldText = false;
            // The second line uses a 39 dp baseline and drops the fake bold.
            canvas.DrawText(viewstate, 10 * this.Context.Resources.DisplayMetrics.Density, 39 * this.Context.Resources.DisplayMetrics.Density, p);

            // Falls back to OtherNumber when Other is null or empty, and is right-aligned the same
            // way as the duration.
            String other = String.IsNullOrEmpty(Call.Other) ? Call.OtherNumber : Call.Other;
            canvas.DrawText(other, this.Width - p.MeasureText(other) - 10 * this.Context.Resources.DisplayMetrics.Density, 39 * this.Context.Resources.DisplayMetrics.Density, p);
        }
    }
    public class InCallLayout : LinearLayout
    {
        public WebCall Call;
        InCallLayoutDetails details;

        public InCallLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public InCallLayout(Context context, WebCall call) : base(context)
        {
            Call = call;
            Init(context);
        }

        private void Init(Context context)
        {
            this.SetBackground();
            var details = new InCallLayoutDetails(context, Call);
            this.details = details;

            this.Orientation = Android.Widget.Orientation.Vertical;

            // The details view sits inside an extra full-width, wrap-height container. Its weight
            // of 1 lets it fill that row.
            LinearLayout.LayoutParams ilp = new LinearLayout.LayoutParams(-1, -2);
            LinearLayout insertinto = new LinearLayout(context);
            insertinto.LayoutParameters = ilp;
            insertinto.AddView(details);
            this.AddView(insertinto);

            Click += (object sender, EventArgs args) =>
            {
                // A non-empty transferInActiveCalls holds a waiting transfer target. This call's
                // ID is transferred to it, the notification count and stored target are cleared,
                // the screen goes back, and no dialog opens.
                if (!String.IsNullOrEmpty(Main.MainActivity.transferInActiveCalls))
                {
                    ProgramManager.CallHandler.MakeTransfer(Call.ID, Main.MainActivity.transferInActiveCalls);

                    Main.MainActivity.FindViewById<TextView>(Resource.Id.notifications_count).Text = "";
                    Main.MainActivity.transferInActiveCalls = "";
                    Main.MainActivity.NavigationController.GoBack(false);
                    return;
                }

                //Don't show options window on incoming calls.
                var call = ProgramManager.SoftphoneHandler.GetSofphoneCallBasedOnWebCall(Call);
                // When a softphone call matches this web call, its popup is shown instead of the
                // options dialog.
                if (call != null)
                {
                    // Show the call popup instead.
                    ProgramManager.SoftphoneHandler.SetCallPopup(call);

                    return;
                }

                builder = new AlertDialog.Builder(new ContextThemeWrapper(Main.MainActivity, Android.Resource.Style.ThemeDeviceDefaultLight));

                builder.SetTitle(String.IsNullOrEmpty(Call.Name) ? Call.Number : Call.Name);

                // A focused layout outside transfer mode also gets the show_all_calls key. Each
                // key is turned into display text in order, so btns and btns_tmp share indexes.
                List<String> btns_tmp = ProgramManager.CallHandler.GetCallButtons(Call);
                if(IsFocusedCallLayout && ProgramManager.InTransferMode == null)
                {
                    btns_tmp.Add("show_all_calls");
                }
                String[] btns = new String[btns_tmp.Count];
                for (int i = 0; i < btns_tmp.Count; i++)
                {
                    btns[i] = ProgramManager.MainHandler.GetStringByKeyName(btns_tmp[i]);
                }
                builder.SetItems(btns, (s, e) =>
                {
                    // The chosen entry is compared with the key lookup of the show_all_calls
                    // resource string. A match opens the full active call list with a back button
                    // instead of running an action.
                    if (e.Which < btns_tmp.Count && Call != null)
                    {
                        if(btns[e.Which] == ProgramManager.MainHandler.GetStringByKeyName(context.GetString(Resource.String.show_all_calls)))
                        {
                            TopBarButton back = new TopBarButton(context, Resources.GetString(Resource.String.back_button_text));
                            back.Click += Main.MainActivity.BackButtonPressed;
                            Main.MainActivity.NavigationController.PresentScreen(new ActiveCallsScreen(Main.MainActivity, Main.MainActivity.FullActiveCallList, Resources.GetString(Resource.String.calls))
                            {
                                TopBarButtonsLeft = new List<TopBarButton> { back }
                            }, true);
                            return;
                        }

                        // Other choices reach ExecuteActiveCallAction as their displayed text, not
                        // as their key.
                        ProgramManager.CallHandler.ExecuteActiveCallAction(btns[e.Which], Call);
                    }
                });
                // Cancel only closes the dialog.
                builder.SetNegativeButton(Resource.String.cancel, (s, e) =>
                {
                });

                builder.Show();
            };
        }

        public void SetBackground()
        {
            // Transfer mode takes priority: the call in transfer mode gets the transfer drawable
            // whatever its state. in_queue and calling share one drawable, and an unknown state or
            // a null Call keeps the previous background.
            if (Call != null)
            {
                string state = Call.State();
                if (Call == ProgramManager.InTransferMode)
                {
                    this.SetBackgroundResource(Resource.Drawable.call_transfer);
                }
                else if (state == "in_queue")
                {
                    this.SetBackgroundResource(Resource.Drawable.call_calling);

                }
                else if (state == "active")
                {
                    this.SetBackgroundResource(Resource.Drawable.call_active);

                }
                else if (state == "hold")
                {
                    this.SetBackgroundResource(Resource.Drawable.call_hold);

                }
                else if (state == "calling")
                {
                    this.SetBackgroundResource(Resource.Drawable.call_calling);

                }
            }
        }

        /// <summary>
        /// When true and no call is in transfer mode, the click dialog adds the show_all_calls
        /// option.
        /// </summary>
        public bool IsFocusedCallLayout;

        private AlertDialog.Builder builder;

        /// <summary>
        /// The handler is subscribed on attach and removed on detach, so the call stops reaching
        /// this view once it leaves the window.
        /// </summary>
        protected override void OnAttachedToWindow()
        {
            base.OnAttachedToWindow();
            Call.InvalidateEvent += this.OnInvalidateEvent;
        }

        protected override void OnDetachedFromWindow()
        {
            base.OnDetachedFromWindow();
            Call.InvalidateEvent -= this.OnInvalidateEvent;
        }

        /// <summary>
        /// The UI updates run through MainHandler.Run rather than directly in the event handler.
        /// </summary>
        private void OnInvalidateEvent(System.EventArgs args)
        {
            ProgramManager.MainHandler.Run(delegate ()
            {
                this.SetBackground();
                this.details.PostInvalidate();
            });
        }
    }
}
