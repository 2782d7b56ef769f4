/*
 * Drives the app's call features end to end against a simulated PBX and phone harness, then checks
 * the call handler's button rules and the active-call sort directly. Each UI test creates a Pbx
 * and a Phone bound to it and logs in. It then sends the phone commands (tap, type, dialog,
 * intent, wait) and asserts on the screen text they return, while pbx.Eventually polls the
 * server's JSON data for the effect. NewCall and Answered change that data under pbx.Server.Sync
 * and then Emit an event so the app reads it again. Tests that set the static
 * ProgramManager.InTransferMode clear it in finally.
 */
using System;
using System.Collections.Generic;
using System.Json;
using System.Linq;
using System.Text.RegularExpressions;
using GarneMex;
using GarneMex.Calls;
using Newtonsoft.Json.Linq;
using PeldaTro.Handlers;
using Xunit;

namespace PeldaTro.Tests
{
    /// <summary>
    /// Every UI test owns its Pbx and Phone through using blocks, so both are disposed even when an
    /// assert throws.
    /// </summary>
    public class CallsTests
    {
        // Taps a view, again while it is not on the screen yet, and waits for the text.
        static string Tap(Phone phone, string view, string text)
        {
            for (int i = 0; i < 20 && phone.Do("tap " + view).Contains("no visible view"); i++) phone.Do("wait 500");
            return phone.Sees(text, "screen");
        }

        // Waits up to 30 s for the text to leave the screen (dialogs left out).
        static void Gone(Phone phone, string text)
        {
            // Kept outside the loop so the final assert can report the last screen read.
            string views = "";
            for (int i = 0; i < 60; i++)
            {
                string screen = phone.Do("screen");
                // Only the part before the first "\ndialog" is searched, so a dialog that quotes
                // the text does not count as the text still being on screen.
                views = screen.Split(new[] { "\ndialog" }, StringSplitOptions.None)[0];
                if (!views.Contains(text)) return;
                phone.Do("wait 500");
            }
            // Reached only after 60 reads 500 ms apart; the assert then fails with the last views
            // in its message instead of passing silently.
            Assert.DoesNotContain(text, views);
        }

        // Logs in; a loaded machine may take longer than the harness waits for the first page.
        static void LogIn(Phone phone)
        {
            phone.Sees("@txtUsername", "screen");
            // When the screen LogIn returns already shows the number display, no further wait is
            // needed; otherwise Sees keeps waiting for it.
            if (!phone.LogIn().Contains("@numberDisplay")) phone.Sees("@numberDisplay", "screen");
        }

        /// <summary>
        /// Yields null when no call has the id, which is how tests see a call that the PBX has
        /// removed.
        /// </summary>
        static JToken Call(JObject data, string id) => data["calls"].FirstOrDefault(c => (string)c["id"] == id);
        /// <summary>
        /// Matches only records whose caller is 201 and whose number is the dialled one, so an
        /// incoming call from that number is not picked up by mistake.
        /// </summary>
        static JToken CallTo(JObject data, string number) => data["calls"].FirstOrDefault(c => (string)c["number"] == number && (string)c["caller"] == "201");

        // The PBX reports a new call of 201 with `number` (status Ringing or Up); caller 201 makes it 201's own outgoing call.
        static string NewCall(Pbx pbx, string number, string name, string status, string caller = null)
        {
            string id;
            // Every read or write of Server.Data in these tests holds this lock; the id is drawn
            // and the record added inside the same block.
            lock (pbx.Server.Sync)
            {
                id = "call-t" + pbx.Server.NextId();
                ((JArray)pbx.Server.Data["calls"]).Add(new JObject
                {
                    ["id"] = id, ["caller"] = caller ?? number, ["number"] = number, ["name"] = name, ["other"] = "Alice Andersson", ["other_number"] = "201",
                    ["status"] = status, ["mehold"] = false, ["start_time"] = Wx3Server.PbxServer.Now, ["queue"] = "", ["pqueue"] = false,
                });
            }
            // Emitted only after the record is in Data and the lock is released, so the app finds
            // the call when it reacts to call_start.
            pbx.Server.Emit("call_start", "201", id);
            return id;
        }

        // The far party answers the call.
        static void Answered(Pbx pbx, string id)
        {
            // Only the status changes; call_update then makes the app re-read this one call.
            lock (pbx.Server.Sync) Call(pbx.Server.Data, id)["status"] = "Up";
            pbx.Server.Emit("call_update", id);
        }

        // Settings: start calls with the regular phone, dialling by `direction`; back to the call page.
        static void DialBy(Phone phone, string direction)
        {
            // Each setting is a row that opens a dialog; after a choice the row shows the chosen
            // text in quotes next to its label, and Sees waits for that before the next step.
            phone.Sees("@settings_change_dial_direction", "tap MainMenuButton", "tap menuSettings");
            Tap(phone, "settings_change_callout_setup", "[Regular phone]");
            phone.Sees("\"Regular phone\" \"Start calls with\"", "dialog Regular phone");
            Tap(phone, "settings_change_dial_direction", "[" + direction + "]");
            phone.Sees("\"" + direction + "\" \"Type of dialing\"", "dialog " + direction);
            phone.Sees("@numberDisplay", "tap MainMenuButton", "tap menuCall");
        }

        [Fact]
        public void KeypadSearchesAndDialsThroughThePbx()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                LogIn(phone);
                // the last call ends: the focused call bar goes, and the next current call brings it back (at the end)
                phone.Sees("\"Eve External\"", "tap MainMenuButton", "tap menuActiveCalls");
                Tap(phone, "Eve External", "items [Answer] [Hang up] [Transfer]");
                phone.Do("dialog Hang up");
                Gone(phone, "@btnFocusedCall");
                DialBy(phone, "You call the PBX");

                // Typing 2, 0, 2 key by key fills the display and the search list together; Sees
                // waits for the matching contact row.
                string s = phone.Sees("ContactView \"Bob Berg\" \"202\"", "tap key_2", "tap key_0", "tap key_2");
                Assert.Contains("@numberDisplay \"202\"", s);
                // Only the text after the search list's id is searched, so the call-log row has to
                // be inside that list, not elsewhere on the page.
                Assert.Contains("CallLogView \"Bob Berg\"", s.Substring(s.IndexOf("@keyPadSearchList")));

                phone.Sees("act=android.intent.action.CALL dat=tel:+4681000050", "tap buttonGotoPhonebook");   // the PBX's number
                // Dialling through the PBX sends exactly one preload_call so the PBX knows whom to
                // connect once the phone calls in.
                Assert.Equal(1, pbx.Requests("soap:preload_call"));
                pbx.Eventually(d => CallTo(d, "202") != null);
                // The regex requires the focused-call button, the in-call layout and its details
                // on consecutive indented lines, so the bar has to show this call rather than the
                // words appearing anywhere on screen.
                Assert.True(Regex.IsMatch(phone.Sees("\"Bob Berg\" \"Calling\"", "screen"), "@btnFocusedCall\n +InCallLayout\n +InCallLayoutDetails \"[^\"]*\" \"Bob Berg\" \"Calling\""), "no focused call");
            }
        }

        [Fact]
        public void EachDialDirectionHandsItsNumberToThePhone()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                LogIn(phone);
                DialBy(phone, "PBX calls you");
                // With this direction too the phone is handed the PBX's number, and a 201-to-203
                // record appears at the PBX.
                phone.Sees("dat=tel:+4681000050", "type numberDisplay 203", "tap buttonGotoPhonebook");
                pbx.Eventually(d => CallTo(d, "203") != null);

                DialBy(phone, "Direct call");
                // Direct call hands the typed number straight to the dialer; the trailing space in
                // the expected text stops a longer number from matching.
                phone.Sees("dat=tel:204 ", "type numberDisplay 204", "tap buttonGotoPhonebook");
                // The count is still the one preload sent for 203, so a direct call sends none.
                Assert.Equal(1, pbx.Requests("soap:preload_call"));

                DialBy(phone, "You call the PBX");
                // Network off: the count stays at one, so no preload is sent, and the dial string
                // carries a PBX number with the extension after a comma.
                phone.Sees("dat=tel://+4681000099,205 ", "network off", "type numberDisplay 205", "tap buttonGotoPhonebook");   // offline: the DTMF number
                Assert.Equal(1, pbx.Requests("soap:preload_call"));
            }
        }

        [Fact]
        public void SmsButtonOfTheKeypadOpensTheSmsThreadForTheNumber()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                LogIn(phone);
                phone.Do("type numberDisplay 0701234567");
                // The number typed on the keypad becomes the recipient of a new SMS thread.
                string s = Tap(phone, "buttonPhoneNumberSms", "@messageToText \"To: 0701234567\"");
                Assert.Contains("@titleBar \"New SMS\"", s);
                Assert.Contains("@writeMessageField", s);
            }
        }

        [Fact]
        public void ActiveCallIsAnsweredHeldHungUpAndBridged()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                LogIn(phone);
                // The preset call waits in queue q1 and is listed on the active-calls page with
                // its off-calls layout.
                string s = phone.Sees("\"Eve External\" \"In queue q1\"", "tap MainMenuButton", "tap menuActiveCalls");
                Assert.Contains("@OffCallsLayout", s);

                Tap(phone, "Eve External", "items [Answer] [Hang up] [Transfer]");
                phone.Sees("\"Eve External\" \"Active", "dialog Answer");
                // Answering makes the PBX set call-1002 Up with 201 as the other party.
                pbx.Eventually(d => (string)Call(d, "call-1002")["status"] == "Up" && (string)Call(d, "call-1002")["other_number"] == "201");

                // an answered queue call puts the app in transfer mode: the call offers hold, no transfer
                Tap(phone, "Eve External#2", "items [Hang up] [Hold] [Cancel transfer]");   // #1: the transfer label
                phone.Sees("\"Eve External\" \"On hold", "dialog Hold");
                // Holding is checked on both sides: the label on the phone and the status in the
                // PBX data.
                pbx.Eventually(d => (string)Call(d, "call-1002")["status"] == "Hold");

                // in transfer mode only the transfer call is on the transfer page: the other calls on the active-calls page
                string gus = NewCall(pbx, "0707000001", "Gus External", "Ringing");
                // The intent brings back the active-calls page, where the new ringing call is
                // listed apart from the transfer call.
                phone.Sees("\"Gus External\" \"Calling", "intent OPEN_PAGE_ActiveCalls");
                // While in transfer mode a ringing call offers Connect instead of Transfer.
                Tap(phone, "Gus External", "items [Hang up] [Connect]");
                phone.Do("dialog Hang up");
                // The hang-up is checked at the PBX, where the record is gone, and on the phone,
                // where the row leaves.
                pbx.Eventually(d => Call(d, gus) == null);
                Gone(phone, "Gus External");

                string hal = NewCall(pbx, "0707000002", "Hal External", "Ringing");
                Tap(phone, "Hal External", "items [Hang up] [Connect]");
                // Connect bridges the new call to the held one: the new record is removed and
                // call-1002's other party becomes the new caller's number.
                phone.Sees("The transfer has been completed", "dialog Connect");
                pbx.Eventually(d => Call(d, hal) == null && (string)Call(d, "call-1002")["other_number"] == "0707000002");
            }
        }

        [Fact]
        public void TransferModeIsCancelledAndMakesAnAttendedTransfer()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                LogIn(phone);
                // Set first so the attended transfer's call to 203 goes out through the PBX
                // number.
                DialBy(phone, "You call the PBX");
                Tap(phone, "Eve External", "items [Answer]");
                // Answering the preset call enters transfer mode, shown by the prompt.
                phone.Sees("tap a call to transfer to it", "dialog Answer");
                // Tapping this view leaves transfer mode, as the message confirms.
                Tap(phone, "offlineImage", "The transfer has been cancelled");

                Tap(phone, "Eve External#2", "items [Hang up] [Hold] [Transfer]");   // #1: the transfer label keeps the name
                phone.Sees("@headerTitle \"Transfer\"", "dialog Transfer");
                // Picking a contact on the Transfer page offers both kinds of transfer.
                Tap(phone, "Carol Carlsson", "items [Blind transfer] [Attended transfer]");
                phone.Sees("dat=tel:+4681000050", "dialog Attended transfer");   // Eve is held, then 203 is called
                pbx.Eventually(d => (string)Call(d, "call-1002")["status"] == "Hold" && CallTo(d, "203") != null);

                string carol;
                // The id of the new 203 call is read under the lock; Answered then marks it Up as
                // if 203 picked up, which brings the connect question.
                lock (pbx.Server.Sync) carol = (string)CallTo(pbx.Server.Data, "203")["id"];
                Answered(pbx, carol);
                phone.Sees("Do you want to connect Eve External with Carol Carlsson", "screen");
                phone.Sees("The transfer has been completed", "dialog Transfer");
                // Completing removes the consultation call and joins call-1002 to 203 with status
                // Up again.
                pbx.Eventually(d => Call(d, carol) == null && (string)Call(d, "call-1002")["other_number"] == "203" && (string)Call(d, "call-1002")["status"] == "Up");
            }
        }

        [Fact]
        public void TransferModeBlindTransfersToAContactCallLogQueueOrKeypadNumber()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                LogIn(phone);
                // an answered call from outside puts the app in transfer mode on the transfer page
                string a = NewCall(pbx, "0707000001", "Gus External", "Up");
                phone.Sees("\"Gus External\" \"Active - tap a call", "screen");
                Tap(phone, "Carol Carlsson", "items [Blind transfer] [Attended transfer]");
                // A blind transfer completes at once, with no consultation call.
                phone.Sees("The transfer has been completed", "dialog Blind transfer");
                pbx.Eventually(d => (string)Call(d, a)["other_number"] == "203");

                // the call log (its notification's page), a queue and the keypad (a dial intent) in transfer mode
                string b = NewCall(pbx, "0707000002", "Hal External", "Up");
                phone.Sees("\"Hal External\" \"Active - tap a call", "screen");
                // Each new answered call starts transfer mode again; the next steps reach the
                // target from another page while the mode is on.
                phone.Do("intent OPEN_PAGE_CallLog");
                Tap(phone, "Acme Support", "dialog \"Transfer to +4681234567\"");
                phone.Do("dialog Transfer");
                // Transferring to a call-log entry sends the call to that entry's number.
                pbx.Eventually(d => (string)Call(d, b)["other_number"] == "+4681234567");

                string c = NewCall(pbx, "0707000003", "Ivy External", "Up");
                phone.Sees("\"Ivy External\" \"Active - tap a call", "screen");
                phone.Do("intent OPEN_PAGE_Queues");
                Tap(phone, "Sales queue", "dialog \"Transfer to Sales queue\"");
                phone.Do("dialog Transfer");
                // The queue transfer ends with other_number 801 in the PBX data.
                pbx.Eventually(d => (string)Call(d, c)["other_number"] == "801");

                string e = NewCall(pbx, "0707000004", "Jon External", "Up");
                phone.Sees("\"Jon External\" \"Active - tap a call", "screen");
                // During transfer mode a dial intent only puts 205 on the display; the keypad's
                // transfer button then sends the call there.
                phone.Sees("@numberDisplay \"205\"", "intent android.intent.action.CALL_PRIVILEGED tel:205");
                phone.Do("tap buttonTransferNumber");
                pbx.Eventually(d => (string)Call(d, e)["other_number"] == "205");
            }
        }

        [Fact]
        public void KeypadTransferButtonTransfersTheCallPickedAmongTheActiveCalls()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                LogIn(phone);
                string id = NewCall(pbx, "0707000001", "Gus External", "Up", "201");   // my own call: no transfer mode
                phone.Sees("\"Gus External\" \"Active\"", "screen");
                // With no call picked, the transfer button first lists the active calls to choose
                // from on the off-calls layout.
                string s = phone.Sees("@inProgressCallList_info", "type numberDisplay 203", "tap buttonTransferNumber");
                Assert.Contains("@OffCallsLayout", s);
                // Tapping the listed call completes the transfer to the number on the display.
                Tap(phone, "Gus External", "The transfer has been completed");
                pbx.Eventually(d => (string)Call(d, id)["other_number"] == "203");
            }
        }

        [Fact]
        public void TransferThatThePbxRefusesIsNotReportedAsMade()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                LogIn(phone);
                string id = NewCall(pbx, "0707000001", "Gus External", "Up", "201");
                phone.Sees("\"Gus External\" \"Active\"", "screen");
                lock (pbx.Server.Sync) Call(pbx.Server.Data, id).Remove();   // the call has ended at the PBX
                phone.Sees("@inProgressCallList_info", "type numberDisplay 203", "tap buttonTransferNumber");
                // Screens are gathered from the tap on for about 5 s (ten 500 ms waits), so a
                // short-lived message could not slip between reads.
                string seen = phone.Do("tap Gus External");
                for (int i = 0; i < 10; i++) seen += phone.Do("wait 500", "screen");   // the message shows for 1.2 s
                // The request is still sent once; only the PBX's refusal has to keep the success
                // message away.
                Assert.Equal(1, pbx.Requests("soap:call_transfer"));
                Assert.DoesNotContain("The transfer has been completed", seen);
            }
        }

        [Fact]
        public void DialIntentPutsTheNumberOnTheDisplay()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                // on the login screen, Main comes to the front and goes on to the login screen again
                phone.Sees("@txtUsername", "screen");
                // The wait first lets the login screen settle before the intent arrives.
                phone.Sees("@txtUsername", "wait 1000", "intent android.intent.action.CALL_PRIVILEGED tel:0701234567");   // as a user, not while the login screen opens
                LogIn(phone);
                phone.Sees("@PageExtensionView", "tap MainMenuButton", "tap menuContacts");
                // From another page the intent switches to the Call page with the number on the
                // display, as the title bar confirms.
                string s = phone.Sees("@numberDisplay \"201\"", "intent android.intent.action.CALL_PRIVILEGED tel:201");
                Assert.Contains("@titleBar \"Call\"", s);
            }
        }

        /// <summary>
        /// Builds a WebCall from the JSON the server sends; only id, status, queue, owner, mehold,
        /// start time and queue status vary. The defaults give an owned call outside any queue, not
        /// held by the user, starting at 1700000000.
        /// </summary>
        static WebCall Web(string id, string status, string queue = "", bool owner = true, bool mehold = false, int start = 1700000000, string queueStatus = "")
        {
            return new WebCall(new JsonObject
            {
                { "id", id }, { "cid1", "0704444444" }, { "cid2", "201" }, { "owner", owner }, { "validcall", true }, { "spyable", false }, { "hasowner", true },
                { "queue", queue }, { "queue_status", queueStatus }, { "number", "0704444444" }, { "name", "" }, { "other", "" }, { "other_number", "201" },
                { "status", status }, { "mehold", mehold }, { "start_time", start }, { "pqueue", false },
            });
        }

        [Fact]
        public void CallActionsFollowTheCallStateAndTransferMode()
        {
            var handler = new MyCallHandler();
            WebCall active = Web("a", "Up"), calling = Web("b", "Ringing");
            // Outside transfer mode: Ringing gives hangup and transfer; a q1 call that is not
            // owned adds answer; Up adds hold; Hold with mehold true offers answer to resume; Hold
            // with mehold false leaves only hangup.
            Assert.Equal(new[] { "hangup", "transfer" }, handler.GetCallButtons(calling));
            Assert.Equal(new[] { "answer", "hangup", "transfer" }, handler.GetCallButtons(Web("c", "Ringing", "q1", owner: false)));
            Assert.Equal(new[] { "hangup", "hold", "transfer" }, handler.GetCallButtons(active));
            Assert.Equal(new[] { "answer", "hangup", "transfer" }, handler.GetCallButtons(Web("d", "Hold", mehold: true)));
            Assert.Equal(new[] { "hangup" }, handler.GetCallButtons(Web("e", "Hold", mehold: false)));   // held by the other party

            // InTransferMode is static and shared; set to the Up call, that call's transfer
            // becomes cancel_transfer and another call's transfer becomes bridge.
            ProgramManager.InTransferMode = active;
            try
            {
                Assert.Equal(new[] { "hangup", "hold", "cancel_transfer" }, handler.GetCallButtons(active));
                Assert.Equal(new[] { "hangup", "bridge" }, handler.GetCallButtons(calling));
            }
            finally
            {
                // Cleared in finally so a failing assert cannot leave transfer mode on for other
                // tests.
                ProgramManager.InTransferMode = null;
            }
        }

        [Fact]
        public void ActiveCallsShownAreSortedTransferCallFirstThenByStateThenOldest()
        {
            var handler = new MyCallHandler();
            // A call in a queue whose status is Offline is hidden when not owned; owning it (y)
            // keeps it shown, and an Online queue (z) is shown too.
            Assert.False(handler.IsCallToShow(Web("x", "Ringing", "q2", owner: false, queueStatus: "Offline")));   // a queue I am logged out of
            Assert.True(handler.IsCallToShow(Web("y", "Up", "q2", owner: true, queueStatus: "Offline")));
            Assert.True(handler.IsCallToShow(Web("z", "Ringing", "q1", owner: false, queueStatus: "Online")));

            WebCall queued = Web("q", "Ringing", "q1", owner: false), ringing = Web("r", "Ringing"), held = Web("h", "Hold", mehold: true);
            WebCall newer = Web("n", "Up", start: 1700000100), older = Web("o", "Up", start: 1700000000);
            var calls = new List<WebCall> { queued, ringing, held, newer, older };

            // Worked order: the Up calls come first, oldest start first (o at 1700000000 before n
            // at 1700000100), then the held call, then the plain ringing call, then the queue
            // call.
            calls.Sort(new SortActiveCalls());
            Assert.Equal(new[] { "o", "n", "h", "r", "q" }, calls.Select(c => c.ID));

            // In transfer mode the transfer call goes to the front even though it is only Ringing.
            ProgramManager.InTransferMode = ringing;
            try
            {
                calls.Sort(new SortActiveCalls());
                Assert.Equal("r", calls[0].ID);
            }
            finally
            {
                ProgramManager.InTransferMode = null;
            }
        }
    }
}
