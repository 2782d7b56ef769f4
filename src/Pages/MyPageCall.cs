/*
 * Runs the dialer page. Keypad buttons append to a number display, and that display's text drives
 * a local search. The search swaps the call log list for a list of result cells, and the typed
 * number feeds the call, transfer and SMS buttons. View changes are mostly posted through
 * ProgramManager.MainHandler.Run, and the keypadVisible flag gates opening and closing the keypad.
 * OrientationChange places the keypad and call list side by side in landscape or stacked in
 * portrait. InitAbstract resolves the views and creates callLogAdapter, so the view fields stay
 * null until it has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using PeldaTro.CustomViews;
using PeldaTro.CustomViews.Implementations;
using GarneMex;
using GarneMex.Calls;
using GarneMex.Contacts;
using GarneMex.Pages;

namespace PeldaTro.Pages
{
   public class MyPageCall : PageCall
   {
      /// <summary>
      /// Holds the typed digits and also acts as the search box: every change to its text reruns
      /// the search or restores the call log.
      /// </summary>
      TextView numberDisplay;
      /// <summary>
      /// Holds the search result cells; it is emptied and refilled on each nonempty text change.
      /// </summary>
      LinearLayout keyPadSearchList;
      ListView callListLogg;
      public CallLogAdapter callLogAdapter;
      solvelor.PeldaTro.Main MainActivity;
      /// <summary>
      /// Both heights are in density-independent units and are multiplied by DisplayMetrics.Density
      /// at use; for example 120 closed and 360 open give 240 and 720 pixels at density 2.0.
      /// </summary>
      int keyPadHeightOpen;
      int keyPadHeightClosed;

      /// <summary>
      /// Only stores the activity; no views are looked up here, so InitAbstract must be called
      /// before any other member.
      /// </summary>
      public MyPageCall(solvelor.PeldaTro.Main mainActivity) : base()
      {
         MainActivity = mainActivity;
      }      

      public override void InitAbstract()
      {
         // View lookups, adapter setup and all button wiring happen inside this delegate, so the
         // view fields are set only once it executes.
         ProgramManager.MainHandler.Run(new MainHandlerDelegate(() => {
            keyPadHeightClosed = 120;
            // The open keypad is three times the closed strip: 120 * 3 = 360.
            keyPadHeightOpen = keyPadHeightClosed * 3;

            numberDisplay = MainActivity.FindViewById<TextView>(Resource.Id.numberDisplay);
            keyPadSearchList = MainActivity.FindViewById<LinearLayout>(Resource.Id.keyPadSearchList);
            callListLogg = MainActivity.FindViewById<ListView>(Resource.Id.callListLogg);

            // The adapter starts empty and is filled later through AddCallLogToCallAbstract.
            callLogAdapter = new CallLogAdapter(MainActivity, new List<object>() { });
            callListLogg.Adapter = callLogAdapter;
            callListLogg.SetFadingEdgeLength(0);
            callListLogg.DividerHeight = 0;
            // Any scroll state other than Idle collapses the keypad through
            // ProgramManager.PageCall, giving the list more room while scrolling.
            callListLogg.ScrollStateChanged += (object sender, AbsListView.ScrollStateChangedEventArgs e) =>
            {
               if (e.ScrollState != Android.Widget.ScrollState.Idle)
                  ProgramManager.PageCall.CloseKeyPad();
            };
            // Marks the keypad as shown, so the first CloseKeyPad collapses it and OpenKeyPad does
            // nothing until then.
            keypadVisible = true;

            // Each key appends its own label text, so the button label in the layout decides which
            // character is typed.
            MainActivity.FindViewById<Button>(Resource.Id.key_1).Click += (object sender, EventArgs args) => {
               PhoneNumberButtonPressed((sender as Button).Text);
            };
            MainActivity.FindViewById<Button>(Resource.Id.key_2).Click += (object sender, EventArgs args) => {
               PhoneNumberButtonPressed((sender as Button).Text);
            };
            MainActivity.FindViewById<Button>(Resource.Id.key_3).Click += (object sender, EventArgs args) => {
               PhoneNumberButtonPressed((sender as Button).Text);
            };
            MainActivity.FindViewById<Button>(Resource.Id.key_4).Click += (object sender, EventArgs args) => {
               PhoneNumberButtonPressed((sender as Button).Text);
            };
            MainActivity.FindViewById<Button>(Resource.Id.key_5).Click += (object sender, EventArgs args) => {
               PhoneNumberButtonPressed((sender as Button).Text);
            };
            MainActivity.FindViewById<Button>(Resource.Id.key_6).Click += (object sender, EventArgs args) => {
               PhoneNumberButtonPressed((sender as Button).Text);
            };
            MainActivity.FindViewById<Button>(Resource.Id.key_7).Click += (object sender, EventArgs args) => {
               PhoneNumberButtonPressed((sender as Button).Text);
            };
            MainActivity.FindViewById<Button>(Resource.Id.key_8).Click += (object sender, EventArgs args) => {
               PhoneNumberButtonPressed((sender as Button).Text);
            };
            MainActivity.FindViewById<Button>(Resource.Id.key_9).Click += (object sender, EventArgs args) => {
               PhoneNumberButtonPressed((sender as Button).Text);
            };
            Button key_Plus = MainActivity.FindViewById<Button>(Resource.Id.key_Plus);
            key_Plus.Click += (object sender, EventArgs args) => {
               PhoneNumberButtonPressed((sender as Button).Text);
            };
            // A long press on this key appends a literal "+" to the display.
            key_Plus.LongClick += (object sender, View.LongClickEventArgs e) =>
            {
               AddNumberToDisplay("+");
            };
            MainActivity.FindViewById<Button>(Resource.Id.key_0).Click += (object sender, EventArgs args) => {
               PhoneNumberButtonPressed((sender as Button).Text);
            };
            MainActivity.FindViewById<Button>(Resource.Id.key_Asterisk).Click += (object sender, EventArgs args) => {
               PhoneNumberButtonPressed((sender as Button).Text);
            };
            
            // A tap removes the last character; a long press empties the display, which then hides
            // the search list through TextChanged.
            ImageButton clear = MainActivity.FindViewById<ImageButton>(Resource.Id.numberDisplayClear);
            clear.Click += (object sender, EventArgs args) =>
            {
               PhoneNumberClear();
            };
            clear.LongClick += (object sender, View.LongClickEventArgs e) =>
            {
               SetNumberOnDisplay("");
            }; 
            // This button places a call with the typed number through PhoneNumberCall rather than
            // opening the phonebook.
            MainActivity.FindViewById<ImageButton>(Resource.Id.buttonGotoPhonebook).Click += PhoneNumberCall;
            MainActivity.FindViewById<ImageButton>(Resource.Id.buttonTransferNumber).Click += (object s, EventArgs e) =>
            {
               // Does nothing on an empty display. In transfer mode the current call is
               // transferred and the display cleared; otherwise the number goes to the activity's
               // direct transfer action and stays on the display.
               if (numberDisplay.Text.Length > 0)
               {
                  if (ProgramManager.InTransferMode != null)
                  {
                     ProgramManager.CallHandler.MakeTransfer(numberDisplay.Text);
                     numberDisplay.Text = "";
                  }
                  else
                     MainActivity.TransferCallDirectButtonAction(numberDisplay.Text);
               }
            };

            MainActivity.FindViewById<ImageButton>(Resource.Id.buttonPhoneNumberSms).Click += PhoneNumberSms;
            
            MainActivity.FindViewById<ImageButton>(Resource.Id.callList_to_search_list).Click += (object s, EventArgs e) =>
            {
               MainActivity.NavigationController.ChangePage(ProgramManager.PageType.Contacts);
            };

            numberDisplay.SetHint(Resource.String.search_placeholder);
            // Nonempty text clears the old results, runs LocalSearch and shows the result list,
            // while empty text returns to the call log. Exceptions are only logged, so a failing
            // search does not escape the text change callback.
            numberDisplay.TextChanged += (object sender, Android.Text.TextChangedEventArgs e) =>
            {
               try
               {
                  if (e.Text.ToString() != "")
                  {
                     ClearSearchListAbstract();
                     LocalSearch(e.Text.ToString());
                     HideSearchList(false);
                  }
                  else
                     HideSearchList(true);
               }
               catch (Exception ee)
               {
                  Console.WriteLine("[ERROR] numberDisplay.TextChanged " + ee.Message);
               }
            };

            // Tapping the number display toggles the keypad between open and closed.
            numberDisplay.Click += (object sender, EventArgs args) =>
            {
               ToggleKeyPadVisability();
            };
            // Applies the layout for the orientation in effect when the views are first resolved.
            OrientationChange(MainActivity.Resources.Configuration.Orientation == Android.Content.Res.Orientation.Landscape);
         }));

         // Subscribed directly, not inside the handler delegate. The value arrives as a boxed
         // Orientation and is cast back before comparing.
         MainActivity.OrientationChanged += (object value) =>
         {
            Android.Content.Res.Orientation v = (Android.Content.Res.Orientation)value;
            OrientationChange(v == Android.Content.Res.Orientation.Landscape);
         };
      }

      /// <summary>
      /// The cell is built on the calling thread; only adding it to the search list is posted to
      /// the main handler.
      /// </summary>
      public override void AddPhoneContactAbstract(PhoneContact pContact, bool isSearch)
      {
         PhoneContactCell contactCell = new PhoneContactCell(MainActivity, pContact);

         ProgramManager.MainHandler.Run(new MainHandlerDelegate(() => {
            keyPadSearchList.AddView(contactCell);
         }));
         
      }
      /// <summary>
      /// Appends to the adapter directly, not through the main handler as the removals do.
      /// </summary>
      protected override void AddCallLogToCallAbstract(CallLog callLog)
      {
         callLogAdapter.AddItem(callLog);
      }
      /// <summary>
      /// Inserts at the given position in the adapter, again without posting to the main handler.
      /// </summary>
      protected override void AddCallLogToCallAbstract(int index, CallLog callLog)
      {
         callLogAdapter.AddItem(callLog, index);
      }

      protected override void RemoveCallLogAbstract(string callid)
      {
         // Iterates over a snapshot of the items, so the posted removals cannot change the
         // collection being looped over.
         List<object> clonelist = callLogAdapter.Items.ToList();

         foreach (var itm in clonelist)
         {
            CallLog callLog = itm as CallLog;
            // Each entry with a matching CallId is removed, not just the first.
            if (callid == callLog.CallId)
            {
               Console.WriteLine("RemoveCallLogAbstract call page callid MATCH");
               ProgramManager.MainHandler.Run(new MainHandlerDelegate(() =>
               {
                  callLogAdapter.RemoveItem(callLog);
               }));
            }
         }
      }

      protected override void RemoveCallLogsAbstract(List<Tuple<string, string>> id_date)
      {
         // Each item is checked against every pair; Item2 of the tuples is never read.
         List<object> clonelist = callLogAdapter.Items.ToList();
         foreach (var itm in clonelist)
            if (itm.GetType() == typeof(CallLog))
            {
               CallLog callLog = itm as CallLog;
               // If an id appears more than once in id_date, a removal is posted once per
               // occurrence for the same item.
               foreach (Tuple<string, string> sd in id_date)
                  if (sd.Item1 == callLog.CallId)
                     ProgramManager.MainHandler.Run(new MainHandlerDelegate(() =>
                     {
                        callLogAdapter.RemoveItem(callLog);
                     }));
               
            }
      }

      /// <summary>
      /// Replaces the whole text, which fires TextChanged and so reruns the search or hides it when
      /// empty.
      /// </summary>
      public override void SetNumberOnDisplay(string number)
      {
         numberDisplay.Text = number;
      }

      protected override void AddNumberToDisplay(string number)
      {
         numberDisplay.Text += number;
      }

      protected override void PhoneNumberButtonPressed(string number)
      {
         numberDisplay.Text += number;
      }

      /// <summary>
      /// Backspace: "123" becomes "12"; an empty display is left unchanged.
      /// </summary>
      protected override void PhoneNumberClear()
      {
         if (numberDisplay.Text.Length > 0)
            numberDisplay.Text = numberDisplay.Text.Remove(numberDisplay.Text.Length - 1);
      }

      public void PhoneNumberCall(object sender,EventArgs e)
      {
         if (numberDisplay.Text.Length > 0)
         {
            ProgramManager.CallHandler.CallNumber(numberDisplay.Text);
            // Clearing after dialing also switches back to the call log through the TextChanged
            // handler.
            numberDisplay.Text = "";
         }
      }

      public void PhoneNumberSms(object sender, EventArgs e)
      {
         if (numberDisplay.Text.Length > 0)
         {
            // The typed number is passed as both the first and second argument. The display is
            // then cleared, which restores the call log.
            ProgramManager.PageMessages.SetMessagesPopup(numberDisplay.Text, numberDisplay.Text, true);
            numberDisplay.Text = "";
         }

      }
      protected override void GoToPhonebook()
      {
         // Opens MainActivity.ContactUri with ActionView in another activity.
         Intent viewContact = new Intent(
         Intent.ActionView,
             MainActivity.ContactUri);

         MainActivity.StartActivity(viewContact);
      }

      public override void CloseKeyPad()
      {
         // Collapses only in portrait; in landscape the keypad stays open and the flag stays true.
         if (keypadVisible && MainActivity.Resources.Configuration.Orientation != Android.Content.Res.Orientation.Landscape)
         {
            keypadVisible = false;
            LinearLayout keyPad = MainActivity.FindViewById<LinearLayout>(Resource.Id.keyPadViewKeys);
            LinearLayout fullKeyPad = MainActivity.FindViewById<LinearLayout>(Resource.Id.keyPadViewFull);
            Display display = MainActivity.WindowManager.DefaultDisplay;
            ProgramManager.MainHandler.Run(new MainHandlerDelegate(() =>
            {
               // The full keypad shrinks to the closed strip, 120 * density pixels, and the key
               // grid is hidden with Gone.
               fullKeyPad.LayoutParameters.Height = (int)(MainActivity.Resources.DisplayMetrics.Density * keyPadHeightClosed);
               keyPad.Visibility = Android.Views.ViewStates.Gone;
            }));

         }
      }
      public override void OpenKeyPad()
      {
         // Unlike CloseKeyPad there is no orientation check, but in landscape the flag is already
         // true, so this returns at once.
         if (!keypadVisible)
         {
            keypadVisible = true;
            LinearLayout keyPad = MainActivity.FindViewById<LinearLayout>(Resource.Id.keyPadViewKeys);
            LinearLayout fullKeyPad = MainActivity.FindViewById<LinearLayout>(Resource.Id.keyPadViewFull);
            Display display = MainActivity.WindowManager.DefaultDisplay;
            ProgramManager.MainHandler.Run(new MainHandlerDelegate(() =>
            {
               // Restores the full height, 360 * density pixels, and shows the key grid again.
               fullKeyPad.LayoutParameters.Height = (int)(MainActivity.Resources.DisplayMetrics.Density * keyPadHeightOpen);
               keyPad.Visibility = Android.Views.ViewStates.Visible;
            }));
         }
      }

      protected override void SearchCompleted(System.Json.JsonValue parsedSearch) { }

      /// <summary>
      /// Contact results are looked up by ID in either the phonebook map or the user map, and an ID
      /// missing from its map adds nothing. A call log ID missing from CallLogsMap throws, and the
      /// error is caught and logged here.
      /// </summary>
      protected override void AddSearchResultAbstract(ProgramManager.SearchType typeOfSearch, string ID, string typeOfMatch)
      {
         try 
         {
            string number = null;

            if (typeOfSearch == ProgramManager.SearchType.phoneBookContact || typeOfSearch == ProgramManager.SearchType.userContact)
            {
               Dictionary<string, Contact> contactMap = new Dictionary<string, Contact>();

               if (typeOfSearch == ProgramManager.SearchType.phoneBookContact)
                  contactMap = ProgramManager.ContactHandler.PhonebookContactsMap;
               else
                  contactMap = ProgramManager.ContactHandler.UserContactsMap;

               Contact savedContact = null;

               if (contactMap.TryGetValue(ID, out savedContact))
               {
                  // The number is taken from the extension when one is set, and otherwise from the
                  // contact's first number.
                  if (string.IsNullOrEmpty(savedContact.Extension))
                     number = savedContact.GetFirstNumber();
                  else
                     number = savedContact.Extension;

                  if (string.IsNullOrEmpty(number))
                  {
                     Console.WriteLine("Adding contact search");
                     ContactCell tmpFieldWrapp = new ContactCell(MainActivity, savedContact);
                     ProgramManager.MainHandler.Run(new MainHandlerDelegate(() => {
                        keyPadSearchList.AddView(tmpFieldWrapp);
                     }));
                  }
                  else
                  {
                     ContactCell tmpFieldWrapp = new ContactCell(MainActivity, savedContact);
                     ProgramManager.MainHandler.Run(new MainHandlerDelegate(() => {
                        keyPadSearchList.AddView(tmpFieldWrapp);
                     }));
                  }
               }
            }
            else if(typeOfSearch == ProgramManager.SearchType.calllog)
            {
               CallLogCell tmpFieldWrapp = new CallLogCell(MainActivity, ProgramManager.CallHandler.CallLogsMap[ID]);
               ProgramManager.MainHandler.Run(new MainHandlerDelegate(() => {
                  keyPadSearchList.AddView(tmpFieldWrapp);
               }));
            }
         }
         catch(Exception e)
         { Console.WriteLine("AddSearchResultAbstract Failed " + e.Message); }
      }

      /// <summary>
      /// Posted to the main handler, so removal runs through it like the additions in
      /// AddSearchResultAbstract and AddPhoneContactAbstract.
      /// </summary>
      protected override void ClearSearchListAbstract()
      {
         ProgramManager.MainHandler.Run(new MainHandlerDelegate(() => {
            keyPadSearchList.RemoveAllViews();
         }));
      }

      protected override void ClearCallLogAbstract()
      {
         ProgramManager.MainHandler.Run(new MainHandlerDelegate(() => {
            callLogAdapter.ClearItems();
         }));
      }

      /// <summary>
      /// Fade animations are loaded fresh on each call. The visibility swap happens only in the
      /// exit animation's end handler.
      /// </summary>
      public override void HideSearchList(bool hide)
      {
         ProgramManager.MainHandler.Run(new MainHandlerDelegate(() => {
            Animation Exit_Anim = AnimationUtils.LoadAnimation(MainActivity, Resource.Animation.abc_fade_out);
            Animation Enter_Anim = AnimationUtils.LoadAnimation(MainActivity, Resource.Animation.abc_fade_in);
            if (hide)
            {
               // Switches to the call log when the search list's fade-out ends. If the search list
               // is already not visible, no exit animation runs and the visibilities are not
               // changed by this call.
               Exit_Anim.AnimationEnd += (object s, Animation.AnimationEndEventArgs e) =>
               {
                  keyPadSearchList.Visibility = ViewStates.Gone;
                  callListLogg.Visibility = ViewStates.Visible;
               };
               callListLogg.StartAnimation(Enter_Anim);
               if (keyPadSearchList.Visibility == ViewStates.Visible)
                  keyPadSearchList.StartAnimation(Exit_Anim);
            }
            else
            {
               // Switches to the search list when the call log's fade-out ends. If the call log is
               // already gone, this call only fades the search list in without setting its
               // visibility.
               Exit_Anim.AnimationEnd += (object s, Animation.AnimationEndEventArgs e) =>
               {
                  keyPadSearchList.Visibility = ViewStates.Visible;
                  callListLogg.Visibility = ViewStates.Gone;
               };
               if (callListLogg.Visibility == ViewStates.Visible)
                  callListLogg.StartAnimation(Exit_Anim);
               
               keyPadSearchList.StartAnimation(Enter_Anim);
            }
         }));
      }

      /// <summary>
      /// The variable named halfScreenWith holds the full display width in pixels and is halved
      /// where it is used; for a width of 1080 each pane gets 540.
      /// </summary>
      public void OrientationChange(bool lanscape)
      {
         LinearLayout callList_keypad = MainActivity.FindViewById<LinearLayout>(Resource.Id.callList_keypad);
         LinearLayout fullKeyPad = MainActivity.FindViewById<LinearLayout>(Resource.Id.keyPadViewFull);
         Display display = MainActivity.WindowManager.DefaultDisplay;
         Android.Graphics.Point point = new Android.Graphics.Point();
         display.GetSize(point);
         int halfScreenWith = point.X;
         if (lanscape)
         {
            // Landscape forces the keypad open and its keys visible, since CloseKeyPad never
            // collapses it in this orientation.
            keypadVisible = true;
            MainActivity.FindViewById<LinearLayout>(Resource.Id.keyPadViewKeys).Visibility = ViewStates.Visible;
            FrameLayout.LayoutParams camParams = new FrameLayout.LayoutParams(callList_keypad.LayoutParameters);

            // The call list takes the right half at full height and loses its bottom padding
            // because no keypad sits beneath it.
            camParams.Width = halfScreenWith / 2;
            camParams.Height = ViewGroup.LayoutParams.MatchParent;
            camParams.Gravity = GravityFlags.Right;
            callList_keypad.LayoutParameters = camParams;
            callList_keypad.SetPadding(callList_keypad.PaddingLeft, callList_keypad.PaddingTop, callList_keypad.PaddingRight, 0);

            FrameLayout.LayoutParams listParams = new FrameLayout.LayoutParams(fullKeyPad.LayoutParameters);
            // The keypad takes the left half at full height.
            listParams.Width = halfScreenWith / 2;
            listParams.Height = ViewGroup.LayoutParams.MatchParent;
            listParams.Gravity = GravityFlags.Left;
            fullKeyPad.LayoutParameters = listParams;
            
         }
         else
         {
            FrameLayout.LayoutParams camParams = new FrameLayout.LayoutParams(callList_keypad.LayoutParameters);
            camParams.Width = ViewGroup.LayoutParams.MatchParent;
            camParams.Height = ViewGroup.LayoutParams.MatchParent;
            camParams.Gravity = GravityFlags.Center;
            callList_keypad.LayoutParameters = camParams;
            // In portrait the list fills the screen, with bottom padding equal to the closed
            // keypad height so its last rows are not covered by the collapsed strip.
            callList_keypad.SetPadding(callList_keypad.PaddingLeft, callList_keypad.PaddingTop, callList_keypad.PaddingRight, (int)(MainActivity.Resources.DisplayMetrics.Density * keyPadHeightClosed));

            FrameLayout.LayoutParams listParams = new FrameLayout.LayoutParams(fullKeyPad.LayoutParameters);
            listParams.Width = ViewGroup.LayoutParams.MatchParent;
            // The keypad is anchored to the bottom at the open height, 360 * density pixels.
            // keypadVisible and the key visibility are not reset here.
            listParams.Height = (int)(MainActivity.Resources.DisplayMetrics.Density * keyPadHeightOpen);
            listParams.Gravity = GravityFlags.Bottom;
            fullKeyPad.LayoutParameters = listParams;
         }        
      }

      public override void ShowSmsButtonAbstract(bool show)
      {
         ProgramManager.MainHandler.Run(new MainHandlerDelegate(() => {
            // Gone instead of Invisible, so the hidden SMS button gives up its space in the
            // layout.
            MainActivity.FindViewById<ImageButton>(Resource.Id.buttonPhoneNumberSms).Visibility = show? ViewStates.Visible : ViewStates.Gone;
         }));
      }
      
   }
}
