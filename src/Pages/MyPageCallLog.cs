/*
 * Runs an Android call-log page that keeps a ListView adapter holding a mixed list of date-header
 * strings and CallLog entries, and opens a detail popup screen for a chosen entry. Adding is
 * capped at 100 call-log rows beyond the header rows. Removing entries also drops a date's header
 * once no entry for that day remains. View work is posted through ProgramManager.MainHandler.Run.
 * The add and remove methods dereference ListAdapter, which InitAbstract assigns, and the addbtn
 * field carries state from SetThePopup to UpdateThePopup.
 */
using Android.App;
using System;
using System.Collections.Generic;
using System.Linq;
using PeldaTro.Screens;
using GarneMex.Calls;
using Android.Views;
using Android.Content;
using Android.OS;
using GarneMex;
using Android.Widget;
using GarneMex.Pages;
using PeldaTro.CustomViews;
using solvelor.PeldaTro;
using Android.Graphics.Fonts;
using GarneMex.Contacts;
using Android.Views.InputMethods;
using Android.Graphics;

namespace PeldaTro.Pages
{
	public class MyPageCallLog : PageCallLog
    {
        solvelor.PeldaTro.Main MainActivity;
        public CallLogAdapter ListAdapter;
        /// <summary>
        /// Add-contact button of the currently open popup, or null when the popup was built in
        /// transfer mode; UpdateThePopup toggles its visibility only when it is set.
        /// </summary>
        BarButton addbtn;

        /// <summary>
        /// Maps a call state string to its icon drawable id; UpdateThePopup indexes it directly, so
        /// a state not listed here throws KeyNotFoundException.
        /// </summary>
        public Dictionary<string, int> StatusDic = new Dictionary<string, int>();
        /// <summary>
        /// Date strings currently shown as header rows in the adapter; its count is added to the
        /// 100-row cap, and its index in this list is used to find a header to remove.
        /// </summary>
        public List<string> CallLogDateHeaders = new List<string>();

        public MyPageCallLog(solvelor.PeldaTro.Main mainActivity)
        {
            MainActivity = mainActivity;

            if (StatusDic.Count == 0)
            {
                StatusDic.Add("incoming", Resource.Drawable.callIncoming);
                StatusDic.Add("incoming_pbx_answer", Resource.Drawable.callIncomingAnswer);
                StatusDic.Add("incoming_missed", Resource.Drawable.callIncomingMissed);

                StatusDic.Add("outgoing", Resource.Drawable.callOutgoing);
                StatusDic.Add("outgoing_unanswered", Resource.Drawable.callOutgoingUnanswered);

                StatusDic.Add("queue_call", Resource.Drawable.callQCall);
                StatusDic.Add("queue_call_other_answer", Resource.Drawable.callQCallAnswer);
                StatusDic.Add("queue_call_missed", Resource.Drawable.callQCallMissed);
            }
        }

        public override void InitAbstract()
        {
            // Posted to the main handler because it looks up and configures views.
            ProgramManager.MainHandler.Run(() =>
            {
                ListView CallLogListView = MainActivity.FindViewById<ListView>(Resource.Id.CallLogListView);
                CallLogListView.SetFadingEdgeLength(0);
                CallLogListView.DividerHeight = 0;

                // The adapter takes plain objects, so header strings and CallLog rows share one
                // list.
                ListAdapter = new CallLogAdapter(MainActivity, new List<object>());

                CallLogListView.Adapter = ListAdapter;
            });
        }


        protected override void SetThePopup(CallLog callLog)
        {
            ProgramManager.MainHandler.Run(() =>
            {
                List<BarButton> BottomToolBarButtons = new List<BarButton>();
                BarButton newbtn = new BarButton(MainActivity, Resource.String.call);
                newbtn.Click += (object sender, EventArgs args) =>
                {
                    CallNumberInCallLogButton();
                };
                BottomToolBarButtons.Add(newbtn);
                

                // In transfer mode a transfer button takes the place of the add button, and addbtn
                // is cleared so a stale button from an earlier popup is not shown or hidden.
                if (ProgramManager.InTransferMode != null)
                {
                    BarButton newbtnTransfer = new BarButton(MainActivity, Resource.String.transfer);
                    newbtnTransfer.Click += (object s, EventArgs e) =>
                    {
                        MainActivity.TransferCallDirectButtonAction(callLog.OtherPartyNumber);
                    };
                    BottomToolBarButtons.Add(newbtnTransfer);
                    addbtn = null;
                }
                else
                {
                    addbtn = new BarButton(MainActivity, Resource.String.add);
                    addbtn.Click += (object sender, EventArgs args) =>
                    {
                        SaveNumberInCallLogButton();
                    };
                    BottomToolBarButtons.Add(addbtn);
                }


                // The popup title prefers the stored name and falls back to the number.
                string title = null;
                if (string.IsNullOrEmpty(callLog.OtherPartyName))
                {
                    title = callLog.OtherPartyNumber;
                }
                else
                {
                    title = callLog.OtherPartyName;
                }

                ScreenSolvelor PopupCallLogScreenSolvelor = new ScreenSolvelor(MainActivity, MainActivity.PopupCallLog, title, callLog)
                {
                    ShowToolBar = true,
                    ShowMyStatusButton = false,
                    BottomToolBarButtons = BottomToolBarButtons
                };
                
                // The screen is pushed before the contact lookup so that the lookup callback can
                // compare it with the current screen.
                MainActivity.NavigationController.PushScreen(PopupCallLogScreenSolvelor, true, true);

                if (string.IsNullOrEmpty(callLog.OtherPartyName))
                {
                    // With no stored name, a phone contact is looked up asynchronously; a null
                    // result is ignored, and the title is replaced only if this popup is still the
                    // top screen when the result arrives.
                    ProgramManager.ContactHandler.GetPhoneContactByNumberRequest(callLog.OtherPartyNumber, (phone) =>
                    {
                        if (phone == null) return;
                        ProgramManager.MainHandler.Run(() =>
                        {
                            if (MainActivity.NavigationController.getCurrentScreen() == PopupCallLogScreenSolvelor)
                            {
                                MainActivity.NavigationController.SetNavigationBarTitle(phone.DisplayName);
                            }
                        });
                    });
                }

                // Detail rows from a previously opened popup are removed before the fields are
                // filled for this entry.
                LinearLayout CallLogListDetails = MainActivity.FindViewById<LinearLayout>(Resource.Id.CallLogListDetails);
                CallLogListDetails.RemoveAllViews();

                UpdateThePopup(callLog);
            });
        }

        protected override void SetDetailInCallLog()
        {
            // callLogInPopup is null when no popup entry is set, and then nothing is added.
            if (callLogInPopup == null) return;

            LinearLayout CallLogListDetails = MainActivity.FindViewById<LinearLayout>(Resource.Id.CallLogListDetails);

            // Iterates over a copy of the details, so later changes to that collection do not
            // break this loop.
            foreach (var detail in callLogInPopup.details.ToList())
            {
                TextView txt = new TextView(MainActivity);
                txt.SetTextColor(Color.ParseColor("#6A6A6A"));
                txt.Text = detail.To + " - " + detail.Duration;
                // 10 dp converted to pixels; at density 2.0 this gives 20 px on every side.
                int padding = (int)(MainActivity.Resources.DisplayMetrics.Density * 10);
                txt.SetPadding(padding, padding, padding, padding);
                CallLogListDetails.AddView(txt);

                LinearLayout line = new LinearLayout(MainActivity);
                // A divider as wide as its parent (-1) and 1 dp tall, for example 3 px at density
                // 3.0.
                line.LayoutParameters = new LinearLayout.LayoutParams(-1, (int)MainActivity.Resources.DisplayMetrics.Density);
                line.SetBackgroundColor(Color.ParseColor("#CCCCCC"));
                CallLogListDetails.AddView(line);
            }
        }




        protected override void AddCallLogAbstract(CallLog callLog)
        {
            // The adapter count includes header rows, so adding 100 + header count allows 100
            // call-log rows; with 3 headers, entries are added only while the count is below 103.
            if (ListAdapter.Count < 100 + CallLogDateHeaders.Count)
            {
                ListAdapter.AddItem(callLog);
            }
        }

        protected override void AddCallLogAbstract(int index, CallLog callLog)
        {
            // Inserting at an index is not subject to the 100-row cap.
            ListAdapter.AddItem(callLog, index);
        }

        protected override void RemoveCallLogAbstract(string callid, string date)
        {
            Console.WriteLine("RemoveCallLogAbstract");

            // countBefore counts the entries whose day (the text before the first space) matches
            // the removed date, including the entry being removed.
            int countBefore = 0;
            List<object> mylist = null;
            // A snapshot is taken under the lock, and removals are posted to the main handler
            // instead of editing the list while it is iterated.
            lock (ListAdapter.Items) mylist = ListAdapter.Items.ToList();
            foreach (var item in mylist)
            {
                if (item.GetType() == typeof(CallLog))
                {
                    CallLog callLog = item as CallLog;

                    if (callLog.AnsweredDate.Split(new char[] { ' ' })[0] == date.Split(new char[] { ' ' })[0])
                    {
                        countBefore++;
                    }

                    // Every entry with a matching call id is queued for removal, not only the
                    // first.
                    if (callid == callLog.CallId)
                    {
                        Console.WriteLine("RemoveCallLogAbstract callid MATCH");
                        ProgramManager.MainHandler.Run(() =>
                        {
                            ListAdapter.RemoveItem(callLog);
                        });
                    }
                }
            }
            // Because the count includes the removed entry, a value below 2 means the day held at
            // most that one entry, so its header is removed too; for example, a date of "D T"
            // looks up header "D".
            if (countBefore < 2)
            {
                ProgramManager.MainHandler.Run(() =>
                {
                    int dateIndex = CallLogDateHeaders.IndexOf(date.Split(new char[] { ' ' })[0]);
                    if (dateIndex != -1)
                    {
                        ListAdapter.RemoveItem(CallLogDateHeaders[dateIndex]);
                        CallLogDateHeaders.Remove(CallLogDateHeaders[dateIndex]);
                    }
                });
            }
        }

        protected override void RemoveCallLogsAbstract(List<Tuple<string, string>> id_date)
        {
            Console.WriteLine("RemoveCallLogsAbstract");
            // Tracks, per day, how many entries in the snapshot stay after removal.
            var datesCounter = new Dictionary<string, int>();

            List<object> mylist = null;
            lock (ListAdapter.Items) mylist = ListAdapter.Items.ToList();
            foreach (var item in mylist)
            {
                if (item.GetType() == typeof(CallLog))
                {
                    CallLog callLog = item as CallLog;

                    string callLogDate = callLog.AnsweredDate.Split(new char[] { ' ' })[0];
                    if (!datesCounter.ContainsKey(callLogDate))
                    {
                        datesCounter.Add(callLogDate, 0);
                    }
                    // Each entry first counts toward its day, then is taken back off below if its
                    // id appears among the ids to remove.
                    datesCounter[callLogDate]++;

                    // Only the call id in Item1 is compared.
                    foreach (var tuple in id_date)
                    {
                        if (tuple.Item1 == callLog.CallId)
                        {
                            datesCounter[callLogDate]--;
                            ProgramManager.MainHandler.Run(() =>
                            {
                                ListAdapter.RemoveItem(callLog);
                            });
                        }
                    }
                }
            }

            // Days whose count fell below 1 lose their header; only days that appear in the
            // snapshot are checked.
            foreach (var pair in datesCounter)
            {
                if (pair.Value < 1)
                {
                    ProgramManager.MainHandler.Run(() =>
                    {
                        int dateIndex = CallLogDateHeaders.IndexOf(pair.Key);
                        if (dateIndex != -1)
                        {
                            ListAdapter.RemoveItem(CallLogDateHeaders[dateIndex]);
                            CallLogDateHeaders.Remove(CallLogDateHeaders[dateIndex]);
                        }
                    });
                }
            }
        }

        protected override void AddCallLogDateAbstract(string date)
        {
            // Duplicate dates are skipped, and a new header is subject to the same cap as call-log
            // rows so the list stops growing once it is full.
            if (!CallLogDateHeaders.Contains(date) && ListAdapter.Count < 100 + CallLogDateHeaders.Count)
            {
                CallLogDateHeaders.Add(date);
                ListAdapter.AddItem(date);
            }
        }

        protected override void AddCallLogDateAbstract(string date, int index)
        {
            // The same index is used for both the header list and the adapter, and duplicate dates
            // are skipped without a cap check.
            if (!CallLogDateHeaders.Contains(date))
            {
                CallLogDateHeaders.Insert(index, date);
                ListAdapter.AddItem(date, index);
            }

        }

        public override void UpdateThePopup(CallLog callLog)
        {
            // The state string is also the key for its localized label.
            MainActivity.FindViewById<ImageView>(Resource.Id.CallLogListIcon).SetImageResource(StatusDic[callLog.State]);
            MainActivity.FindViewById<TextView>(Resource.Id.CallLogListCallState).Text = ProgramManager.MainHandler.GetStringByKeyName(callLog.State);
            MainActivity.FindViewById<TextView>(Resource.Id.CallLogListCalDate_2).Text = callLog.AnsweredDate;

            // States containing "outgoing" (outgoing, outgoing_unanswered) label the other party
            // "to"; all other states use "from".
            MainActivity.FindViewById<TextView>(Resource.Id.CallLogListFromTo).Text = ProgramManager.MainHandler.GetStringByKeyName(callLog.State.Contains("outgoing") ? "to" : "from");

            MainActivity.FindViewById<TextView>(Resource.Id.CallLogListName).Text = callLog.OtherPartyNumber;

            // The answered-by row is shown only for these two states and only when an answering
            // number exists, showing the name when one is present.
            if (callLog.State == "queue_call_other_answer" || callLog.State == "incoming")
            {
                if (!string.IsNullOrEmpty(callLog.AnsweredByNumber))
                {
                    MainActivity.FindViewById<TextView>(Resource.Id.CallLogListAnswered).Text = (String.IsNullOrEmpty(callLog.AnsweredByName)) ? callLog.AnsweredByNumber : callLog.AnsweredByName;
                    MainActivity.FindViewById<LinearLayout>(Resource.Id.CallLogListLayoutAnswered).Visibility = ViewStates.Visible;
                }
                else
                {
                    MainActivity.FindViewById<LinearLayout>(Resource.Id.CallLogListLayoutAnswered).Visibility = ViewStates.Gone;
                }
            }
            else
            {
                MainActivity.FindViewById<LinearLayout>(Resource.Id.CallLogListLayoutAnswered).Visibility = ViewStates.Gone;
            }

            MainActivity.FindViewById<TextView>(Resource.Id.CallLogListCalDate_2).Text = callLog.AnsweredDate;

            // Adding a contact is offered only when the entry has no name and no phone contact
            // matches its number.
            if (String.IsNullOrEmpty(callLog.OtherPartyName) && !ProgramManager.ContactHandler.PhoneContactExistByNumber(callLog.OtherPartyNumber))
            {
                if (addbtn != null) addbtn.Visibility = ViewStates.Visible;
            }
            else
            {
                if (addbtn != null) addbtn.Visibility = ViewStates.Gone;
            }
           
        }




        protected override void ClearCallLogDateAbstract()
        {
            // Clears only the header list; ClearCallLogAbstract clears the adapter rows, so a full
            // reset needs both calls.
            CallLogDateHeaders.Clear();
        }

        protected override void ClearCallLogAbstract()
        {
            ListAdapter.ClearItems();
        }
    }
}
