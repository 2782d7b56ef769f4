using System;
using System.Collections.Generic;
using System.Json;
using System.Linq;
using System.Text.RegularExpressions;
using GarneMex.Messages;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PeldaTro.Tests
{
    public class MessagesTests
    {
        // The screen in what the device printed (the app's own debug lines left out).
        static string Screen(string output)
        {
            string[] lines = output.Split('\n');
            // Takes the last line starting with "activity ", so only the most recent dump counts
            // when the output holds several; with no such line the result is empty.
            int at = Array.FindLastIndex(lines, l => l.StartsWith("activity "));
            // Prefixes of lines that belong to a dump: two-space indented widgets, plus dialog,
            // notification, toast, clipboard, external and overlay lines; any other line counts as
            // debug output.
            string[] kinds = { "  ", "dialog", "notification ", "last toast ", "clipboard ", "external ", "overlay" };
            // Keeps the activity line itself (index 0 after Skip), then only the lines with a
            // known prefix, so debug lines printed in between are dropped.
            return at < 0 ? "" : string.Join("\n", lines.Skip(at).Where((l, i) => i == 0 || kinds.Any(l.StartsWith)));
        }

        // Runs the commands, waits up to 30 s for the text on the screen and fails without it; returns the screen.
        static string Sees(Phone phone, string text, params string[] commands)
        {
            // Appending screen makes the first dump come from the same Do round trip as the
            // commands.
            string screen = Screen(phone.Do(commands.Concat(new[] { "screen" }).ToArray()));
            // Sixty polls of 500 ms make the 30 s limit; each poll is a fresh wait plus dump.
            for (int i = 0; i < 60 && !screen.Contains(text); i++) screen = Screen(phone.Do("wait 500", "screen"));
            Assert.True(screen.Contains(text), text + " is not on the screen:\n" + screen);
            return screen;
        }

        // Waits up to 30 s for the screen to lose the text.
        static string LosesSight(Phone phone, string text)
        {
            string screen = Screen(phone.Do("screen"));
            for (int i = 0; i < 60 && screen.Contains(text); i++) screen = Screen(phone.Do("wait 500", "screen"));
            Assert.DoesNotContain(text, screen);
            return screen;
        }

        // Logs in (once the login screen shows).
        static void LogIn(Phone phone, string user = "201", string password = "s3cret")
        {
            // Sees fails here with the last screen in its message if the login form never appears,
            // instead of Phone.LogIn typing into nothing; the main menu button then marks a loaded
            // session.
            Sees(phone, "@txtUsername");
            phone.LogIn(user, password);
            Sees(phone, "@MainMenuButton");
        }

        static void Change(Pbx pbx, Action<JObject> change)
        {
            // Edits the data under Server.Sync, the lock Pbx.Eventually also takes to read it, so
            // a test's edit and a read never overlap.
            lock (pbx.Server.Sync) change(pbx.Server.Data);
        }

        // The lines of the list row (from one `cell` line to the next) that shows the text.
        static string Row(string screen, string cell, string text)
        {
            string[] lines = screen.Split('\n');
            int at = Array.FindIndex(lines, l => l.Contains(text));
            Assert.True(at >= 0, text + " is not on the screen");
            // Searches backwards from the matching line for the nearest line naming the cell type,
            // which opens the row.
            int start = Array.FindLastIndex(lines, at, l => l.Contains(cell));
            int end = Array.FindIndex(lines, at, l => l.Contains(cell));
            return string.Join("\n", lines.Skip(start).Take((end < 0 ? lines.Length : end) - start));
        }

        // Waits up to 30 s for the row showing the text to show the content too.
        static void SeesRow(Phone phone, string cell, string text, string content)
        {
            string screen = Screen(phone.Do("screen"));
            // Checks that the text is present before calling Row, because Row asserts and would
            // fail at once while the text is still missing.
            for (int i = 0; i < 60 && !(screen.Contains(text) && Row(screen, cell, text).Contains(content)); i++) screen = Screen(phone.Do("wait 500", "screen"));
            Assert.Contains(content, Row(screen, cell, text));
        }

        // Whether the screen shows each text, in this order.
        static bool InOrder(string screen, params string[] texts)
        {
            // IndexOf gives the first occurrence of each text, and any missing text gives -1,
            // which makes the result false.
            int[] at = texts.Select(t => screen.IndexOf(t)).ToArray();
            // Pairs each position with the next one and requires a strict rise: positions 5, 12,
            // 30 pass, while 5, 30, 12 fail.
            return at.All(i => i >= 0) && at.Zip(at.Skip(1), (a, b) => a < b).All(x => x);
        }

        // The tap on the checkbox of the recipient row showing the text.
        static string CheckOf(string screen, string text) =>
            "tap " + Regex.Match(Row(screen, "CheckBoxCell", text), @"@(popup_checkbox(#\d+)?)").Groups[1].Value;

        // Logs in as 201 and waits for the session to load the users and the phonebook (names for numbers).
        static void LogInAndLoadContacts(Phone phone)
        {
            LogIn(phone);
            // Each Sees both taps and waits, so the next tap only happens once the previous page
            // shows its data.
            Sees(phone, "\"David Dahl\" \"204\"", "tap MainMenuButton", "tap menuContacts");
            Sees(phone, "\"Acme Support\"", "tap Phonebook");
        }

        /// <summary>
        /// Returns the first messages screen once the external contact's conversation is listed;
        /// callers use it as their starting dump.
        /// </summary>
        static string OpenMessages(Phone phone)
        {
            LogInAndLoadContacts(phone);
            return Sees(phone, "\"Dave External\"", "tap MainMenuButton", "tap menuMessages");
        }

        /// <summary>
        /// Waits for the voicemail menu item to appear before tapping it, then waits for the
        /// caller's text.
        /// </summary>
        static string OpenVoicemail(Phone phone, string text)
        {
            LogInAndLoadContacts(phone);
            Sees(phone, "@menuVoicemail", "tap MainMenuButton");
            return Sees(phone, text, "tap menuVoicemail");
        }

        [Fact]
        public void MessagesPageListsConversationsNewestFirstAndOpensTheThreadWithOlderMessagesOnPull()
        {
            using (var pbx = new Pbx())
            {
                Change(pbx, d =>
                {
                    // Twenty older messages in conversation 12, sent by 202 for even i and 201 for
                    // odd i, with timestamps one second apart.
                    for (int i = 0; i < 20; i++)
                        ((JArray)d["messages"]).Add(new JObject { ["id"] = 8000 + i, ["conversation"] = 12, ["from"] = i % 2 == 0 ? "202" : "201",
                            ["created"] = 1699990000 + i, ["sent"] = 1699990000 + i, ["delivered"] = 1699990001 + i, ["message"] = "Old " + i, ["error"] = "" });
                });
                using (var phone = new Phone(pbx))
                {
                    string list = OpenMessages(phone);
                    string[] newestFirst = { "\"Bob Berg\"", "\"Carol Carlsson\"", "\"Dave External\"" };
                    // Polls until the three names stand in this order, because the first dump may
                    // not yet show them sorted.
                    for (int i = 0; i < 60 && !InOrder(list, newestFirst); i++) list = Screen(phone.Do("wait 500", "screen"));
                    Assert.True(InOrder(list, newestFirst), list);
                    Assert.Contains("\"You: Will do\\nin 10 minutes\" \"SMS\"", list);

                    string thread = Sees(phone, "\"Lunch?\"", "tap Bob Berg");
                    // Opening the thread shows only the newest page: Old 19 is there, but Old 0 is
                    // not until older messages are loaded.
                    Assert.Contains("\"Old 19\"", thread);
                    Assert.DoesNotContain("\"Old 0\"", thread);

                    // Pulling the list's overscroll loads the older messages, which then appear
                    // before Old 19 and the newest message.
                    thread = Sees(phone, "\"Old 0\"", "pull ListViewOverScroll");
                    Assert.True(InOrder(thread, "\"Old 0\"", "\"Old 19\"", "\"Lunch?\""));
                }
            }
        }

        [Fact]
        public void SentChatAndSmsShowAsSentAnEmptyOneIsNotSentAndARefusedOneShowsFailed()
        {
            using (var pbx = new Pbx())
            {
                // Adds chat conversation 20 between 201 and 204, so David Dahl has a thread to
                // open.
                Change(pbx, d => ((JArray)d["conversations"]).Add(new JObject { ["id"] = 20, ["a"] = "201", ["b"] = "204", ["is_sms"] = false, ["created"] = 1699995000 }));
                using (var phone = new Phone(pbx))
                {
                    OpenMessages(phone);
                    Sees(phone, "\"Lunch?\"", "tap Bob Berg");
                    // Send is tapped with an empty field; the count of exactly one send_chat
                    // request below shows that this tap sent nothing.
                    phone.Do("tap sendMessageButton");
                    string thread = Sees(phone, "\"Hello there\"", "type writeMessageField Hello there", "tap sendMessageButton");
                    // The accept icon on the row marks the chat as sent.
                    Assert.Contains("image=accept_message_icon", Row(thread, "MessageCell", "\"Hello there\""));
                    Assert.Equal(1, pbx.Requests("soap:send_chat"));

                    Sees(phone, "ConversationView \"Dave External\"", "back");
                    Sees(phone, "\"Please call me back\"", "tap Dave External");
                    thread = Sees(phone, "\"Call you soon\"", "type writeMessageField Call you soon", "tap sendMessageButton");
                    Assert.DoesNotContain("failed_message_icon", Row(thread, "MessageCell", "\"Call you soon\""));
                    pbx.Eventually(d => d["messages"].Any(m => (int)m["conversation"] == 13 && (string)m["message"] == "Call you soon"));

                    Sees(phone, "ConversationView \"David Dahl\"", "back");
                    Sees(phone, "@titleBar \"David Dahl\"", "tap David Dahl");
                    thread = Sees(phone, "\"Are you there?\"", "type writeMessageField Are you there?", "tap sendMessageButton");
                    // This send is expected to be refused, so its row shows the failed icon.
                    Assert.Contains("image=failed_message_icon", Row(thread, "MessageCell", "\"Are you there?\""));
                }
            }
        }

        [Fact]
        public void NewSmsAndNewChatSendToEachPickedRecipient()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                OpenMessages(phone);
                // The first bar button opens the number picker, which lists only contacts that
                // have a number.
                string numbers = Sees(phone, "\"Acme Support\"", "tap BarButton#1");
                Assert.Contains("\"+46701111111\" \"Alice Andersson\"", numbers);
                Assert.Contains("\"0704444444\" \"Dave External\"", numbers);
                Assert.DoesNotContain("Carol Carlsson", numbers);   // no number field
                // CheckOf takes the checkbox id from the row itself, so the tap hits this
                // recipient even when several checkboxes are on screen.
                phone.Do(CheckOf(numbers, "\"+4681234567\""), "type writeMessageField Your order has shipped", "tap sendMessageButton");
                string list = Sees(phone, "\"You: Your order has shipped\" \"SMS\"");
                Assert.Contains("\"Acme Support\"", Row(list, "ConversationCell", "Your order has shipped"));

                string users = Sees(phone, "\"Erik Ek\"", "tap BarButton#2");
                // Two users are checked before the single send.
                phone.Do(CheckOf(users, "\"Erik Ek\""), CheckOf(users, "\"Carol Carlsson\""), "type writeMessageField Team meeting at 3", "tap sendMessageButton");
                SeesRow(phone, "ConversationCell", "ConversationView \"Erik Ek\"", "\"You: Team meeting at 3\" \"CHAT\"");
                SeesRow(phone, "ConversationCell", "ConversationView \"Carol Carlsson\"", "\"You: Team meeting at 3\" \"CHAT\"");
                Assert.Equal(1, pbx.Requests("soap:send_chat"));   // one request for both

                // an SMS to a number from the keypad afterwards shows the thread, not the recipients
                phone.Do("tap MainMenuButton", "tap menuCall", "type numberDisplay 0701234567");
                // An SMS started from the keypad opens the message thread for that number.
                string thread = Sees(phone, "@messageToText \"To: 0701234567\"", "tap buttonPhoneNumberSms");
                Assert.Contains("@messages_popup_container", thread);
                Assert.DoesNotContain("@PageMessages_Recipients", thread);
            }
        }

        [Fact]
        public void AMessageFromAnotherClientArrivesInTheOpenThreadAndTheListAndCanBeCopied()
        {
            using (var pbx = new Pbx())
            {
                Change(pbx, d => d["calls"].First(c => (string)c["number"] == "202").Remove());   // Bob's call would put his app in transfer mode
                using (var alice = new Phone(pbx))
                using (var bob = new Phone(pbx))
                {
                    OpenMessages(alice);
                    Sees(alice, "\"Lunch?\"", "tap Bob Berg");

                    LogIn(bob, "202", "b0bpass");
                    Sees(bob, "@menuMessages", "tap MainMenuButton");
                    Sees(bob, "ConversationView \"Alice Andersson\"", "tap menuMessages");
                    Sees(bob, "\"Lunch?\"", "tap Alice Andersson");
                    Sees(bob, "\"See you at noon\"", "type writeMessageField See you at noon", "tap sendMessageButton");

                    // Alice receives no command here, so the message has to arrive on its own.
                    string thread = Sees(alice, "\"See you at noon\"");
                    Assert.Contains("\"Bob Berg, ", Row(thread, "MessageCell", "\"See you at noon\""));
                    // A long tap opens the context dialog, and Copy text puts the message on the
                    // dump's clipboard line.
                    Sees(alice, "clipboard \"See you at noon\"", "longtap See you at noon", "dialog Copy text");

                    alice.Do("back");
                    // Back in the list, Bob's conversation row shows the new message as its
                    // preview.
                    SeesRow(alice, "ConversationCell", "ConversationView \"Bob Berg\"", "\"See you at noon\" \"CHAT\"");
                }
            }
        }

        [Fact]
        public void VoicemailPageGroupsByDayAndGetsMore()
        {
            using (var pbx = new Pbx())
            {
                // now comes from the real clock, so the Today and Yesterday headers hold; old is a
                // fixed day that yields the last header.
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), old = new DateTimeOffset(2022, 3, 15, 12, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds();
                Change(pbx, d =>
                {
                    var vms = (JArray)d["voicemails"];
                    vms.Add(Voicemail("vm-today", "205", now - 60));   // (run just after midnight this one is yesterday's)
                    vms.Add(Voicemail("vm-yesterday", "+4681234567", now - 86400));
                    // Fifty-eight voicemails one minute apart on the old day, from callers
                    // 0701000000 to 0701000057 through the D2 format.
                    for (int i = 0; i < 58; i++) vms.Add(Voicemail("vm-old-" + i, "07010000" + i.ToString("D2"), old + i * 60));
                });
                using (var phone = new Phone(pbx))
                {
                    OpenVoicemail(phone, "\"Get more\"");
                    string page = Sees(phone, "\"March 15, 2022\"");
                    string[] headers = Regex.Matches(page, "@voicemail_listitem_header(#\\d+)? \"([^\"]*)\"").Cast<Match>().Select(m => m.Groups[2].Value).ToArray();
                    Assert.Equal(new[] { "Today", "Yesterday", "November 14, 2023", "March 15, 2022" }, headers);
                    Assert.True(InOrder(page, "\"Erik Ek\"", "\"Acme Support\"", "\"Dave External\""), page);
                    // Newest first, the old day lists 0701000057 down to 0701000002 on the first
                    // page, so the two oldest wait for Get more.
                    Assert.Contains("\"0701000002\"", page);
                    Assert.DoesNotContain("\"0701000001\"", page);   // the 61st and 62nd

                    // Get more loads the rest, down to the oldest caller.
                    Sees(phone, "\"0701000000\"", "tap Get more");
                    LosesSight(phone, "\"Get more\"");   // all 62 shown: no more to get
                }
            }
        }

        static JObject Voicemail(string id, string caller, long created) => new JObject
        {
            ["vm_unique_id"] = id, ["extension"] = "201", ["duration"] = "4", ["caller_num"] = caller, ["status"] = "unread", ["created"] = created,
            ["audio_file"] = new JObject { ["id"] = 100, ["createdat"] = created.ToString(), ["description"] = "Voicemail", ["download_filename"] = id + ".wav",
                ["download_url"] = "/api/vm/" + id + ".wav", ["filesize"] = "64044", ["filetype"] = "wav", ["mimetype"] = "audio/wav" },
        };

        /// <summary>
        /// Gives null when no voicemail has that id; the delete check relies on this.
        /// </summary>
        static string Status(JObject d, string id) => (string)d["voicemails"].FirstOrDefault(v => (string)v["vm_unique_id"] == id)?["status"];

        // Taps the voicemail row until its dialog offers the item (the list follows the server's voicemail_update).
        static void Offers(Phone phone, string row, string item)
        {
            string screen = Screen(phone.Do("tap " + row, "screen"));
            // Each retry closes the dialog with back, waits and taps the row again, so a newly
            // opened dialog shows the latest items; 30 tries of 500 ms give about 15 s.
            for (int i = 0; i < 30 && !screen.Contains(item); i++) screen = Screen(phone.Do("back", "wait 500", "tap " + row, "screen"));
            Assert.Contains(item, screen);
        }

        [Fact]
        public void VoicemailPlaysAndMarksReadTogglesReadDeletesAndOffersSmsAndCallBack()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                OpenVoicemail(phone, "\"Dave External\"");

                // The full item list offered for an unread voicemail.
                Offers(phone, "Dave External", "items [Play] [Call back] [Send SMS] [Mark as read] [Delete]\n  buttons [Cancel]");
                Assert.Contains("Playing voicemail", Sees(phone, "vm-1.wav\"", "dialog Play"));
                // Playing fetches the audio from the URL stored in the voicemail record.
                Assert.True(pbx.Requests("GET /api/vm/vm-1.wav") > 0);
                pbx.Eventually(d => Status(d, "vm-1") == "read");
                phone.Do("dialog Stop");
                // Once read, the dialog offers Mark as unread in place of Mark as read.
                Offers(phone, "Dave External", "[Mark as unread]");
                phone.Do("dialog Mark as unread");
                pbx.Eventually(d => Status(d, "vm-1") == "unread");
                Offers(phone, "Dave External", "[Mark as read]");
                phone.Do("dialog Cancel");
                LosesSight(phone, "buttons [Cancel]");

                Offers(phone, "Bob Berg", "[Delete]");
                phone.Do("dialog Delete");
                Assert.Contains("\"Dave External\"", LosesSight(phone, "\"Bob Berg\""));
                pbx.Eventually(d => Status(d, "vm-2") == null);

                Offers(phone, "Dave External", "[Send SMS]");
                // Send SMS opens the thread with the caller, where the caller's earlier message
                // shows.
                Assert.Contains("@titleBar \"Dave External\"", Sees(phone, "\"Please call me back\"", "dialog Send SMS"));
                Sees(phone, "@VoicemailList", "back");
                Offers(phone, "Dave External", "[Call back]");
                Sees(phone, "@calls_popup_other_part_name \"Dave External\"", "dialog Call back");
            }
        }

        [Fact]
        public void ConversationsSortByNewestMessageThenSessionAndMessagesByTimeThenId()
        {
            Conversation older = new Conversation(JsonValue.Parse(
                "{\"id\": 5, \"otherpart\": \"202\", \"is_sms\": false, \"name\": \"\", \"created\": 100, \"last_messages_a\": ["
                + "{\"id\": 7, \"incoming\": true, \"is_sms\": false, \"created\": 300, \"sent\": 300, \"delivered\": 0, \"message\": \"a\\nb\", \"error\": \"\", \"otherpart\": \"202\", \"session_id\": \"5\"},"
                + "{\"id\": 6, \"incoming\": false, \"is_sms\": false, \"created\": 200, \"sent\": 200, \"delivered\": 0, \"message\": \"x\", \"error\": \"\", \"otherpart\": \"202\", \"session_id\": \"5\"}]}"));
            Assert.Equal(300, older.LastMessageEpoch);   // the newest, not the last listed
            // The test expects the entry listed last, x, even though it is older than a.
            Assert.Equal("x", older.GetLastMessage().MessageText);
            Assert.Equal("a\nb", older.LastMessages[0].MessageText);   // the JSON escape \n made a line break
            // With an empty name, the title falls back to the other party's number, and the unique
            // id joins that number with _chat for a non-SMS conversation.
            Assert.Equal("202", older.Title);
            Assert.Equal("202_chat", older.UniqueId);

            var newer = new Conversation { SessionId = 1, OtherPart = "0704444444", IsSms = true, LastMessageEpoch = 400 };
            var sameTimeHigherSession = new Conversation { SessionId = 9, LastMessageEpoch = 300 };
            var empty = new Conversation { SessionId = 2 };
            var conversations = new List<Conversation> { empty, older, newer, sameTimeHigherSession };
            conversations.Sort(new SortConversations());
            // Newest LastMessageEpoch comes first (400, then 300). The tie at 300 goes to session
            // 9 over 5, and the conversation with no messages comes last.
            Assert.Equal(new[] { newer, sameTimeHigherSession, older, empty }, conversations);

            var messages = new List<Message> { new Message(3) { Created = 50 }, new Message(2) { Created = 20 }, new Message(1) { Created = 50 } };
            messages.Sort(new SortMessageEntries());
            // Messages sort by Created and then by Id: Created 20 comes first, then the tie at 50
            // puts id 1 before id 3.
            Assert.Equal(new[] { 2, 1, 3 }, messages.Select(m => m.Id));
        }
    }
}
