/*
 * Android side of the queues page. It builds a tabbed queue popup with info, call and member tabs,
 * fills it from a Queue, and shows dialogs for changing one queue's status, changing all queues at
 * once and adding a member. InitAbstract must run first, because the popup methods and
 * ShowUIElementsWithRights use the views it creates. Most view work is wrapped in delegates passed
 * to ProgramManager.MainHandler.Run, so those fields are only set once that delegate has run.
 * State is shared through the static StatusDic and through ProgramManager singletons such as
 * QueueHandler.queueInPopup, ContactHandler.UserContactsMap and CallHandler.ActiveCallsDic.
 */
using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Widget;
using Android.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using solvelor.PeldaTro;
using GarneMex;
using GarneMex.Calls;
using GarneMex.Contacts;
using GarneMex.Queues;
using GarneMex.Pages;


namespace PeldaTro.Pages
{
    /// <summary>
    /// Overrides the PageQueues hooks with Android views and dialogs. Each instance holds the views
    /// of a single popup, and they are rebuilt in place on every update.
    /// </summary>
    public class MyPageQueues : PageQueues
    {

        private Main MainActivity;
        private wx3TabView queueTabs;
        /// <summary>
        /// Static, so all instances share it. It is filled at most once with 30dp bitmaps keyed by
        /// queue status.
        /// </summary>
        public static Dictionary<QueueStatus,Bitmap> StatusDic = new Dictionary<QueueStatus, Bitmap>();
        /// <summary>
        /// Root of the queue_info tab. It is null until the InitAbstract delegate has run.
        /// </summary>
        private View QueueInfo;
        /// <summary>
        /// Cleared and refilled by UpdateCallsInPopup on every call.
        /// </summary>
        private LinearLayout callList;
        /// <summary>
        /// Cleared and refilled by UpdateThePopup on every call.
        /// </summary>
        private LinearLayout memberList;

        /// <summary>
        /// Holds the add-member button and its hint. It starts hidden and only
        /// ShowUIElementsWithRights makes it visible.
        /// </summary>
        private LinearLayout topArea;

        public MyPageQueues(Main mainActivity)
        {
            MainActivity = mainActivity;
        }

        public override void InitAbstract()
        {
            // Dictionary.Add throws on a duplicate key, so this guard keeps a second InitAbstract,
            // or a second instance, from adding the three statuses again.
            if (StatusDic.Count == 0)
            {
                // Converts 30dp to pixels and truncates the result. For example, a density of 2.0
                // gives 60 px and a density of 1.5 gives 45 px.
                int dp = (int)(30 * MainActivity.Resources.DisplayMetrics.Density);
                StatusDic.Add(QueueStatus.Online, Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(MainActivity.Resources, Resource.Drawable.status_online), dp, dp, true));
                StatusDic.Add(QueueStatus.Paused, Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(MainActivity.Resources, Resource.Drawable.status_paused), dp, dp, true));
                StatusDic.Add(QueueStatus.Offline, Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(MainActivity.Resources, Resource.Drawable.status_offline), dp, dp, true));
            }
            // Every field below is assigned inside this delegate, not when InitAbstract returns.
            ProgramManager.MainHandler.Run(delegate
            {
                queueTabs = new wx3TabView(MainActivity);
                queueTabs.AddTab("queue_info", Resource.Drawable.ico_info, MainActivity.Resources.GetString(Resource.String.str_info));
                queueTabs.AddTab("call_list", Resource.Drawable.ico_call, MainActivity.Resources.GetString(Resource.String.calls));
                queueTabs.AddTab("member_list", Resource.Drawable.ico_profile, MainActivity.Resources.GetString(Resource.String.str_members));

                callList = new LinearLayout(MainActivity);
                memberList = new LinearLayout(MainActivity);
                callList.Orientation = Orientation.Vertical;
                memberList.Orientation = Orientation.Vertical;

                // One instance of each params object is shared: both scroll views fill their tab,
                // and both lists take full width with wrap-content height.
                FrameLayout.LayoutParams scrollLp = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
                LinearLayout.LayoutParams listLp = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);

                ScrollView sv1 = new ScrollView(MainActivity);
                sv1.LayoutParameters = scrollLp;
                callList.LayoutParameters = listLp;
                sv1.AddView(callList);

                ScrollView sv2 = new ScrollView(MainActivity);
                sv2.LayoutParameters = scrollLp;
                memberList.LayoutParameters = listLp;
                sv2.AddView(memberList);

                topArea = new LinearLayout(MainActivity);
                topArea.SetBackgroundColor(Color.Rgb(230, 230, 230));
                topArea.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, MainActivity.DpToPx(70));
                // Stays hidden unless the user has the queues_update_members right, which
                // ShowUIElementsWithRights checks.
                topArea.Visibility = ViewStates.Gone;
                topArea.Orientation = Orientation.Vertical;

                BarButton addMemberButton = new BarButton(MainActivity, ProgramManager.MainHandler.GetStringByKeyName("add_member"));
                    
                addMemberButton.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, MainActivity.DpToPx(43), 1);
                addMemberButton.Click += delegate
                {
                    // queueInPopup is read when the button is clicked, so the request is for
                    // whichever queue the popup shows at that moment. The result goes to
                    // QueueHandler.get_notloggedon_usersCompleted.
                    ProgramManager.MainHandler.HideLoadingBar(false, false);
                    ProgramManager.WebService.Beginget_notloggedon_users(ProgramManager.QueueHandler.queueInPopup.ID, ProgramManager.QueueHandler.get_notloggedon_usersCompleted, true);
                    // This will  let the user add a member to a queue
                    
                };

                TextView textView = new TextView(MainActivity);
                textView.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, MainActivity.DpToPx(27), 1);
                textView.Text = ProgramManager.MainHandler.GetStringByKeyName("add_member_info");
                textView.SetTextColor(Color.ParseColor("#959595"));
                // The value is truncated to an int before it becomes the text size. For example, a
                // density of 2.625 gives 10.5, which becomes 10.
                textView.TextSize = (float)(int)(4 * MainActivity.Resources.DisplayMetrics.Density);
                textView.Gravity = GravityFlags.Top | GravityFlags.CenterHorizontal;

                topArea.AddView(addMemberButton);
                topArea.AddView(textView);
            
                // Added before sv2, so the add-member area sits above the scrolling member list in
                // that tab.
                queueTabs.Content["member_list"].AddView(topArea);


                queueTabs.Content["call_list"].AddView(sv1);
                queueTabs.Content["member_list"].AddView(sv2);

                MainActivity.FindViewById<LinearLayout>(Resource.Id.popup_queues_content).AddView(queueTabs);

                // With attachToRoot set to true, Inflate returns the root, so QueueInfo is the
                // queue_info tab content itself. FindViewById on it still reaches the inflated
                // children.
                QueueInfo = MainActivity.LayoutInflater.Inflate(Resource.Layout.view_popup_queue, queueTabs.Content["queue_info"], true);

                // Tapping either members block or the calls block on the info tab switches to the
                // matching list tab.
                QueueInfo.FindViewById<LinearLayout>(Resource.Id.view_popup_queue_members_block).Click += delegate
                {
                    queueTabs.OpenTab("member_list");
                };

                QueueInfo.FindViewById<LinearLayout>(Resource.Id.view_popup_queue_members_block_two).Click += delegate
                {
                    queueTabs.OpenTab("member_list");
                };

                QueueInfo.FindViewById<LinearLayout>(Resource.Id.view_popup_queue_calls_block).Click += delegate
                {
                    queueTabs.OpenTab("call_list");
                };
            });
        }

        protected override void ChangeQueueStatus(Queue queue)
        {
            // The option labels depend on the current status. Online gives pause and logout,
            // Paused gives resume and logout, and Offline swaps in a one-element array with login.
            string[] array = new string[2];
            QueueStatus queueStatus = queue.GetQueueStatus();
            if (queueStatus == QueueStatus.Offline)
            {
                array = new string[]{MainActivity.Resources.GetString(Resource.String.str_login)};
            }
            if(queueStatus == QueueStatus.Online)
            {
                array[0] = MainActivity.Resources.GetString(Resource.String.str_status_paused);
                array[1] = MainActivity.Resources.GetString(Resource.String.str_logout);
            }
            if(queueStatus == QueueStatus.Paused)
            {
                array[0] = MainActivity.Resources.GetString(Resource.String.str_status_resume);
                array[1] = MainActivity.Resources.GetString(Resource.String.str_logout);
            }
            AlertDialog.Builder builder = new AlertDialog.Builder(new ContextThemeWrapper(MainActivity, Android.Resource.Style.ThemeDeviceDefaultLightDialog ));
            builder.SetTitle(Resource.String.status);
           

            // The status is captured when the dialog is built, and HandleQueueStatusChanged
            // receives it together with the tapped index. Index 1 only exists for the Online and
            // Paused layouts.
            builder.SetItems(array, (sender, e) => HandleQueueStatusChanged(queue, queueStatus, e.Which));
            // The empty handler just lets the cancel button dismiss the dialog.
            builder.SetNegativeButton(Resource.String.dialog_cancel, (sender, e) => { });
            builder.Show();


        }

        /// <summary>
        /// A queue only counts as in the popup if the base check passes and the popup_queues_block
        /// view is also visible.
        /// </summary>
        public override bool IsQueueInPopup(string id)
        {
            return base.IsQueueInPopup(id) && MainActivity.FindViewById<LinearLayout>(Resource.Id.popup_queues_block).Visibility == ViewStates.Visible;
        }

        protected override void UpdateThePopup(Queue queue)
        {
            Console.WriteLine("Updating Queue popup");
            // A null queue returns before any view work and also skips UpdateCallsInPopup.
            if (queue == null)
            {
                return;
            }
            ProgramManager.MainHandler.Run(delegate
            {
                QueueStatus queueStatus = queue.GetQueueStatus();

                // The status enum name, lower-cased, is used as the string key. For example,
                // QueueStatus.Paused looks up "paused".
                QueueInfo.FindViewById<TextView>(Resource.Id.view_popup_queue_status).Text = ProgramManager.MainHandler.GetStringByKeyName(queueStatus.ToString().ToLower());
                QueueInfo.FindViewById<TextView>(Resource.Id.view_popup_queue_name).Text = MainActivity.Resources.GetString(Resource.String.extension);
                QueueInfo.FindViewById<TextView>(Resource.Id.view_popup_queue_number).Text = queue.Extension;
                QueueInfo.FindViewById<TextView>(Resource.Id.view_popup_queue_calls).Text = queue.CallsInQueue.ToString();
                // The members field shows the total member count, while the second field shows
                // GetNumberOfActiveMembers. That active count also decides the empty message
                // below.
                QueueInfo.FindViewById<TextView>(Resource.Id.view_popup_queue_members).Text = queue.Members.Count.ToString();
                int firstCount = queue.GetNumberOfActiveMembers();
                QueueInfo.FindViewById<TextView>(Resource.Id.view_popup_queue_members_two).Text = firstCount.ToString();

                // Collects the paused members under pausedHeader. It is a new layout each time and
                // is appended to the end of memberList at the end of the delegate.
                LinearLayout callingMembers = new LinearLayout(MainActivity);
                callingMembers.Orientation = Orientation.Vertical;


                CustomViews.Implementations.StringHeader pausedHeader = new CustomViews.Implementations.StringHeader(MainActivity, MainActivity.Resources.GetString(Resource.String.paused_users));
                callingMembers.AddView(pausedHeader);

                // Only memberList is reused, so it is emptied before the header and member views
                // are rebuilt.
                memberList.RemoveAllViews();
                CustomViews.Implementations.StringHeader callingHeader = new CustomViews.Implementations.StringHeader(MainActivity, MainActivity.Resources.GetString(Resource.String.callworking));
                memberList.AddView(callingHeader);

                bool pausedAllEmpty = true;

                List<Contact> freeme = new List<Contact>();
                List<Contact> freeme2 = new List<Contact>();

                // ToList iterates over a copy, so changes to queue.Members during the loop do not
                // break the enumeration.
                foreach (QueueMember queueMember in queue.Members.ToList())
                {
         
                    View view = null;
                    // Only members whose ID is a key in UserContactsMap get a contact cell. Any
                    // other member gets a DummyView with the no_rights_to_see_this_user text and
                    // its ID, appended immediately to the paused or active section.
                    if (ProgramManager.ContactHandler.UserContactsMap.ContainsKey(queueMember.ID))
                    {
                        if (queueMember.Paused)
                        {
                            pausedAllEmpty = false;
                            freeme.Add(ProgramManager.ContactHandler.UserContactsMap[queueMember.ID]);
                        }
                        else
                        {
                            freeme2.Add(ProgramManager.ContactHandler.UserContactsMap[queueMember.ID]);
                        }
                    }
                    else
                    {
                        view = new CustomViews.Implementations.DummyView(MainActivity, ProgramManager.MainHandler.GetStringByKeyName("no_rights_to_see_this_user") + " " + queueMember.ID);
                        if (queueMember.Paused)
                        {
					    	pausedAllEmpty = false;
						    callingMembers.AddView(view);
                        }
                        else
                        {
                            memberList.AddView(view);
                        }
                    }
                }

                // Both contact lists are sorted with SortContactsOnStatus before their cells are
                // inserted.
                freeme.Sort(new SortContactsOnStatus());
                freeme2.Sort(new SortContactsOnStatus());

                int i = 1;
                foreach (var item in freeme2)
                {

                    CustomViews.Implementations.ContactCell cell =
                        new CustomViews.Implementations.ContactCell(MainActivity, item, CustomViews.Implementations.ContactView.ContactContext.queues);

                    // Inserting from index 1 places the cells right after the header and before
                    // any DummyViews added in the loop. For example, [header, dummy] with c1 and
                    // c2 becomes [header, c1, c2, dummy].
                    memberList.AddView(cell, i++);
                }

                i = 1;

                foreach (var item in freeme)
                {

                    CustomViews.Implementations.ContactCell cell =
                        new CustomViews.Implementations.ContactCell(MainActivity, item, CustomViews.Implementations.ContactView.ContactContext.queues);

                    // Uses the same index 1 insertion inside the paused block, after pausedHeader.
                    callingMembers.AddView(cell, i++);
                }



                // The empty message for active members depends on GetNumberOfActiveMembers, not on
                // how many cells were added.
                if(firstCount < 1)
                {
                    CustomViews.Implementations.DummyView dummyView = new CustomViews.Implementations.DummyView(MainActivity, MainActivity.Resources.GetString(Resource.String.no_contacts));
                    memberList.AddView(dummyView);
                }
                // pausedAllEmpty turns false for any paused member, whether or not it is a known
                // contact.
                if (pausedAllEmpty)
                {
                    CustomViews.Implementations.DummyView dummyView = new CustomViews.Implementations.DummyView(MainActivity, MainActivity.Resources.GetString(Resource.String.no_contacts));
                    callingMembers.AddView(dummyView);
                }
                
                memberList.AddView(callingMembers);
            }
            );
            // Called right after the member delegate is passed to Run, not from inside it.
            UpdateCallsInPopup(queue);
        }

        protected override void UpdateCallsInPopup(Queue queue)
        {
            if (queue != null)
            {
                ProgramManager.MainHandler.Run(delegate
                {
                    callList.RemoveAllViews();
                    bool flag = true;
                    // Holds the dictionary lock only while scanning. Each matching call view is
                    // added by a nested Run delegate, not while the lock is held.
                    lock (ProgramManager.CallHandler.ActiveCallsDic)
                    {
                        foreach (KeyValuePair<string, WebCall> keyValuePair in ProgramManager.CallHandler.ActiveCallsDic)
                        {
                            // A call belongs to the queue when either its OtherNumber or its
                            // Number equals the queue extension.
                            if (keyValuePair.Value.OtherNumber == queue.Extension || keyValuePair.Value.Number == queue.Extension)
                            {
                                flag = false;
                                ProgramManager.MainHandler.Run(delegate
                                {
                                    // A foreach variable is fresh in each iteration, so each
                                    // nested delegate adds its own call.
                                    this.callList.AddView(new CustomViews.InCallLayout(this.MainActivity, keyValuePair.Value));
                                });
                            }
                        }
                    } 



                    // flag is still true only if no active call matched the extension, and then
                    // the no-calls placeholder is shown.
                    if (flag)
                    {
                        CustomViews.Implementations.DummyView view = new CustomViews.Implementations.DummyView(MainActivity, MainActivity.Resources.GetString(Resource.String.str_no_calls));
                        this.callList.AddView(view);
                    }
                });
                return;
            }
            Console.WriteLine("WARNING: Missing Qeueue object in UpdateCallsInPopup function OR queue wasn't in popup");
        }

        protected override void SetThePopup(Queue queue)
        {
            ProgramManager.MainHandler.Run(delegate
            {
                List<BarButton> list = new List<BarButton>();
                // The call button is always present. The second button depends on whether a
                // transfer is in progress.
                BarButton barButton = new BarButton(MainActivity, Resource.Drawable.call_add);
                barButton.Click += delegate(object sender, EventArgs e)
                {
                    CallQueueButton();
                };
                list.Add(barButton);
                // With no transfer in progress the second button opens the status dialog.
                // Otherwise it transfers the current call directly to this queue's extension.
                if (ProgramManager.InTransferMode == null)
                {
                    BarButton barButton2 = new BarButton(MainActivity, MainActivity.GetString(Resource.String.status));
                    barButton2.Click += delegate(object sender, EventArgs e)
                    {
                        this.QueueStatusButton();
                    };
                    list.Add(barButton2);
                }
                else
                {
                    BarButton barButton3 = new BarButton(MainActivity, Resource.Drawable.transfer);
                    barButton3.Click += delegate(object s, EventArgs e)
                    {
                        this.MainActivity.TransferCallDirectButtonAction(queue.Extension);
                    };
                    list.Add(barButton3);
                }
                // Pushes a ScreenSolvelor that shows MainActivity.PopupQueues with the queue name
                // as title and the buttons built above as the bottom toolbar.
                this.MainActivity.NavigationController.PushScreen(new Screens.ScreenSolvelor(MainActivity, MainActivity.PopupQueues, queue.Name, queue)
                {
                    ShowMyStatusButton = false,
                    ShowToolBar = true,
                    BottomToolBarButtons = list
                }, true, true);
                // The info tab is selected each time the popup is set, whichever tab was open
                // before.
                this.queueTabs.OpenTab("queue_info");
            });
        }


        protected override void AddQueueAbstract(Queue queue)
        {
            // Appends one QueueCell per call. Clearing is done separately in
            // ClearAllQueuesAbstract.
            MainActivity.FindViewById<LinearLayout>(Resource.Id.pageQueuesQueueBox).AddView(new CustomViews.Implementations.QueueCell(MainActivity, queue));
        }

        protected override void ClearAllQueuesAbstract()
        {
            MainActivity.FindViewById<LinearLayout>(Resource.Id.pageQueuesQueueBox).RemoveAllViews();
        }

        protected override void DrawAllQueuesAbstract()
        {

        }	      	

        protected override void UpdateQueueAllButtonsAbstract(bool loginAll, bool logoutfromall, bool pauseAll, bool resumeAll)
        {
            // Labels are added in a fixed order (login, logout, pause, resume), each only when its
            // flag is true, so their indexes shift with the flags.
            List<string> strings = new List<string>();

            if (loginAll) { strings.Add(MainActivity.Resources.GetString(Resource.String.str_login)); }
            if (logoutfromall) { strings.Add(MainActivity.Resources.GetString(Resource.String.str_logout)); }
            if (pauseAll) { strings.Add(MainActivity.Resources.GetString(Resource.String.str_status_paused)); }
            if (resumeAll) { strings.Add(MainActivity.Resources.GetString(Resource.String.str_status_resume)); }

            string[] array = strings.ToArray();

            AlertDialog.Builder builder = new AlertDialog.Builder(new ContextThemeWrapper(MainActivity, Android.Resource.Style.ThemeDeviceDefaultLightDialog));
            builder.SetTitle(Resource.String.status);

            // The tapped label is matched against the resource strings instead of a fixed index.
            // For example, with only logoutfromall and pauseAll true the list is [logout, pause],
            // and index 1 runs PauseAll.
            builder.SetItems(array, (sender, e) => {
                if (strings[e.Which] == MainActivity.Resources.GetString(Resource.String.str_login))
                {
                    ProgramManager.QueueHandler.LoginAll();
                }
                if (strings[e.Which] == MainActivity.Resources.GetString(Resource.String.str_logout))
                {
                    ProgramManager.QueueHandler.LogoutAll();
                }
                if (strings[e.Which] == MainActivity.Resources.GetString(Resource.String.str_status_paused))
                {
                    ProgramManager.QueueHandler.PauseAll();
                }
                if (strings[e.Which] == MainActivity.Resources.GetString(Resource.String.str_status_resume))
                {
                    ProgramManager.QueueHandler.ResumeAll();
                }

            });
            builder.SetNegativeButton(Resource.String.dialog_cancel, (sender, e) => { });
            builder.Show();
        }

        /// <summary>
        /// This can only make topArea visible, never hide it, and topArea must already exist from
        /// InitAbstract.
        /// </summary>
        public override void ShowUIElementsWithRights()
        {
            if (ProgramManager.UserRights.GetRight(UserRights.Right.queues_update_members))
            {
                this.topArea.Visibility = ViewStates.Visible;
            }
        }

        protected override void SetTheQueueAddMemberPopup(Queue queue)
        {

        }

        /// <summary>
        /// Builds an add-member dialog from extension IDs. Each ID is looked up as "extension_"
        /// plus the ID, and IDs with no contact are left out of the list.
        /// </summary>
        public void UpdateTheQueueAddMemberPopup(string[] contactIDs)
        {

            List<string> foundContacts = new List<string>();

            for (int i = 0; i < contactIDs.Length; i++)
            {
                Contact contact = null;
                if (ProgramManager.ContactHandler.UserContactsMap.TryGetValue("extension_" + contactIDs[i], out  contact))
                    {
                        // The label is "ID - name", and the tap handler recovers the ID from this
                        // format.
                        foundContacts.Add(contactIDs[i] + " - " + contact.Name);
                    }
            }

            AlertDialog.Builder builder = new AlertDialog.Builder(new ContextThemeWrapper(MainActivity, Android.Resource.Style.ThemeDeviceDefaultLightDialog));
            builder.SetTitle(ProgramManager.MainHandler.GetStringByKeyName("add_member"));
            builder.SetItems(foundContacts.ToArray(), (sender, e) =>
            {
                    
                    Console.WriteLine("Adding member: " + foundContacts[e.Which] );

                // Splitting on " - " and taking the first part gives the ID back. For example,
                // "204 - Name" yields "204". queueInPopup is read at tap time, and the result goes
                // to QueueHandler.login_to_queueCompleted.
                ProgramManager.WebService.Beginlogin_to_queue(ProgramManager.QueueHandler.queueInPopup.ID, foundContacts[e.Which].Split(" - ")[0], ProgramManager.QueueHandler.login_to_queueCompleted, null);
            }
            );
            builder.SetNegativeButton(Resource.String.dialog_cancel, (sender, e) => {    });

            // The builder is prepared on the calling thread, and only Show is passed to
            // MainHandler.Run. If no ID matched, the dialog offers just the title and cancel.
            ProgramManager.MainHandler.Run(delegate
            {
                builder.Show();

            });
        }

    }
}
