/*
 * Drives the Android views for calls. Outgoing calls start as ACTION_CALL intents, but only after
 * the CallPhone permission is granted. Each call ID keeps one InCallLayout row inside the list
 * found by InitAbstract, and the header buttons switch when transfer mode changes. InitAbstract's
 * delegate must have run before AddNewCallToLayouts or RemoveActiveCall, because both use
 * activeCallList. The add and remove methods keep the activeCalls dictionary and the list's
 * children in step, so each tracked ID maps to the row shown for it. Transfer results and the
 * attended-transfer bridge prompt appear as dialogs; the two short notices close themselves after
 * 1200 ms.
 */
using Android.App;
using Android.Content;
using Android.OS;
using GarneMex.Calls;
using static Android.Views.View;

using AlertDialog = Android.App.AlertDialog;
using Android.Widget;
using GarneMex;
using System;
using System.Collections.Generic;
using PeldaTro.misc.permission;
using Android.Graphics;
using PeldaTro.CustomViews;
using Android.Views;
using Android.Runtime;
using Android.Provider;
using Android.Content.PM;
using Java.Security;
using System.Text;

namespace PeldaTro.Handlers
{
    public class MyCallHandler : CallHandler
    {

        /// <summary>
        /// Container for the per-call rows; it stays null until the InitAbstract delegate has
        /// executed.
        /// </summary>
        public LinearLayout activeCallList;
        /// <summary>
        /// Holder for the focused-call view; UpdateActiveCallAbstract and HideFocusedCall look the
        /// same id up again rather than reading this field.
        /// </summary>
        public LinearLayout btnFocusedCall;

        /// <summary>
        /// The bridge prompt that is currently open, or null; while it is non-null a second show
        /// request is ignored and a hide request can cancel it.
        /// </summary>
        AlertDialog AttendedCallAlert;
        /// <summary>
        /// Maps a call ID to its row in activeCallList; adding a known ID replaces the row instead
        /// of adding a second one.
        /// </summary>
        Dictionary<string, InCallLayout> activeCalls = new Dictionary<string, InCallLayout>();


        public override void InitAbstract()
        {

			// The view lookups happen inside MainHandler.Run, so both fields remain null until
			// that delegate runs.
			ProgramManager.MainHandler.Run(delegate
			{
				this.activeCallList = solvelor.PeldaTro.Main.MainActivity.FindViewById<LinearLayout>(Resource.Id.OffCallsLayout);
				this.btnFocusedCall = solvelor.PeldaTro.Main.MainActivity.FindViewById<LinearLayout>(Resource.Id.btnFocusedCall);

            });

			    
        }

        protected override void ToggleTransferModeIcons()
        {
            // toggle transfer mode
            if (ProgramManager.InTransferMode != null)
            {

                // Entering transfer mode shows the exit button and header title and hides the
                // toggle and menu buttons, the reverse of the else branch.
                solvelor.PeldaTro.Main.MainActivity.FindViewById<ImageButton>(Resource.Id.globalBtnExitTransferMode).Visibility = ViewStates.Visible;
                solvelor.PeldaTro.Main.MainActivity.FindViewById<ImageButton>(Resource.Id.globalBtnToggleTransferMode).Visibility = ViewStates.Gone;
                solvelor.PeldaTro.Main.MainActivity.FindViewById<TextView>(Resource.Id.headerTitle).Visibility = ViewStates.Visible;
                solvelor.PeldaTro.Main.MainActivity.FindViewById<ImageButton>(Resource.Id.hideMenu).Visibility = ViewStates.Gone;

                // The label shows the transfer call's Name, falling back to its Number when Name
                // is null or empty.
                solvelor.PeldaTro.Main.MainActivity.FindViewById<TextView>(Resource.Id.transferExtensionLabel).Text = String.IsNullOrEmpty(ProgramManager.InTransferMode.Name) ? ProgramManager.InTransferMode.Number : ProgramManager.InTransferMode.Name;


                // Records the current screen so the else branch can return to it with
                // GoToScreenBeforeTransferMode.
                solvelor.PeldaTro.Main.MainActivity.NavigationController.SetScreenBeforeTransferMode();
            } else
            {
                // When dontCancelTransfer is false, leaving transfer mode is reported to the user
                // as a cancelled transfer.
                if (!dontCancelTransfer)
                {
                    Android.App.AlertDialog.Builder dialog = new Android.App.AlertDialog.Builder(new Android.Views.ContextThemeWrapper(solvelor.PeldaTro.Main.MainActivity, Android.Resource.Style.Theme_Dialog));
                    Android.App.AlertDialog alert = dialog.Create();
                    alert.SetMessage(solvelor.PeldaTro.Main.MainActivity.GetString(Resource.String.phonecall_transfer_has_been_cancelled));
                    alert.Show();

                    // Hide after some seconds
                    var hideMessage = new System.Timers.Timer(1200);
                    // System.Timers.Timer raises Elapsed on a thread-pool thread and auto-resets
                    // by default, so Stop is what keeps the cancel from repeating every 1200 ms.
                    hideMessage.Elapsed += (sender, e) =>
                    {
                        alert.Cancel();
                        hideMessage.Stop();
                    };
                    hideMessage.Start();
                }

                solvelor.PeldaTro.Main.MainActivity.FindViewById<ImageButton>(Resource.Id.globalBtnExitTransferMode).Visibility = ViewStates.Gone;
                solvelor.PeldaTro.Main.MainActivity.FindViewById<ImageButton>(Resource.Id.globalBtnToggleTransferMode).Visibility = ViewStates.Visible;
                solvelor.PeldaTro.Main.MainActivity.FindViewById<TextView>(Resource.Id.headerTitle).Visibility = ViewStates.Gone;
                solvelor.PeldaTro.Main.MainActivity.FindViewById<ImageButton>(Resource.Id.hideMenu).Visibility = ViewStates.Visible;
                // Returns to the screen saved by SetScreenBeforeTransferMode when transfer mode
                // was entered.
                solvelor.PeldaTro.Main.MainActivity.NavigationController.GoToScreenBeforeTransferMode();

            }
        }
        /// <summary>
        /// Only the dial directions "normal" and "sip", in any letter case, place a call. With
        /// number 12345, "normal" gives "tel:12345" and "sip" gives "sip:12345"; any other
        /// direction does nothing.
        /// </summary>
        public override void StartTheCall(string dialdir, string number)
        {
            Console.WriteLine(dialdir);
            if (dialdir.ToLower() == "normal" || dialdir.ToLower() == "sip")
            {
                string prefix = dialdir.ToLower() == "normal" ? "tel" : "sip";
                string phoneCall = prefix + ":" + number;
                StartPermissionCall(phoneCall);
            }
        }

        public override void StartTheCallDTMF(string dialdir, string number)
        {
            Console.WriteLine(dialdir);

            string prefix = "tel";
            string phoneCall = prefix + "://" + ProgramManager.CallHandler.DTMFNumber + "," + number;  // the comma acts like pressing "#"

            StartPermissionCall(phoneCall);
        }

        /// <summary>
        /// The intent is started only if the permission callback reports the permission as allowed;
        /// a refusal drops the call without any message.
        /// </summary>
        private void StartPermissionCall(string url)
        {
            PermissionRequester.Request(Android.Manifest.Permission.CallPhone, new Callback((bool allowed) =>
            {
                if (!allowed)
                    return;
                Intent callIntent = new Intent(Intent.ActionCall);
                callIntent.SetData(Android.Net.Uri.Parse(url));
                solvelor.PeldaTro.Main.MainActivity.StartActivity(callIntent);
            }), true);
        }

        /// <summary>
        /// Navigation is notified first and then a new row is built. For a known call ID the old
        /// row is swapped for the new one at the same position, so the list order holds; a new ID
        /// is appended at the end.
        /// </summary>
        protected override void AddNewCallToLayouts(WebCall call)
        {
            solvelor.PeldaTro.Main.MainActivity.NavigationController.OnAddCallEvent();

            InCallLayout inCallView = new InCallLayout(solvelor.PeldaTro.Main.MainActivity, call);

            if (this.activeCalls.ContainsKey(call.ID))
            {
                int index = this.activeCallList.IndexOfChild(this.activeCalls[call.ID]);
                this.activeCallList.RemoveView(this.activeCalls[call.ID]);
                this.activeCalls[call.ID] = inCallView;
                // IndexOfChild gives -1 when the old row is no longer a child of the list, and the
                // replacement then goes to the end.
                if (index >= 0)
                    this.activeCallList.AddView(inCallView, index);
                else
                    this.activeCallList.AddView(inCallView);
                return;
            } 
            this.activeCalls.Add(call.ID, inCallView);
            this.activeCallList.AddView(this.activeCalls[call.ID]);
        }

        /// <summary>
        /// Ignores calls not in activeCalls, and infoText, durationText and statusText go unused
        /// here. The focused view is built only for the current call, and only while the softphone
        /// has no call of its own. Each qualifying update clears the holder and adds a fresh
        /// InCallLayout marked as focused.
        /// </summary>
        protected override void UpdateActiveCallAbstract(WebCall call, string infoText, string durationText, string statusText)
        {
            if (activeCalls.ContainsKey(call.ID))
            {
                // Update Call Control Buttons
                if (ProgramManager.SoftphoneHandler.CurrentCall == null && ProgramManager.CurrentCall != null && ProgramManager.CurrentCall.ID == call.ID)
                {
                    Console.WriteLine("Current call");
                    LinearLayout focusedCallsLayout = solvelor.PeldaTro.Main.MainActivity.FindViewById<LinearLayout>(Resource.Id.btnFocusedCall);
                    focusedCallsLayout.RemoveAllViews();
                    InCallLayout inCallView = new InCallLayout(solvelor.PeldaTro.Main.MainActivity, call);
                    inCallView.IsFocusedCallLayout = true;
                    focusedCallsLayout.AddView(inCallView);
                    focusedCallsLayout.Visibility = ViewStates.Visible;
                    
                }
                Console.WriteLine("Not current call");
            }
        }

        

        /// <summary>
        /// Removes both the row and the dictionary entry; an unknown ID is ignored.
        /// </summary>
        public override void RemoveActiveCall(string callID)
        {
            if (activeCalls.ContainsKey(callID))
            {
                this.activeCallList.RemoveView(this.activeCalls[callID]);
                activeCalls.Remove(callID);
            }
        }

        protected override void ClearActiveCalls()
        {
        }

        /// <summary>
        /// Only hides the holder; its child view stays until the next focused update clears it.
        /// </summary>
        protected override void HideFocusedCall()
        {
            solvelor.PeldaTro.Main.MainActivity.FindViewById<LinearLayout>(Resource.Id.btnFocusedCall).Visibility = ViewStates.Gone;
        }
        public override void ShowActiveCallsList()
        {
        }


        /// <summary>
        /// A true showElseHide opens the bridge prompt if none is open and both the transfer call
        /// and the attended call exist. A false value cancels an open prompt, and other
        /// combinations do nothing. Any exception is written to the console and not rethrown.
        /// </summary>
        protected override void ShowAttendedCallMessage(bool showElseHide )
        {
            try
            {
                if (showElseHide && AttendedCallAlert == null) {
                    // show message asking if we want to connect the two parties
                    if (ProgramManager.InTransferMode != null && ProgramManager.AttendedCall != null && ProgramManager.AttendedCall.Call != null)
                    {
                        // The IDs are captured now, so the button handler bridges these two calls
                        // even if ProgramManager's state changes while the dialog is open.
                        string callid1 = ProgramManager.InTransferMode.ID;
                        string callid2 = ProgramManager.AttendedCall.Call.ID;

                        Android.App.AlertDialog.Builder dialogBuilder = new Android.App.AlertDialog.Builder(new Android.Views.ContextThemeWrapper(solvelor.PeldaTro.Main.MainActivity, Android.Resource.Style.Theme_Dialog));
                        AttendedCallAlert = dialogBuilder.Create();
                        AttendedCallAlert.SetTitle(ProgramManager.MainHandler.GetStringByKeyName("bridge"));
                        AttendedCallAlert.SetMessage(ProgramManager.MainHandler.GetStringByKeyName("do_you_want_to_connect") + " " +
                                ProgramManager.InTransferMode.Name + " " +
                                ProgramManager.MainHandler.GetStringByKeyName("with") + " " +
                                ProgramManager.AttendedCall.Call.Name);

                        AttendedCallAlert.SetButton(ProgramManager.MainHandler.GetStringByKeyName("make_transfer"), (s, e) =>
                        {
                            // if Yes, call webservice: call_bridge
                            ProgramManager.WebService.Begincall_bridge(callid1, callid2, ProgramManager.CallHandler.call_bridgeCompleted, null);
                            // Clearing the field lets a later show request build a new dialog.
                            this.AttendedCallAlert = null; // remove instance of dialog
                        });

                        AttendedCallAlert.SetButton2(ProgramManager.MainHandler.GetStringByKeyName("cancel"), (s, e) =>
                        {
                            // dismiss (do nothing)
                            this.AttendedCallAlert = null; // remove instance of dialog
                        });
                        AttendedCallAlert.Show();
                    }
                } else if (!showElseHide && AttendedCallAlert != null)
                {
                    // cancel the alert over
                    this.AttendedCallAlert.Cancel();
                    // Clearing the field here matches the button handlers, so the next show
                    // request is not blocked.
                    this.AttendedCallAlert = null;
                }

            } catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Shows the "transfer completed" message from the activity's MessageBuilder and closes it
        /// after 1200 ms with the same one-shot timer pattern used for the cancelled notice.
        /// </summary>
        protected override void TransferMade()
        {
            ProgramManager.MainHandler.Run(delegate
            {
                Android.App.AlertDialog alert = solvelor.PeldaTro.Main.MainActivity.MessageBuilder.Create();
                alert.SetMessage(solvelor.PeldaTro.Main.MainActivity.GetString(Resource.String.phonecall_transfer_has_been_completed));

                alert.Show();

                // Hide after some seconds
                System.Timers.Timer hideMessage = new System.Timers.Timer(1200);
                hideMessage.Elapsed += (sender, e) =>
                {
                    alert.Cancel();
                    hideMessage.Stop();
                };
                hideMessage.Start();
            });
    
        }

    }
}
