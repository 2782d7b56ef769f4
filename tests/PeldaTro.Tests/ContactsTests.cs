/*
 * Tests the contacts, status, photo and call log features on a driven phone against the PBX
 * server's in-memory JSON data. It also tests contact sorting, name search, status fields and the
 * mapping of status choices in-process. Device tests send commands, read screens through
 * Phone.Sees, and check server state with pbx.Eventually or under Server.Sync. InfoOf and AllGroup
 * parse the screen dump to find what to tap and the order of names. Some tests also read files the
 * app writes in its data directory: the SQLite database items.db3, contacts.json and downloaded
 * user photos.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Json;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using GarneMex;
using GarneMex.Calls;
using GarneMex.Contacts;
using GarneMex.Pages;
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Xunit;
using Group = GarneMex.Contacts.Group;

namespace PeldaTro.Tests
{
    public class ContactsTests
    {
        /// <summary>
        /// First throws if no user has the extension, so a typo fails loudly.
        /// </summary>
        static JToken User(JObject data, string ext) => data["users"].First(u => (string)u["extension"] == ext);

        // The tap on the info button of the first row showing the text.
        static string InfoOf(string screen, string row)
        {
            // Finds the first line containing the row text, then the first info button on that
            // line or below it. The result keeps any #index suffix; for example,
            // "@infoButtonView#3" gives "tap infoButtonView#3".
            List<string> lines = screen.Split('\n').ToList();
            int at = lines.FindIndex(l => l.Contains(row));
            Assert.True(at >= 0, row + " is not on the screen");
            return "tap " + Regex.Match(lines.Skip(at).First(l => l.Contains("@infoButtonView")), @"@(infoButtonView(#\d+)?)").Groups[1].Value;
        }

        // The first names in the contact list's All group.
        static string[] AllGroup(string screen)
        {
            // Scans from the All header onward and takes the first word of each ContactView label.
            // The result is empty when the header is missing.
            int at = screen.IndexOf("StringHeader \"All\"");
            return at < 0 ? new string[0] : Regex.Matches(screen.Substring(at), "ContactView \"(\\w+) ").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        static string NewDataDir()
        {
            // Each call makes a new empty directory, so a contacts.json written before the phone
            // starts is the only local address book the app sees.
            string dir = Path.Combine(Path.GetTempPath(), "peldatro-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// The row of extension 201 while available; tests wait for it as the sign that the
        /// contacts page and the session have loaded.
        /// </summary>
        const string AliceAvailable = "\"Alice Andersson\" \"201\" \"Available\"";

        [Fact]
        public void ContactsPageListsEachTabWithStatusesSearchesAndCallsATappedRow()
        {
            using (var pbx = new Pbx())
            {
                string dir = NewDataDir();
                // Two device contacts, which the Phone tab and the search below list.
                File.WriteAllText(Path.Combine(dir, "contacts.json"),
                    "[{\"name\": \"Mom\", \"numbers\": [\"0701234567\"]}, {\"name\": \"Plumber Pete\", \"numbers\": [\"+46709876543\"]}]");
                using (var phone = new Phone(pbx, dir))
                {
                    phone.LogInOnceShown();
                    string users = phone.Sees("\"David Dahl\" \"204\" \"Offline\"", "tap MainMenuButton", "tap menuContacts");
                    string[] headers = { "StringHeader \"Favorites\"", "StringHeader \"Sales\"", "StringHeader \"Support\"", "StringHeader \"All\"" };
                    // All four headers must be present, and their positions must already be in
                    // ascending order: Favorites, Sales, Support, All.
                    Assert.True(headers.All(users.Contains) && headers.Select(h => users.IndexOf(h)).SequenceEqual(headers.Select(h => users.IndexOf(h)).OrderBy(i => i)));
                    Assert.Contains("\"Bob Berg\" \"202\" \"Lunch\"", users);
                    Assert.Contains("\"Carol Carlsson\" \"203\" \"Forward - 0703333333\"", users);
                    // Statuses arrive after the first list, so the test polls up to 60 times until
                    // the All group is sorted by name, with the offline user last.
                    string[] sorted = { "Alice", "Bob", "Carol", "Erik", "David" };   // by name, offline last, once all are in
                    for (int i = 0; i < 60 && string.Join(",", AllGroup(users)) != string.Join(",", sorted); i++) users = phone.Do("wait 500", "screen");
                    Assert.Equal(sorted, AllGroup(users));

                    string phonebook = phone.Sees("ContactView \"Dentist (private)\"", "tap Phonebook");
                    // The private phonebook entry must sit between the Private and Shared headers.
                    Assert.True(phonebook.IndexOf("StringHeader \"Private\"") < phonebook.IndexOf("ContactView \"Dentist")
                        && phonebook.IndexOf("ContactView \"Dentist") < phonebook.IndexOf("StringHeader \"Shared\""));
                    Assert.Contains("\"Acme Support\" \"PBX contact\"", phonebook);
                    // Another user's private entry must not appear.
                    Assert.DoesNotContain("ContactView \"Bob's plumber", phonebook);   // someone else's private entry

                    Assert.Contains("\"Plumber Pete\"", phone.Sees("PhoneContactView \"Mom\"", "tap Phone"));

                    // Searching "Pl" keeps the plumber and hides the other device contact. Typing
                    // "Erik" then finds the PBX user 205.
                    string found = phone.Sees("PhoneContactView \"Plumber Pete\"", "tap Search", "type Search Pl");
                    Assert.DoesNotContain("PhoneContactView \"Mom\"", found);
                    phone.Sees("\"Erik Ek\" \"205\"", "type Search Erik");
                    // Tapping a contact row starts a call and opens the call popup.
                    phone.Sees("@calls_popup_other_part_name \"Erik Ek\"", "tap Erik Ek");
                }
            }
        }

        [Fact]
        public void UsersInManyGroupsAreStored()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                lock (pbx.Server.Sync)
                {
                    var groups = (JArray)pbx.Server.Data["groups"];
                    // Adds groups 3 to 110, 108 hidden ones, and gives every user every group.
                    // Five users times 110 groups makes the 550 mappings expected below.
                    for (int i = 3; i <= 110; i++) groups.Add(new JObject { ["id"] = i.ToString(), ["name"] = "Team " + i, ["priority"] = i, ["visible"] = false });
                    foreach (JToken u in pbx.Server.Data["users"]) u["groups"] = new JArray(groups.Select(g => g["id"]));
                }
                phone.LogInOnceShown();
                // 5 users in 110 groups: more group mappings than one SQLite compound SELECT takes
                Func<long> stored = () =>
                {
                    // Counts the stored mapping rows with CoreRulesTests.Query. A SqliteException
                    // counts as zero, so polling continues while the database is not yet made or
                    // is locked.
                    try { return long.Parse(CoreRulesTests.Query(new DbConnectionHelper(Path.Combine(phone.DataDir, "items.db3")), "SELECT COUNT(*) FROM user_group_mappings")[0]); }
                    catch (SqliteException) { return 0; }   // not made yet, or locked by the app
                };
                // Polls every 500 ms, up to 30 s, until all 550 rows are stored.
                for (int i = 0; i < 60 && stored() < 550; i++) Thread.Sleep(500);
                Assert.Equal(550, stored());
            }
        }

        [Fact]
        public void ContactCardShowsTheUserAndTogglesFavouriteAndOpensTheChat()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                phone.LogInOnceShown();
                string list = phone.Sees("\"David Dahl\" \"204\" \"Offline\"", "tap MainMenuButton", "tap menuContacts");
                // Opens the card of user 202 through that row's info button.
                string card = phone.Sees("@popupcontactname \"Bob Berg\"", InfoOf(list, "ContactView \"Bob Berg\""));
                Assert.Contains("@popstatustext \"Lunch\"", card);
                Assert.Contains("@note_text \"Back at 14\"", card);
                Assert.Contains("@return_time_text", card);
                Assert.Contains("ContactFieldView \"Direct line\" \"202\"", card);
                Assert.Contains("ContactFieldView \"Mobile\" \"+46702222222\"", card);

                phone.Do("tap FavBtn");
                // User 202 starts as a favourite of 201, and the tap removes it on the server.
                pbx.Eventually(d => !User(d, "201")["favorites"].Any(f => (string)f == "202"));
                phone.Sees("TextView \"Lunch?\"", "tap ChatBtn");   // the conversation with Bob

                // The first back closes the chat and the second closes the card.
                list = phone.Sees("StringHeader \"Sales\"", "back", "back");
                // User 202 now appears once per group (Sales, Support and All), with no favourite
                // row.
                Assert.Equal(3, Regex.Matches(list, "\"Bob Berg\" \"202\"").Count);   // Sales, Support, All: no longer a favourite

                // The card of user 203 shows the forward number, because that user's status is
                // forward.
                card = phone.Sees("@forward_text \"0703333333\"", InfoOf(list, "ContactView \"Carol Carlsson\""));
                Assert.Contains("@popstatustext \"Forwarded\"", card);
                phone.Do("tap FavBtn");
                pbx.Eventually(d => User(d, "201")["favorites"].Any(f => (string)f == "203"));
                string favourites = phone.Sees("StringHeader \"Sales\"", "back");
                // After the tap, user 203 appears above the Sales header, that is, in Favorites.
                Assert.Contains("ContactView \"Carol Carlsson\"", favourites.Substring(0, favourites.IndexOf("StringHeader \"Sales\"")));
            }
        }

        [Fact]
        public void MyStatusSetsStatusReturnTimeNoteAndForwardThenClearsThem()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                phone.LogInOnceShown();
                phone.Sees(AliceAvailable, "tap MainMenuButton", "tap menuContacts");   // the session is in
                phone.Sees("@popupcontactname \"Alice Andersson\"", "tap MyStatusButton");
                // The chooser lists the statuses in this order.
                phone.Sees("items [Available] [Forwarding] [Lunch] [Meeting (do not disturb)] [Vacation]", "tap smallstatus");
                phone.Sees("dialog \"Return time\"", "dialog Meeting (do not disturb)");
                // Meeting asks for a return time, and the choice In 1 hour sets one.
                phone.Sees("@return_time_text", "dialog In 1 hour");
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Meeting maps to status 2 with profile 2. The stored return time must fall
                // between 1500 and 5400 s from now, a window around the one hour (3600 s) chosen.
                pbx.Eventually(d => (string)User(d, "201")["status_raw"] == "2" && (string)User(d, "201")["settings_profile"] == "2"
                    && long.TryParse((string)User(d, "201")["return_time_epoch"], out long back) && back > now + 1500 && back < now + 5400);

                phone.Sees("@note_text \"Gone fishing\"", "tap note", "type EditText Gone fishing", "dialog Save");
                phone.Sees("dialog \"Change forward number\"", "tap smallstatus", "dialog Forwarding");
                // Forwarding asks for a number, and the card then shows it, keeping the note typed
                // before.
                string card = phone.Sees("@forward_text \"0709999999\"", "type EditText 0709999999", "dialog Save");
                Assert.Contains("@popstatustext \"Forwarded\"", card);
                Assert.Contains("@note_text \"Gone fishing\"", card);

                // Waits for every dialog to go, including the note that appears for 5 s.
                phone.LosesSight("\ndialog");   // the profile went back to the main one: a note shows for 5 s
                phone.Sees("\"Alice Andersson\" \"201\" \"Forward - 0709999999\"", "tap Close");
                // Clear status resets the status to 0 and empties the forward number, notice and
                // return time on the server.
                phone.Sees(AliceAvailable, "tap MyStatusButton", "tap Clear status");
                lock (pbx.Server.Sync)
                {
                    JToken me = User(pbx.Server.Data, "201");
                    Assert.Equal(new[] { "0", "", "", "" }, new[] { (string)me["status_raw"], (string)me["forward_number"], (string)me["notice"], (string)me["return_time"] });
                }
            }
        }

        [Fact]
        public void AStatusChangeOnOneClientShowsInTheOthersList()
        {
            using (var pbx = new Pbx())
            using (var alice = new Phone(pbx))
            using (var carol = new Phone(pbx))
            {
                // User 203 logs in first and watches the row of user 201.
                carol.LogInOnceShown("203", "carolpw");
                carol.Sees(AliceAvailable, "tap MainMenuButton", "tap menuContacts");
                alice.LogInOnceShown();
                alice.Sees(AliceAvailable, "tap MainMenuButton", "tap menuContacts");   // the session is in
                alice.Sees("dialog \"Return time\"", "tap MyStatusButton", "tap smallstatus", "dialog Lunch");
                // Until further notice sets lunch with no return time.
                alice.Do("dialog Until further notice");
                // User 203 does nothing but read the screen, so the change arrives through the
                // server's push.
                carol.Sees("\"Alice Andersson\" \"201\" \"Lunch\"", "screen");
            }
        }

        [Fact]
        public void MyPhotoGoesUpFromTheImageChooserAndPhotosComeDown()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                // The folder where the app saves downloaded user photos under the server's file
                // names.
                string userphoto = Path.Combine(phone.DataDir, "images", "userphoto");
                byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
                string picked = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
                // Writes fixed PNG bytes to a temporary file that the image chooser will return.
                File.WriteAllBytes(picked, png);

                phone.LogInOnceShown();
                phone.Sees("ContactView \"Bob Berg\"", "tap MainMenuButton", "tap menuContacts");
                // Waits up to 30 s for the photo of user 202 to be downloaded after the list
                // loads.
                for (int i = 0; i < 60 && !File.Exists(Path.Combine(userphoto, "bob.png")); i++) Thread.Sleep(500);
                Assert.True(File.Exists(Path.Combine(userphoto, "bob.png")));   // Bob has a photo: download_images
                phone.Sees("ContactFieldView \"Direct line\" \"201\"", "tap MyStatusButton");
                // Tapping the photo starts a chooser for result 101, and "answer" returns the
                // file's path to it.
                phone.Sees("(for result 101)", "tap MainPhotoHolder");
                phone.Do("answer " + picked);
                string name = null;
                // Waits until the server has a file name for 201 and stores the uploaded bytes, as
                // base64, under it. The lambda also captures that name for the download check.
                pbx.Eventually(d => (name = (string)User(d, "201")["photo_filename"]) != "" && (string)d["photos"][name] == Convert.ToBase64String(png));
                for (int i = 0; i < 60 && !File.Exists(Path.Combine(userphoto, name)); i++) Thread.Sleep(500);
                // The downloaded copy must equal the uploaded bytes exactly.
                Assert.Equal(png, File.ReadAllBytes(Path.Combine(userphoto, name)));   // and down again with download_images
            }
        }

        [Fact]
        public void CallLogGroupsCallsByDateShowsTheDetailSavesTheNumberAndCallsBack()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                lock (pbx.Server.Sync)
                    ((JArray)pbx.Server.Data["calllog"]).Add(new JObject { ["callid"] = "cl-4000", ["extension"] = "201", ["state"] = "incoming", ["init_epoch"] = 1699900000,
                        ["duration"] = "40", ["other_party_name"] = "Carol Carlsson", ["other_party_number"] = "203", ["answered_by_name"] = "Alice Andersson", ["answered_by_number"] = "201" });
                phone.LogInOnceShown();
                string log = phone.Sees("CallLogView \"Carol Carlsson\"", "tap MainMenuButton", "tap menuCallLog");
                // The header text is the first word of CallLog.InitEpochToDate. The two epochs are
                // 99990 s apart, over a day, so they fall under different date headers.
                string newer = "StringHeader \"" + CallLog.InitEpochToDate(1699999990).Split(' ')[0] + "\"";
                string older = "StringHeader \"" + CallLog.InitEpochToDate(1699900000).Split(' ')[0] + "\"";
                // The newer date header comes first, then the outgoing call, then the older date
                // header, and then the call added above.
                Assert.True(log.IndexOf(newer) >= 0 && log.IndexOf(newer) < log.IndexOf("CallLogView \"Acme Support\"")
                    && log.IndexOf("CallLogView \"Acme Support\"") < log.IndexOf(older) && log.IndexOf(older) < log.IndexOf("CallLogView \"Carol Carlsson\""));

                string outgoing = phone.Sees("@CallLogListName \"+4681234567\"", InfoOf(log, "CallLogView \"Acme Support\""));
                Assert.Contains("@CallLogListFromTo \"To\"", outgoing);
                // The outgoing call's number has a name, so no Add button is offered.
                Assert.DoesNotContain("BarButton \"Add\"", outgoing);   // the number has a name

                // A missed call from a number with no name offers Call.
                string missed = phone.Sees("@CallLogListName \"0704444444\"", "back", InfoOf(log, "CallLogView \"0704444444\""));
                Assert.Contains("@CallLogListCallState \"Missed\"", missed);
                Assert.Contains("@CallLogListFromTo \"From\"", missed);
                Assert.Contains("BarButton \"Call\"", missed);
                phone.Sees("TextView \"201 - 0\"", "screen");   // the detail from get_detail_call_log
                // Add starts the contact picker for result 100. The answered name is saved with
                // the number in the app's contacts.json, and the Add button then goes away.
                phone.Sees("(for result 100)", "tap Add");
                phone.Do("answer Dave Mobile");
                phone.LosesSight("BarButton \"Add\"");
                Assert.Contains("{\"name\": \"Dave Mobile\", \"numbers\": [\"0704444444\"]}", File.ReadAllText(Path.Combine(phone.DataDir, "contacts.json")));

                // Tapping the log row calls the number back.
                phone.Sees("@calls_popup_other_part_name \"Acme Support\"", "back", "tap Acme Support");
            }
        }

        [Fact]
        public void CallLogShowsTheOnlyCallAgainAfterItsStateChanged()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                lock (pbx.Server.Sync)
                    pbx.Server.Data["calllog"] = new JArray(new JObject { ["callid"] = "cl-4000", ["extension"] = "201", ["state"] = "queue_call", ["init_epoch"] = Wx3Server.PbxServer.Now,
                        ["duration"] = "0", ["other_party_name"] = "Carol Carlsson", ["other_party_number"] = "203", ["answered_by_name"] = "", ["answered_by_number"] = "" });
                phone.LogInOnceShown();
                phone.Sees("CallLogView \"Carol Carlsson\"", "tap MainMenuButton", "tap menuCallLog");
                // The number of log downloads so far, to detect the refetch that the update
                // triggers.
                int downloads = pbx.Requests("soap:get_call_log");
                lock (pbx.Server.Sync) pbx.Server.Data["calllog"][0]["state"] = "queue_call_other_answer";
                // Changes the call's state and pushes a calllog_update for 201.
                pbx.Server.Emit("calllog_update", "201");
                // Waits up to 10 s for a new download, then 2 s more for the list to redraw.
                for (int i = 0; i < 20 && pbx.Requests("soap:get_call_log") == downloads; i++) phone.Do("wait 500");
                phone.Do("wait 2000");
                // The single call must still be listed under a date header after the refetch.
                Assert.Contains("StringHeader", phone.Sees("CallLogView \"Carol Carlsson\"", "screen"));
            }
        }

        // ------------------------------------------------------------ the rules the jobs rest on

        static Contact Named(string name, string status) => new Contact("extension_" + name) { Name = name, Status = status };

        [Fact]
        public void ContactsSortOfflineLastThenByNameAndGroupsByPriority()
        {
            var contacts = new List<Contact> { Named("Bo", "offline"), Named("Cy", "busy"), Named("Al", "offline"), Named("Di", "available"), Named("Ed", "away") };
            // Online statuses come first, sorted by name, and offline ones come last, also sorted
            // by name: Cy, Di, Ed, then Al, Bo.
            contacts.Sort(new SortContactsOnStatus());
            Assert.Equal(new[] { "Cy", "Di", "Ed", "Al", "Bo" }, contacts.Select(c => c.Name));

            var groups = new List<Group> { new Group("Support") { Priority = 2 }, new Group("Sales") { Priority = 1 }, new Group("Boss") { Priority = 0 } };
            // A lower priority value sorts first.
            groups.Sort(new SortGroupsOnPriority());
            Assert.Equal(new[] { "Boss", "Sales", "Support" }, groups.Select(g => g.Name));

            var carol = new Contact("extension_203") { Name = "Carol Carlsson", Givenname = "Carol", Surname = "Carlsson" };
            // Matching is case-insensitive and tests the start of any name word; "Car Carl"
            // matches because each term matches.
            Assert.True(carol.NameMatchesSearch("carl"));   // any word's start, any case
            Assert.True(carol.NameMatchesSearch("Car Carl"));
            // "arol" fails, since it starts in the middle of a word.
            Assert.False(carol.NameMatchesSearch("arol"));
        }

        [Fact]
        public void ForwardAndReturnTimeShowOnlyForTheirStatus()
        {
            // Builds a contact whose JSON always carries a forward number and return time text;
            // only the status and return epoch vary.
            Func<string, string, Contact> contact = (status, epoch) => new Contact(JsonValue.Parse(
                "{\"id\":\"extension_203\",\"extension\":\"203\",\"favorite\":false,\"name\":\"Carol\",\"notice\":\"\",\"status_raw\":\"0\",\"status\":\"" + status
                + "\",\"status_text\":\"\",\"forward_number\":\"0703333333\",\"last_forward\":\"\",\"return_time\":\"2023-11-14 14:00\",\"return_time_epoch\":\"" + epoch
                + "\",\"parkedcalls\":0,\"voicemail\":false,\"groups\":[],\"fields\":[]}"));

            Contact forwarded = contact("forward", "1699966800");
            // The forward number shows only for the forward status, and then no return time shows.
            Assert.Equal("0703333333", forwarded.ForwardNumber);
            Assert.Equal("", forwarded.ReturnTime);

            Contact away = contact("away", "1699966800");
            Assert.Equal("", away.ForwardNumber);
            // When away, the return time is formatted from the epoch. With an empty epoch, the
            // server's text is used as it stands.
            Assert.Equal(ProgramManager.DateFormatter.SmartFormat(1699966800), away.ReturnTime);   // from the epoch, not the server's text
            Assert.Equal("2023-11-14 14:00", contact("away", "").ReturnTime);
        }

        [Fact]
        public void StatusChoicesMapToStatusAndProfile()
        {
            // the choices as ContactHandler.CreateStatusArray lists them: status_profile keys, "forward" second
            var choices = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("0_0", "Available"), new KeyValuePair<string, string>("forward", "Forwarding"),
                new KeyValuePair<string, string>("1_0", "Lunch"), new KeyValuePair<string, string>("2_2", "Meeting (do not disturb)") };
            // GetUninitializedObject creates the page without running its constructor, so the
            // choice mapping can run without any UI setup.
            var settings = (PageSettings)FormatterServices.GetUninitializedObject(typeof(PeldaTro.Pages.MyPageSettings));
            // Indices are zero-based. Choice 3, "2_2", splits into status 2 and profile 2.
            Assert.Equal(Tuple.Create("2", "2"), settings.GetStatusAndProfileFromChoice(3, choices));
            Assert.Equal(Tuple.Create("1", "0"), settings.GetStatusAndProfileFromChoice(2, choices));
            // The forward choice maps to status 0 with profile 0. So does an index past the end of
            // the list.
            Assert.Equal(Tuple.Create("0", "0"), settings.GetStatusAndProfileFromChoice(1, choices));   // forwarding: online, main profile
            Assert.Equal(Tuple.Create("0", "0"), settings.GetStatusAndProfileFromChoice(4, choices));

            // The chooser's text is read as UTC and sent as "unix" plus the epoch. Empty text
            // gives empty, and text that cannot be parsed gives null.
            Assert.Equal("unix1699966800", PageSettings.FormatUnixReturnTime("2023-11-14 13:00"));   // the chooser's UTC time, as sent to set_contact_info
            Assert.Equal("", PageSettings.FormatUnixReturnTime(""));
            Assert.Null(PageSettings.FormatUnixReturnTime("soon"));
        }
    }
}
