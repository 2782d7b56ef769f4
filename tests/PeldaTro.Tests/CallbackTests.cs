/*
 * Exercises the callback feature in two ways: by driving the app on a phone against a PBX server,
 * and by calling CallbackCase and the page in-process. The device tests send text commands through
 * Phone. They read back the last screen dump, and they check the server's JSON data under its Sync
 * lock. The UntilScreen and UntilData helpers poll every 500 ms for up to 30 s because the app
 * answers asynchronously. The in-process tests set ProgramManager's statics through Session. The
 * field initialisers capture those statics when xUnit creates the per-test instance, and Dispose
 * puts them back after the test.
 */
using System;
using System.Collections.Generic;
using System.Json;
using System.Linq;
using System.Text.RegularExpressions;
using GarneMex;
using GarneMex.Callback;
using Newtonsoft.Json.Linq;
using PeldaTro.Handlers;
using PeldaTro.Pages;
using Xunit;

namespace PeldaTro.Tests
{
    public class CallbackTests : IDisposable
    {
        // The in-process tests set the session's statics: each test leaves them as it found them.
        readonly MainHandler mainHandler = ProgramManager.MainHandler;
        readonly string extension = ProgramManager.Extension;
        readonly UserRights userRights = ProgramManager.UserRights;
        readonly wsSession webSession = ProgramManager.WebSession;
        readonly CallbackHandler callbackHandler = ProgramManager.CallbackHandler;

        /// <summary>
        /// xUnit calls this after every test, whether it passes or fails, so a Session call cannot
        /// carry its extension, rights or categories into the next test.
        /// </summary>
        public void Dispose()
        {
            ProgramManager.MainHandler = mainHandler;
            ProgramManager.Extension = extension;
            ProgramManager.UserRights = userRights;
            ProgramManager.WebSession = webSession;
            ProgramManager.CallbackHandler = callbackHandler;
        }

        // ---- helpers ----------------------------------------------------------------------------------------

        // Phone.Until for a screen condition: runs the commands, then looks at the screen (left of the app's own
        // output) until the condition holds (up to 30 s); returns that screen.
        static string UntilScreen(Phone phone, Func<string, bool> done, params string[] commands)
        {
            // Appends "screen" so the first check sees the state right after the commands.
            // Phone.Do returns all of its output, and ScreenOf keeps only the last dump.
            string s = ScreenOf(phone.Do(commands.Concat(new[] { "screen" }).ToArray()));
            // Makes at most 60 further polls of 500 ms, about 30 s. If the condition never holds,
            // the last screen is still returned, so the caller's assertion fails with that screen
            // as its message.
            for (int i = 0; i < 60 && !done(s); i++) s = ScreenOf(phone.Do("wait 500", "screen"));
            return s;
        }

        /// <summary>
        /// Text overload: a plain substring test on the screen.
        /// </summary>
        static string UntilScreen(Phone phone, string text, params string[] commands) => UntilScreen(phone, s => s.Contains(text), commands);

        static string ScreenOf(string output)
        {
            // Matches "activity " only at a line start, so earlier dumps in the same output are
            // skipped. For example, "ok\nactivity A…\nactivity B…" yields the text from "activity
            // B". With no dump the result is empty, so no text condition can match.
            int i = output.LastIndexOf("\nactivity ", StringComparison.Ordinal);
            return i < 0 ? "" : output.Substring(i + 1);
        }

        /// <summary>
        /// Each case row on screen carries one CallbackCaseCell token, so the count is the number
        /// of rows shown.
        /// </summary>
        static int Rows(string screen) => Regex.Matches(screen, "CallbackCaseCell").Count;

        static string Showing(string n) => "@callback_showing_number \"" + n + "\"";

        // The menu shows Callback once the session has set the rights; the page shows the open cases.
        static string OpenCallbackPage(Phone phone)
        {
            // The Callback menu item shows only after the session has set the rights, so the
            // helper waits for it before tapping. The page counts as open once a Waiting row is
            // shown.
            phone.LogIn();
            UntilScreen(phone, "@menuCallback", "tap MainMenuButton");
            return UntilScreen(phone, "CallbackCaseView \"Waiting\"", "tap menuCallback");
        }

        static JObject Case(Pbx pbx, string id)
        {
            // Reads under the server's lock and returns a deep clone, so assertions see a snapshot
            // the server thread cannot change. The result is null when no case has the id, which
            // the delete test asserts.
            lock (pbx.Server.Sync) return (JObject)pbx.Server.Data["callback_cases"].FirstOrDefault(c => (string)c["id"] == id)?.DeepClone();
        }

        static List<string> Members(Pbx pbx, string list)
        {
            // First throws if the list id is missing. Members keep their stored order, and the
            // membership assertions compare that order exactly.
            lock (pbx.Server.Sync) return pbx.Server.Data["callback_lists"].First(l => (string)l["id"] == list)["members"].Select(m => (string)m).ToList();
        }

        // A copy of case 77 (open, waiting), in the list, created at init, number 070555<id>.
        static void AddCase(Pbx pbx, string id, string list, long init)
        {
            lock (pbx.Server.Sync)
            {
                // Cloning case 77 keeps every field the app parses. For example, AddCase(pbx,
                // "1003", "5", t) makes case 1003 in list 5 with number 0705551003 and init_epoch
                // t as a string.
                var c = (JObject)pbx.Server.Data["callback_cases"].First(k => (string)k["id"] == "77").DeepClone();
                c["id"] = id; c["cl_list_id"] = list; c["init_epoch"] = init.ToString(); c["main_contact"] = "070555" + id;
                // Emptied so the copy does not inherit case 77's comments or its voicemail
                // attachment.
                c["comments"] = new JArray(); c["attachments"] = new JArray();
                ((JArray)pbx.Server.Data["callback_cases"]).Add(c);
            }
        }

        // Waits (up to 30 s) for a change the PBX stand-in gets from the app.
        static void UntilData(Phone phone, Func<bool> done)
        {
            // Each poll sends "wait 500" to the phone, so the app keeps running between checks.
            // After 60 tries it returns quietly and leaves the failure to the caller's assertion.
            for (int i = 0; i < 60 && !done(); i++) phone.Do("wait 500");
        }

        // ---- the jobs, as the device drives them ------------------------------------------------------------

        [Fact]
        public void DashboardCountsAndLoadsCasesByCounterAndLoadMorePagesOn()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Adds 35 open cases in list 5, created from now-60 down to now-94 s, all today.
                // Together with the open cases 77 and 78 that makes 37 open.
                for (int i = 0; i < 35; i++) AddCase(pbx, (1000 + i).ToString(), "5", now - 60 - i);

                OpenCallbackPage(phone);
                // One page holds 30 rows, so 30 of the 37 open cases show and Load more appears.
                string s = UntilScreen(phone, Showing("30 cases"));
                Assert.Contains("@case_mine \"1\"", s);
                // Mine is 1 because only case 78 belongs to 201. Today is 35 because 77 and 78 are
                // older.
                Assert.Contains("@case_open \"37\"", s);
                Assert.Contains("@case_today \"35\"", s);
                Assert.Contains("@case_yesterday \"0\"", s);
                Assert.Equal(30, Rows(s));
                Assert.Contains("ListElementButton \"Load more\"", s);

                // The single case of mine fits on one page, so Load more disappears.
                s = UntilScreen(phone, Showing("1 case"), "tap case_mine_button");
                Assert.Equal(1, Rows(s));
                Assert.Contains("CallbackCaseView \"You are hand…\"", s);   // case 78, the one 201 handles
                Assert.DoesNotContain("Load more", s);

                s = UntilScreen(phone, Showing("30 cases"), "tap case_today_button");   // case 77 and 78 are older
                // Load more fetches the 5 remaining cases for today (30 + 5 = 35) and then hides,
                // since nothing is left.
                s = UntilScreen(phone, Showing("35 cases"), "tap Load more");
                Assert.Equal(35, Rows(s));
                Assert.DoesNotContain("Load more", s);
            }
        }

        [Fact]
        public void FilterPopupLoadsTheFilteredCasesAndClearFilterGoesBackToOpenCases()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                // A case created now, so the Today date filter below has exactly one open match.
                AddCase(pbx, "90", "5", DateTimeOffset.UtcNow.ToUnixTimeSeconds());   // today's case, number 07055590
                OpenCallbackPage(phone);
                // BarButton#1 selects the first bar button by index, because the filter button has
                // no text to tap.
                UntilScreen(phone, "@callback_filter_status", "tap BarButton#1");   // the filter button shows an icon only
                // Deselects Open, selects Closed and sets the number prefix 0706. The Done label
                // belongs to closed cases, so it shows once the filtered list is drawn.
                string s = UntilScreen(phone, "CallbackCaseView \"Done\"", "tap callback_filter_status", "tap Open", "tap Closed", "dialog Done",
                    "tap callback_filter_number", "type EditText 0706", "dialog Done", "tap Case filter");
                // Only the closed case 79 matches both Closed and prefix 0706, so one row shows.
                s = UntilScreen(phone, Showing("1 case"));
                Assert.Equal(1, Rows(s));
                Assert.Contains("\"0706666666\"", s);       // closed case 79 only
                Assert.Contains("@clearCustomFilter \"Clear filter\"", s);

                UntilScreen(phone, "@callback_filter_date", "tap BarButton#1");
                // Taps Open back on, so both statuses are selected. Typing nothing clears the
                // number, and Today sets the date; the filter label confirms the date before
                // filtering.
                s = UntilScreen(phone, "@callback_filter_date \"Today\"", "tap callback_filter_status", "tap Open", "dialog Done",
                    "tap callback_filter_number", "type EditText", "dialog Done", "tap callback_filter_date", "dialog Today", "dialog Done");
                // The previous result also had one row, so the wait also requires a Waiting row:
                // case 90 is open, while 79 showed Done.
                s = UntilScreen(phone, x => Rows(x) == 1 && x.Contains("CallbackCaseView \"Waiting\"") && x.Contains(Showing("1 case")), "tap Case filter");
                Assert.Contains("\"07055590\"", s);           // open or closed, created today

                // Clearing returns to the open cases 77, 78 and 90, which gives three rows, and
                // the clear button goes away.
                s = UntilScreen(phone, Showing("3 cases"), "tap Clear filter");
                Assert.Equal(3, Rows(s));
                Assert.DoesNotContain("@clearCustomFilter", s);
            }
        }

        [Fact]
        public void CategoryPopupSavesMyListMembership()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                OpenCallbackPage(phone);
                string s = UntilScreen(phone, "Sales callbacks", "tap Categories");
                // Only one box starts checked, because 201 belongs only to list 5.
                Assert.Equal(1, Regex.Matches(s, @"CheckBox \[x\]").Count);   // member of Support callbacks only

                // CheckBox#2 is the box for list 6. Save sends the state of every box at once.
                phone.Do("tap CheckBox#2", "tap Save");
                // Polls the server data until 201 appears in list 6.
                UntilData(phone, () => Members(pbx, "6").Contains("201"));
                // List 5 keeps its order and its members, while 201 is appended after 203 in list
                // 6.
                Assert.Equal(new[] { "201", "202" }, Members(pbx, "5"));
                Assert.Equal(new[] { "203", "201" }, Members(pbx, "6"));

                // The reopened popup shows two checked boxes loaded again from the server, and
                // list 6 now counts two agents.
                s = UntilScreen(phone, x => Regex.Matches(x, @"CheckBox \[x\]").Count == 2, "tap Categories");   // the lists came back from the PBX
                Assert.Contains("\"2 agents\"", s);
            }
        }

        [Fact]
        public void CategoryPopupWithoutCategoriesSavesNoMembership()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                // The lists are emptied before login, so the app loads no categories at all.
                lock (pbx.Server.Sync) pbx.Server.Data["callback_lists"] = new JArray();
                phone.LogIn();
                UntilScreen(phone, "@menuCallback", "tap MainMenuButton");
                // Waits for the Categories button instead of calling OpenCallbackPage, which waits
                // for a Waiting row.
                UntilScreen(phone, "BarButton \"Categories\"", "tap menuCallback");
                UntilScreen(phone, "\"No categories\"", "tap Categories");
                // Sees waits for the popup to close back to the Callback title before the request
                // count is read.
                phone.Sees("@titleBar \"Callback\"", "tap Save");
                // Even with no categories, Save sends exactly one membership request.
                Assert.Equal(1, pbx.Requests("soap:save_callback_lists_membership"));
            }
        }

        [Fact]
        public void CaseIsTakenThenCalledAfterThePbxPreloadsTheCall()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                OpenCallbackPage(phone);
                // Tapping the Waiting row opens an action dialog titled with the case id, here
                // case 77.
                string s = UntilScreen(phone, "dialog \"case 77\"", "tap Waiting");
                // The item list and its order are compared exactly. Case 77 is open, has no owner,
                // has a voicemail, and belongs to list 5, where 201 is a member.
                Assert.Contains("items [Handle] [Call] [Listen to voicemail] [Send SMS] [Close] [Delete]", s);

                // Handling adds 201 to the owners, so mine goes from 1 to 2 and the Waiting row
                // disappears.
                s = UntilScreen(phone, "@case_mine \"2\"", "dialog Handle");
                Assert.Contains("201", Case(pbx, "77")["owners"].Select(o => (string)o));
                Assert.DoesNotContain("Waiting", s);

                // Both 77 and 78 now read "You are hand…". Case 78 is listed first, so #2 picks
                // case 77.
                s = UntilScreen(phone, "dialog \"case 77\"", "tap You are hand…#2");   // 77 is below 78
                // Once the case is owned, Handle gives way to Resign.
                Assert.Contains("items [Call] [Listen to voicemail] [Send SMS] [Resign] [Close] [Delete]", s);
                s = UntilScreen(phone, "@calls_popup_other_part_name", "dialog Call");
                Assert.True(s.Contains("\"Dave External\"") || s.Contains("\"0704444444\""), s);   // the case's number (a phonebook contact)
                // On this server version, Call asks for one preload of the call.
                Assert.Equal(1, pbx.Requests("soap:callback_case_preload_call"));
                // The count goes from the case's one earlier try to 2, showing that the server
                // counted this call.
                Assert.Equal(2, (int)Case(pbx, "77")["call_tries"]);
            }
        }

        [Fact]
        public void CaseIsResignedClosedAndReopenedAndTheListAndDashboardFollow()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                OpenCallbackPage(phone);
                // Case 78 is the only one that 201 handles, so resigning it brings mine to 0.
                string s = UntilScreen(phone, "@case_mine \"0\"", "tap You are hand…", "dialog Resign");
                // Waits until both 77 and 78 show as Waiting again.
                s = UntilScreen(phone, x => Regex.Matches(x, "CallbackCaseView \"Waiting\"").Count == 2);
                Assert.Empty(Case(pbx, "78")["owners"]);

                // infoButtonView#1 is the first row's info button, which is case 78's popup.
                UntilScreen(phone, "TextView \"Invoice question\"", "tap infoButtonView#1");   // case 78's popup
                // Closing 78 from the popup's Actions leaves 77 as the only open case, and the
                // server records 201 as the closer.
                s = UntilScreen(phone, Showing("1 case"), "tap Actions", "dialog Close");   // the list of open cases drops it
                Assert.Contains("@case_open \"1\"", s);
                Assert.Equal("201", (string)Case(pbx, "78")["closed_by"]);

                UntilScreen(phone, "@callback_filter_status", "tap BarButton#1");
                // With only Closed selected, the list shows three closed cases, and 78 is now
                // among them.
                UntilScreen(phone, Showing("3 cases"), "tap callback_filter_status", "tap Closed", "dialog Done", "tap Case filter");
                // Done#1 is the first closed row, which is case 78.
                s = UntilScreen(phone, "dialog \"case 78\"", "tap Done#1");   // 78, closed by me
                // A case closed by 201 offers Reopen; Delete also shows.
                Assert.Contains("items [Reopen] [Delete]", s);
                // Reopening raises the open count from 1 back to 2.
                s = UntilScreen(phone, "@case_open \"2\"", "dialog Reopen");
                Assert.Equal("open", (string)Case(pbx, "78")["status"]);
            }
        }

        [Fact]
        public void CaseIsDeletedOnlyAfterTheAreYouSureDialog()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                OpenCallbackPage(phone);
                // The first Delete only opens the confirmation dialog, with Delete and Cancel
                // buttons.
                string s = UntilScreen(phone, "dialog \"Do you really want to delete this case 77?\"", "tap Waiting", "dialog Delete");
                Assert.Contains("buttons [Delete] [Cancel]", s);
                // Cancel closes the dialog without sending anything, so case 77 is still on the
                // server.
                phone.Do("dialog Cancel");
                Assert.NotNull(Case(pbx, "77"));

                // The second "dialog Delete" presses the confirmation button. Case 77 leaves both
                // the list and the server, and only 78 stays open.
                s = UntilScreen(phone, Showing("1 case"), "tap Waiting", "dialog Delete", "dialog Delete");
                Assert.DoesNotContain("Waiting", s);
                Assert.Contains("@case_open \"1\"", s);
                Assert.Null(Case(pbx, "77"));
            }
        }

        [Fact]
        public void CasePopupShowsDetailsTakesCommentsAndPlaysTheVoicemail()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                OpenCallbackPage(phone);
                // infoButtonView#2 opens case 77's popup, because 77 is the second row.
                string s = UntilScreen(phone, "TextView \"Order 123\"", "tap infoButtonView#2");
                // The queue name appears only after the queues have loaded, so the popup is closed
                // and reopened, up to 20 times, until it shows.
                for (int i = 0; i < 20 && !s.Contains("TextView \"Support queue\""); i++)   // the queue's name once the queues have loaded
                    s = UntilScreen(phone, "TextView \"Order 123\"", "back", "wait 500", "tap infoButtonView#2");
                Assert.Contains("@titleBar \"77\"", s);
                // This is the label for case colour 1; it matches the key that the in-process test
                // expects for colour 1.
                Assert.Contains("TextView \"Less than  30 min left\"", s);
                Assert.Contains("TextView \"Missed call in queue\"", s);
                Assert.Contains("TextView \"Support queue\"", s);
                Assert.Contains("AttachmentView \"Tap to listen\"", s);
                Assert.Contains("TextView \"Called once, no answer\"", s);

                // The added comment shows in the popup with its author's name, and the server
                // stores it as the case's last comment.
                s = UntilScreen(phone, "TextView \"Will call at 3\"", "tap Add comment", "type EditText Will call at 3", "dialog Add");
                Assert.Contains("TextView \"Alice Andersson\"", s);
                Assert.Equal("Will call at 3", (string)Case(pbx, "77")["comments"].Last()["text"]);

                // Tapping the voicemail of an unhandled case first takes the case and then plays
                // it. The play triggers exactly one download of the file.
                s = UntilScreen(phone, "Playing voicemail", "tap Voicemail message");   // takes the case, then plays its attachment
                Assert.Contains("TextView \"You are handling it\"", s);
                Assert.Contains("@audiomail_duration \"0:03\"", s);
                Assert.Equal(1, pbx.Requests("GET /api/files/cb77.wav"));

                phone.Do("dialog Stop", "back");
                // Playing again from the list's action sheet downloads the file a second time; #2
                // selects case 77's row.
                UntilScreen(phone, "Playing voicemail", "tap You are hand…#2", "dialog Listen to voicemail");   // from the list's action sheet
                Assert.Equal(2, pbx.Requests("GET /api/files/cb77.wav"));
            }
        }

        [Fact]
        public void SmsActionOpensTheConversationWithTheCaseNumber()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                OpenCallbackPage(phone);
                // Send SMS opens the conversation for 0704444444, which is recognised by a message
                // already in that thread.
                string s = UntilScreen(phone, "TextView \"Please call me back\"", "tap Waiting", "dialog Send SMS");   // the SMS conversation with 0704444444
                Assert.Contains("@writeMessageField", s);
            }
        }

        // ---- branches and error paths the jobs rest on ------------------------------------------------------

        [Fact]
        public void BeforePbx376ACaseIsCalledWithoutPreload()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                // Sets the server version to 3.7.5, below the 3.7.6 that the test's name gives for
                // preloading.
                lock (pbx.Server.Sync) pbx.Server.Data["pbx"]["version"] = "3.7.5";
                OpenCallbackPage(phone);
                UntilScreen(phone, "@calls_popup_other_part_name", "tap Waiting", "dialog Call");
                // At this version Call first takes the case and sends no preload request.
                Assert.Equal(1, pbx.Requests("soap:take_callback_case"));
                Assert.Equal(0, pbx.Requests("soap:callback_case_preload_call"));
            }
        }

        [Fact]
        public void RefusedTakeShowsTheErrorAndLeavesTheCaseWaiting()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                OpenCallbackPage(phone);
                // Removes 201 from list 5 after the page has loaded, so the app still offers
                // Handle but the server refuses it.
                lock (pbx.Server.Sync)   // the PBX dropped me from the list meanwhile
                    ((JArray)pbx.Server.Data["callback_lists"].First(l => (string)l["id"] == "5")["members"]).First(m => (string)m == "201").Remove();
                string s = UntilScreen(phone, "dialog \"Failed to take the case\"", "tap Waiting", "dialog Handle");
                // The error dialog shows the server's message, the row stays Waiting and the case
                // gets no owner.
                Assert.Contains("You are not a member of this callback list", s);
                Assert.Contains("CallbackCaseView \"Waiting\"", s);
                Assert.Empty(Case(pbx, "77")["owners"]);
            }
        }

        [Fact]
        public void CaseOfAListIAmNotInOffersOnlyToJoinTheList()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                // A new case in list 6, where 201 is not a member, created now so that it is the
                // newest row.
                AddCase(pbx, "90", "6", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                OpenCallbackPage(phone);
                // Waiting#1 is the first Waiting row, which is case 90.
                string s = UntilScreen(phone, "dialog \"case 90\"", "tap Waiting#1");   // the newest, in Sales callbacks
                // The only item offered is to join the list; its text embeds the list's name.
                Assert.Contains("items [AddSales callbacks as your category]", s);

                phone.Do("dialog AddSales callbacks as your category");
                // Joining appends 201 to list 6 and leaves the membership of list 5 unchanged.
                UntilData(phone, () => Members(pbx, "6").Contains("201"));
                Assert.Equal(new[] { "203", "201" }, Members(pbx, "6"));
                Assert.Equal(new[] { "201", "202" }, Members(pbx, "5"));   // kept
            }
        }

        // ---- CallbackCase's rules, in-process -----------------------------------------------------------

        static CallbackCase NewCase(string status, string owner = null, string createdBy = "800", string closedBy = "", bool attachment = false, string color = "1")
        {
            // The attachment case gets one wav file; without an attachment the array stays empty.
            string attachments = attachment
                ? "[{\"createdat\":\"1\",\"description\":\"\",\"download_filename\":\"a.wav\",\"download_url\":\"/a.wav\",\"filesize\":\"44\",\"filetype\":\"wav\",\"filetypedescription\":\"Audio\",\"formatted_filesize\":\"1 KB\",\"icon\":\"audio\",\"id\":3,\"mimetype\":\"audio/wav\"}]"
                : "[]";
            // A null owner gives an empty owners array; otherwise one owner entry carries the
            // given extension.
            string owners = owner == null ? "[]" : "[{\"id\":\"1\",\"owner_id\":\"" + owner + "\",\"name\":\"\",\"case_id\":\"7\"}]";
            // Builds case 7 in list 5 with number 0704444444. Only status, colour, creator,
            // closer, owners and attachments vary between calls.
            return new CallbackCase(JsonValue.Parse("{\"id\":\"7\",\"announced\":\"0\",\"case_color\":\"" + color + "\",\"cl_list_desc\":\"Support callbacks\",\"cl_list_id\":\"5\","
                + "\"closed_by\":\"" + closedBy + "\",\"closed_epoch\":\"\",\"created_by\":\"" + createdBy + "\",\"status\":\"" + status + "\",\"detailed_status\":\"\","
                + "\"due_epoch\":\"\",\"due_epoch_end\":\"\",\"init_epoch\":\"1\",\"main_contact\":\"0704444444\",\"reference\":\"\",\"warning_level\":\"0\","
                + "\"owners_a\":" + owners + ",\"comments_a\":[],\"file_attachments_a\":" + attachments + "}"));
        }

        // As the session sets it up: me (201), my rights, the PBX version and the lists (I am in list 5 only if member).
        // In-process the app's strings are not loaded, so GetStringByKeyName gives the keys.
        static void Session(bool admin, bool sms = true, string pbxVersion = "3.8.0", bool member = true)
        {
            // A main handler is created only when none is set; every other static below is
            // replaced on each call.
            if (ProgramManager.MainHandler == null) ProgramManager.MainHandler = new MyMainHandler(new solvelor.PeldaTro.Main());
            ProgramManager.Extension = "201";
            ProgramManager.UserRights = new UserRights();
            ProgramManager.UserRights.SetRight(UserRights.Right.callback_case_admin, admin);
            ProgramManager.UserRights.SetRight(UserRights.Right.sms, sms);
            // The session JSON carries only an id, the server version and the server time, and the
            // SMS action tests read the version from it.
            ProgramManager.WebSession = new wsSession(JsonValue.Parse("{\"id\":\"s\",\"pbxversion\":\"" + pbxVersion + "\",\"server_time\":1}"));
            ProgramManager.CallbackHandler = new MyCallbackHandler();
            // Category 5 always lists 202 and lists 201 only when member is true, which decides
            // whether 201 may act on list 5 cases.
            ProgramManager.CallbackHandler.AddCategory(new CallbackCategory(JsonValue.Parse("{\"id\":\"5\",\"description\":\"Support callbacks\",\"pbx_index\":\"1\","
                + "\"pbx_name\":\"\",\"members\":[" + (member ? "{\"id\":\"201\",\"name\":\"\"}," : "") + "{\"id\":\"202\",\"name\":\"\"}]}")));
        }

        /// <summary>
        /// Joins the action keys with commas; a case with no actions gives the empty string.
        /// </summary>
        static string Actions(CallbackCase c) => string.Join(",", c.GetCaseActions());

        [Fact]
        public void DisplayStatusImageAndCaseColourFollowTheCase()
        {
            // Only the extension is set. The owner checks below treat owner 201 as this user, and
            // no other static is needed.
            ProgramManager.Extension = "201";
            Assert.Equal("waiting", NewCase("open").GetDisplayStatus());
            Assert.Equal("voicemail", NewCase("open", attachment: true).GetDisplayImage());
            // An owned case shows the you_process image even when it has a voicemail.
            Assert.Equal("you_process", NewCase("open", "201", attachment: true).GetDisplayImage());
            Assert.Equal("processed", NewCase("open", "202").GetDisplayStatus());
            Assert.Equal("done", NewCase("closed", "201").GetDisplayStatus());

            // An out-of-range colour of 9 gives 4, and -5 gives -1, the two ends of the -1..4
            // range that GetCaseColorText labels. Colour 2 is kept as it is.
            Assert.Equal(4, NewCase("open", color: "9").GetSafeCaseColor());
            Assert.Equal(-1, NewCase("open", color: "-5").GetSafeCaseColor());
            Assert.Equal(2, NewCase("open", color: "2").GetSafeCaseColor());
        }

        [Fact]
        public void CaseActionsAreThoseTheCaseStateAllows()
        {
            Session(admin: false);
            // For a non-admin member of list 5, an unowned open case with a voicemail offers
            // handle, call, voicemail and SMS, but neither close nor delete.
            Assert.Equal("handle,call_case,voicemail_listen,sms_case", Actions(NewCase("open", attachment: true)));
            // A case owned and created by 201 adds resign, close and delete, and drops handle. It
            // has no attachment, so it offers no voicemail.
            Assert.Equal("call_case,sms_case,resign,close,delete", Actions(NewCase("open", "201", createdBy: "201")));
            // An open case that someone else handles offers a non-admin nothing.
            Assert.Equal("", Actions(NewCase("open", "202")));
            // A closed case offers reopen only to the user who closed it.
            Assert.Equal("reopen", Actions(NewCase("closed", "201", closedBy: "201")));
            Assert.Equal("", Actions(NewCase("closed", "202", closedBy: "202")));

            // The server version is below 3.4.3 here, so even with the SMS right the sms_case
            // action is left out.
            Session(admin: true, sms: true, pbxVersion: "3.4.2");   // SMS needs PBX 3.4.3
            // An admin may close and delete any open case, even one owned by 202.
            Assert.Equal("handle,call_case,close,delete", Actions(NewCase("open")));
            Assert.Equal("close,delete", Actions(NewCase("open", "202")));
            Assert.Equal("delete", Actions(NewCase("closed", "202", closedBy: "202")));

            // Once 201 is not in list 5, even an admin gets only the join action. Its key embeds
            // the list description, because the app's strings are not loaded in-process.
            Session(admin: true, member: false);
            Assert.Equal("addSupport callbacks as_your_category", Actions(NewCase("open")));
        }

        [Fact]
        public void TimeCriticalLabelFollowsTheCaseColour()
        {
            Session(admin: false);
            // The page is built with null, since only GetCaseColorText is called.
            var page = new MyPageCallback(null);
            // Colours -1 to 4 map in order to the six time-critical label keys.
            Assert.Equal(new[] { "not_time_critical", "more_than  30 min_left", "less_than  30 min_left", "in_range", "past_due", "more_than  30 min_late" },
                new[] { -1, 0, 1, 2, 3, 4 }.Select(page.GetCaseColorText));
        }
    }
}
