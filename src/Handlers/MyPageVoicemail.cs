/*
 * Builds the voicemail list page. The constructor binds the voicemail handler's MessageList to a
 * RecyclerView, formats each row, and refreshes the list and its empty-state text whenever
 * VoicemailsChanged fires. Tapping a row opens an action dialog whose choices call into the
 * voicemail, call and message handlers. The adapter receives MessageList once, so the change event
 * only calls NotifyDataSetChanged and passes no new data. voicemailScreen is not assigned in this
 * class, and while it is null ShowLoadMoreButtonAbstract does nothing.
 */
using System;
using System.Text;
using PeldaTro.CustomViews;
using GarneMex;
using GarneMex.Voicemail;
using static Android.Widget.AdapterView;
using static Android.Widget.ListPopupWindow;
using AndroidX.RecyclerView.Widget;
using PeldaTro.CustomViews.Adapters;
using PeldaTro.CustomViews.Implementations;
using PeldaTro.Screens;
using Android.Graphics;
using Android.Widget;
using Android.Views;

namespace PeldaTro.Handlers
{
    public class MyPageVoicemail : PageVoicemail
    {
        public VoicemailScreen voicemailScreen;
        solvelor.PeldaTro.Main mainActivity;
        LinearLayout vmScreen;
        public AndroidX.RecyclerView.Widget.RecyclerView messageRecyclerView;
        public RecyclerListAdapter<VoicemailMessage> messageAdapter;
        string lastVmDay;

        public override void InitAbstract()
        {
          
        }

        /// <summary>
        /// Needs main.PageVoicemailView and the VoicemailList view to exist already, since both are
        /// read here.
        /// </summary>
        public MyPageVoicemail(solvelor.PeldaTro.Main main) : base() 
        {
            mainActivity = main;
            vmScreen = mainActivity.PageVoicemailView;

            // The adapter calls this for each row it shows. The DateGroup header appears only on
            // the first message of its group (InterGroupIndex 0), so three messages from one day
            // show one header above the first.
            Action<View, VoicemailMessage> bindingAction = (View itemView, VoicemailMessage vm) =>
            {
                ProgramManager.MainHandler.Run(delegate
                {
                    TextView vmName = itemView.FindViewById<TextView>(Resource.Id.PageVoicemail_VoicemailCallerName);
                    TextView vmDate = itemView.FindViewById<TextView>(Resource.Id.PageVoicemail_VoicemailDate);
                    StringHeader header = itemView.FindViewById<StringHeader>(Resource.Id.voicemail_listitem_header);
                    header.Text = vm.DateGroup;
                    header.Visibility = vm.InterGroupIndex == 0 ? ViewStates.Visible : ViewStates.Gone;
                    lastVmDay = vm.DateGroup;
                    // Shows the caller's name, or their number when the name is null or empty.
                    vmName.Text = String.IsNullOrEmpty(vm.CallerName) ? vm.CallerNum : vm.CallerName;
                    vmDate.Text = vm.DateAsString();

                    // Only Status "read" gets the plain style; any other status, null included, is
                    // shown in bold.
                    if (vm.Status == "read")
                    {
                        // A null typeface with Normal selects the default face. Both branches set
                        // the style because RecyclerView reuses row views, which may still be bold
                        // from an earlier message.
                        vmName.SetTypeface(null, TypefaceStyle.Normal);
                        vmDate.SetTypeface(null, TypefaceStyle.Normal);
                    }
                    else
                    {
                        vmName.SetTypeface(vmName.Typeface, TypefaceStyle.Bold);
                        vmDate.SetTypeface(vmDate.Typeface, TypefaceStyle.Bold);
                    }
                });
            };

            this.messageRecyclerView = mainActivity.FindViewById<AndroidX.RecyclerView.Widget.RecyclerView>(Resource.Id.VoicemailList);
            this.messageAdapter = new RecyclerListAdapter<VoicemailMessage>(ProgramManager.VoicemailHandler.MessageList, Resource.Layout.voicemail_listitem, bindingAction);
            this.messageRecyclerView.SetAdapter(this.messageAdapter);
            AndroidX.RecyclerView.Widget.RecyclerView.LayoutManager layoutManager = new AndroidX.RecyclerView.Widget.LinearLayoutManager(mainActivity);
            this.messageRecyclerView.SetLayoutManager(layoutManager);
            // A tap on a row opens the action dialog for that message.
            this.messageAdapter.ItemClick += (object obj, VoicemailMessage vm) =>
            {
                VoicemailPopup(obj, vm);
            };
            // The list is refreshed on every change. A count of 0 shows the empty-list text and
            // any other count hides it; a failure while finding or changing that view is passed to
            // ReportException.
            ProgramManager.VoicemailHandler.VoicemailsChanged += (object s, int vmCount) =>
            {
                ProgramManager.MainHandler.Run(delegate
                {
                    this.messageAdapter.NotifyDataSetChanged();
                    try
                    {
                        // Set Empty Message, if no Voicemails
                        TextView emptyView = this.vmScreen.FindViewById<TextView>(Resource.Id.PageVoicemail_EmptyVoicemail);
                        if (vmCount == 0)
                        {
                            emptyView.Visibility = ViewStates.Visible;
                        }
                        else
                        {
                            emptyView.Visibility = ViewStates.Gone;
                        }
                    }
                    catch (Exception ex)
                    {
                        ProgramManager.ReportException("VoicemailsChanged", ex, false);
                    }
                });
            };
        }

        /// <summary>
        /// The dialog items are handled by position: 0 playback, 1 call, 2 the entry labelled with
        /// the cancel string, 3 the read toggle, 4 delete. The array order must match the switch
        /// cases.
        /// </summary>
        private void VoicemailPopup(object obj, VoicemailMessage vm)
        {
            string playbackString = mainActivity.GetString(Resource.String.voicemailActionplayback);
            string callString = mainActivity.GetString(Resource.String.voicemailActionCall);
            string cancelString = mainActivity.GetString(Resource.String.voicemailActionDialogCancel);
            string deleteString = mainActivity.GetString(Resource.String.voicemailActionDelete);
            // The label for item 3 follows the status at the moment the dialog opens, and case 3
            // checks the status again when the item is tapped.
            string toggleReadString = mainActivity.GetString(Resource.String.voicemailActionMarkRead);
            if (vm.Status == "read")
            {
                toggleReadString = mainActivity.GetString(Resource.String.voicemailActionMarkUnRead);
            }
            
            // custom dialog
            Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(new Android.Views.ContextThemeWrapper(mainActivity, Android.Resource.Style.Theme_Dialog));
            builder.SetTitle(Resource.String.voicemailActionLabelDialogTitle);

            builder.SetItems(new string[] { playbackString, callString, cancelString, toggleReadString, deleteString }, (sender, e) =>
            {
                switch (e.Which)
                {
                    case 0:
                        // Playback
                        ProgramManager.MainHandler.Run(delegate
                        {
                            // Opens the player and marks the message read in the same delegate.
                            vm.AudioFile.PopupMediaplayer();
                            ProgramManager.VoicemailHandler.MarkAsRead(vm);
                        });
                        break;

                    case 1:
                        // call the person
                        ProgramManager.CallHandler.CallNumber(vm.CallerNum);
                        break;

                    case 2:
                        // Item 2 opens a message popup addressed to the caller's number, passed as
                        // both name and other party, with isSms true.
                        ProgramManager.PageMessages.SetMessagesPopup(vm.CallerNum, vm.CallerNum, true);
                        break;

                    case 3:
                        // toggle read
                        if (vm.Status == "read")
                        {
                            ProgramManager.VoicemailHandler.MarkAsUnread(vm);
                        }
                        else
                        {
                            ProgramManager.VoicemailHandler.MarkAsRead(vm);
                        }
                        break;

                    case 4:
                        ProgramManager.VoicemailHandler.DeleteVoicemail(vm, null);
                        break;
                }
            });
            // The empty handler still closes the dialog, because AlertDialog buttons dismiss it by
            // default.
            builder.SetNegativeButton(Resource.String.ButtonCancel, (sender, e) =>
            {
            });

            ProgramManager.MainHandler.Run(delegate
            {
                builder.Show();
            });
        }
        /// <summary>
        /// Sets the toolbar flag and redraws the bottom toolbar so the change shows at once.
        /// </summary>
        public override void ShowLoadMoreButtonAbstract(bool show)
        {
            ProgramManager.MainHandler.Run(delegate
            {
                if (voicemailScreen != null)
                {
                    voicemailScreen.ShowToolBar = show;
                    voicemailScreen.RedrawBottomToolbar();
                }
            });
        }
    }
}
