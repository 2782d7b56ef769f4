/*
 * UI tests of the queue, device and profile pages, driven through Phone against a fake Pbx. After
 * each action they check two things: the screen text, and the server's JSON (read under
 * pbx.Server.Sync, or through pbx.Eventually). The helpers Open, Sheet and Rows retry a step up to
 * 60 times with 500 ms waits, about 30 s, because the app refreshes from the PBX asynchronously.
 * The small JSON lookups find queues, members and profile settings by id. The last test checks
 * Queue's status logic directly, without the UI.
 */
using System;
using System.Collections.Generic;
using System.Json;
using System.Linq;
using System.Text.RegularExpressions;
using GarneMex.Queues;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PeldaTro.Tests
{
    public class QueuesDevicesTests
    {
        // Opens a page of the main menu (its entry shows once the session's rights are known) and waits for the text.
        static string Open(Phone phone, string menu, string text)
        {
            // A reply containing "no visible view" means the menu entry isn't shown yet, so the
            // loop waits and taps again. Once the entry is tapped the loop stops, and Sees checks
            // the text.
            for (int i = 0; i < 60 && phone.Do("tap MainMenuButton", "tap " + menu).Contains("no visible view " + menu); i++) phone.Do("wait 500");
            return phone.Sees(text);
        }

        // Taps until the action sheet that opens offers the items (a sheet opened before the app refreshed is closed).
        static void Sheet(Phone phone, string tap, string items)
        {
            string screen;
            // The assignment inside the condition keeps the latest screen. A sheet that opened
            // without the items shows a "\ndialog" line and is closed with "back" before retrying;
            // otherwise the loop only waits.
            for (int i = 0; i < 60 && !(screen = phone.Do(tap, "screen")).Contains(items); i++) phone.Do(screen.Contains("\ndialog") ? "back" : "screen", "wait 500");
            // After 60 failed tries this assertion fails with the screen it last got.
            Assert.Contains(items, phone.Do("screen"));
        }

        // The status each queue row shows, by queue extension, once the screen shows the expected ones.
        static void Rows(Phone phone, string expected, params string[] commands)
        {
            // rows stays null until the first pass, so a screen with no rows gives an empty
            // string, not null.
            string screen = phone.Do(commands), rows = null;
            for (int i = 0; i < 60; i++)
            {
                // Captures the second and fifth quoted fields of each QueueView line: the
                // extension and a one-word status. For example, QueueView "Switchboard" "800" "x"
                // "2" "Online" gives 800=Online. Rows are joined in screen order, so expected must
                // list them in that order.
                rows = string.Join(" ", Regex.Matches(screen, "QueueView \"[^\"]*\" \"(\\d+)\" \"[^\"]*\" \"\\d+\" \"(\\w+)\"").Cast<Match>()
                    .Select(m => m.Groups[1].Value + "=" + m.Groups[2].Value));
                if (rows == expected) return;
                screen = phone.Do("wait 500", "screen");
            }
            // Reached only after 60 mismatches; it reports the last rows seen against the expected
            // ones.
            Assert.Equal(expected, rows);
        }

        /// <summary>
        /// First throws if the queue id is missing. The tests only ask for q1, q2 and q3.
        /// </summary>
        static JToken Queue(JObject data, string id) => data["queues"].First(q => (string)q["id"] == id);
        /// <summary>
        /// FirstOrDefault returns null when the extension is not a member. This is how the tests
        /// see "logged out" in the server data.
        /// </summary>
        static JToken Member(JObject data, string queue, string ext) => Queue(data, queue)["members"].FirstOrDefault(m => (string)m["extension"] == ext);
        static IEnumerable<JToken> Custom(JObject data) => data["profiles"]["custom"];
        /// <summary>
        /// Finds the custom profile by id, then its settings entry for one device type. Either
        /// First throws if absent.
        /// </summary>
        static JToken Setting(JObject data, string profile, string type) => Custom(data).First(p => (string)p["id"] == profile)["settings"].First(s => (string)s["device_type"] == type);

        /// <summary>
        /// Queue statuses for the logged-in user right after login; Rows waits for these before any
        /// change.
        /// </summary>
        const string Start = "800=Online 801=Offline 802=Paused";
        const string OfficeApplied = "DeviceView \"+46701111111\" \"Mobile\" \"OK\" \"Delay 10\"";   // the active profile Office: the mobile rings after 10 s

        [Fact]
        public void QueueRowActionSheetLogsInPausesResumesAndLogsOut()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                phone.LogInOnceShown();
                Open(phone, "menuQueues", "\"Switchboard\"");
                Rows(phone, Start, "screen");

                // An online queue's sheet offers Pause and Log out; a paused one offers Resume and
                // Log out; an offline one offers only Log in.
                phone.Sees("items [Pause] [Log out]", "tap 800");
                Rows(phone, "800=Paused 801=Offline 802=Paused", "dialog Pause");
                phone.Sees("items [Resume] [Log out]", "tap 802");
                Rows(phone, "800=Paused 801=Offline 802=Online", "dialog Resume");
                phone.Sees("items [Log in]", "tap 801");
                Rows(phone, "800=Paused 801=Online 802=Online", "dialog Log in");
                // 800 is paused here, and its sheet is not checked before choosing Log out.
                phone.Do("tap 800");
                Rows(phone, "800=Offline 801=Online 802=Online", "dialog Log out");

                // Data is read under Sync so the server cannot change it mid-check.
                lock (pbx.Server.Sync)
                {
                    JObject d = pbx.Server.Data;
                    // Logging out removes extension 201 from q1's members. Logging in and resuming
                    // leave 201 unpaused in q2 and q3.
                    Assert.Null(Member(d, "q1", "201"));
                    Assert.False((bool)Member(d, "q2", "201")["paused"]);
                    Assert.False((bool)Member(d, "q3", "201")["paused"]);
                }
            }
        }

        // The all-queues sheet offers what the statuses allow (PageQueues.ShowQueueAllButtons), and each choice reaches every queue.
        [Fact]
        public void AllQueuesSheetOffersWhatTheStatusesAllowAndChangesEveryQueue()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                phone.LogInOnceShown();
                Open(phone, "menuQueues", "\"Switchboard\"");
                Rows(phone, Start, "screen");

                phone.Sees("items [Log in] [Log out] [Pause] [Resume]", "tap All queues");    // online, offline and paused
                Rows(phone, "800=Online 801=Online 802=Paused", "dialog Log in");             // logging in leaves a pause
                phone.Sees("items [Log out] [Pause] [Resume]", "tap All queues");
                Rows(phone, "800=Paused 801=Paused 802=Paused", "dialog Pause");
                phone.Sees("items [Log out] [Resume]", "tap All queues");
                Rows(phone, "800=Online 801=Online 802=Online", "dialog Resume");
                phone.Sees("items [Log out] [Pause]", "tap All queues");
                Rows(phone, "800=Offline 801=Offline 802=Offline", "dialog Log out");
                // The trailing newline makes "[Log in]" the last item, so no other choice is
                // offered once every queue is offline.
                phone.Sees("items [Log in]\n", "tap All queues");

                // Each queue's member entry for 201 must be gone after the all-queues Log out.
                lock (pbx.Server.Sync) Assert.All(new[] { "q1", "q2", "q3" }, q => Assert.Null(Member(pbx.Server.Data, q, "201")));
            }
        }

        [Fact]
        public void QueuePopupShowsInfoCallsAndMembersChangesStatusesAddsAMemberAndCallsTheQueue()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                phone.LogInOnceShown();
                Open(phone, "menuQueues", "\"Switchboard\"");
                // The first info button opens q1's popup. The assertions that follow read its
                // number, call count and member counts.
                string info = phone.Sees("@view_popup_queue_status \"Online\"", "tap infoButtonView#1");
                Assert.Contains("@view_popup_queue_number \"800\"", info);
                Assert.Contains("@view_popup_queue_calls \"1\"", info);
                Assert.Contains("@view_popup_queue_members \"2\"", info);
                Assert.Contains("@view_popup_queue_members_two \"1\"", info);

                phone.Sees("items [Pause] [Log out]", "tap Status#2");
                // The popup's status reflects the pause chosen from the second Status sheet.
                phone.Sees("@view_popup_queue_status \"Paused\"", "dialog Pause");

                string calls = phone.Do("tap Calls", "screen");
                Assert.DoesNotContain("@view_popup_queue_number", calls);
                // The call is searched only after the tab view so a match elsewhere on the screen
                // doesn't count. This needs "wx3TabView" on screen; otherwise IndexOf gives -1.
                Assert.Contains("\"Eve External\" \"In queue q1\"", calls.Substring(calls.IndexOf("wx3TabView")));

                string members = phone.Sees("\"Add member\"", "tap Members");
                // The member appears after the "Paused members" header, that is, in the paused
                // section.
                Assert.Contains("\"Bob Berg\"", members.Substring(members.IndexOf("\"Paused members\"")));
                phone.Sees("items [Resume] [Log out] [Call]", "tap Bob Berg");   // a member of the queue, by its action sheet
                phone.Do("dialog Resume");
                // The server must see member 202 of q1 unpaused before the screen is checked.
                pbx.Eventually(d => !(bool)Member(d, "q1", "202")["paused"]);
                // Active means the name appears before the paused header. If the header is
                // missing, IndexOf is -1 and the check fails.
                Func<string, bool> bobActive = screen => screen.Contains("\"Bob Berg\"") && screen.IndexOf("\"Bob Berg\"") < screen.IndexOf("\"Paused members\"");
                members = phone.Do("screen");
                for (int i = 0; i < 60 && !bobActive(members); i++) members = phone.Do("wait 500", "screen");
                Assert.True(bobActive(members));

                phone.Sees("[203 - Carol Carlsson]", "tap Add member");
                // Adding extension 203 must show it on the members list with its name and number.
                phone.Sees("\"Carol Carlsson\" \"203\"", "dialog 203 - Carol Carlsson");
                pbx.Eventually(d => Member(d, "q1", "203") != null);

                phone.Sees("@calls_popup_other_part_name \"800\"", "tap Info", "tap BarButton#1");   // the call button of the bar
            }
        }

        [Fact]
        public void InTransferModeATappedQueueTakesTheCall()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                phone.LogInOnceShown();
                Sheet(phone, "tap Eve External", "[Answer]");
                // Answering the call from its sheet is what turns on transfer mode for the queue
                // page opened next.
                phone.Sees("tap a call to transfer to it", "dialog Answer");   // an answered call puts the app in transfer mode
                phone.Sees("\"Switchboard\"", "intent OPEN_PAGE_Queues");
                // In transfer mode, tapping queue 801 opens a confirmation naming that queue
                // instead of the queue's own action sheet.
                Sheet(phone, "tap 801", "dialog \"Transfer to Sales queue\"");
                phone.Do("dialog Transfer");
                // After the transfer, call-1002 must have 801 as its number or its other number.
                pbx.Eventually(d => d["calls"].Any(c => (string)c["id"] == "call-1002" && ((string)c["number"] == "801" || (string)c["other_number"] == "801")));
                // Requests is locked while read because the server appends to it from its own
                // thread.
                lock (pbx.Server.Requests) Assert.Contains("soap:call_transfer", pbx.Server.Requests);
            }
        }

        [Fact]
        public void DevicesPageActivatesAProfileAndSetsADevicesCallsAndDelay()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                phone.LogInOnceShown();
                string page = Open(phone, "menuDevices", OfficeApplied);
                Assert.Contains("DeviceView \"Desk phone\" \"sip\" \"Online\"", page);
                Assert.Contains("DeviceProfileView \"Out of office\"", page);

                phone.Do("tap Out of office");
                // Tapping the profile sets user 201's device_profile to "2" on the server.
                pbx.Eventually(d => (string)d["users"].First(u => (string)u["extension"] == "201")["device_profile"] == "2");
                // The Office mobile delay of 10 s must leave the screen once the other profile is
                // active.
                phone.LosesSight("\"Delay 10\"");
                phone.Sees("\"Mobile\" \"OK\" \"Delay 15\"", "tap My own");   // the custom profile's own delay

                // In the custom profile (id "10") the desk phone's sheet allows changing calls and
                // delay.
                Sheet(phone, "tap Desk phone", "items [Do not receive calls] [No delay]");
                phone.Do("dialog Do not receive calls");
                // Turning off calls stores receive_calls "0" on the sip setting of profile 10.
                pbx.Eventually(d => (string)Setting(d, "10", "sip")["receive_calls"] == "0");
                Sheet(phone, "tap Desk phone", "items [Receive calls] [No delay]");
                phone.Sees("DeviceView \"Desk phone\" \"sip\" \"Online\" \"Delay 5\"", "dialog 5 seconds delay");
                lock (pbx.Server.Sync)
                {
                    JToken sip = Setting(pbx.Server.Data, "10", "sip");
                    // Choosing a delay also turned calls back on: delay "5" and receive_calls "1".
                    Assert.Equal(new[] { "5", "1" }, new[] { (string)sip["delay"], (string)sip["receive_calls"] });
                }
            }
        }

        [Fact]
        public void CustomProfileIsCreatedRenamedAndDeleted()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                phone.LogInOnceShown();
                Open(phone, "menuDevices", "DeviceProfileView \"My own\"");
                phone.Sees("dialog \"New profile\"", "tap Add profile");
                // The name typed in the dialog is the new profile's name, and the server must get
                // it as well.
                phone.Sees("DeviceProfileView \"Home\"", "type EditText Home", "dialog Confirm");
                pbx.Eventually(d => Custom(d).Any(p => (string)p["name"] == "Home"));

                // A long tap on a custom profile opens the name editor prefilled with its name.
                phone.Sees("EditText \"Home\"", "longtap Home");
                phone.Sees("DeviceProfileView \"Cottage\"", "type EditText Cottage", "dialog Confirm");
                // Renaming replaces the name on the server rather than adding a second profile.
                pbx.Eventually(d => Custom(d).Any(p => (string)p["name"] == "Cottage") && !Custom(d).Any(p => (string)p["name"] == "Home"));

                phone.Sees("[Delete]", "longtap Cottage");
                phone.Do("dialog Delete");
                // Deletion must clear it from the screen and from the server's custom profiles.
                phone.LosesSight("DeviceProfileView \"Cottage\"");
                pbx.Eventually(d => !Custom(d).Any(p => (string)p["name"] == "Cottage"));
            }
        }

        // The rules of DeviceView, DeviceProfileView and MyPageDevices.ChangeProfileView: a global profile is not changed or
        // deleted (the device sheet offers a new profile instead), the active profile is not deleted.
        [Fact]
        public void GlobalProfilesRefuseChangeAndTheActiveProfileRefusesDelete()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                phone.LogInOnceShown();
                Open(phone, "menuDevices", OfficeApplied);
                // Tapping a device under the active global profile only offers creating a new
                // profile.
                phone.Sees("dialog \"You cannot change a global profile\"\n  items [New profile]", "tap Desk phone");   // Office is active
                phone.Sees("dialog \"New profile\"", "dialog New profile");
                // A long tap on the global Office profile also refuses the change and offers no
                // Delete.
                string refused = phone.Sees("dialog \"You cannot change a global profile\"", "back", "longtap Office");
                Assert.DoesNotContain("[Delete]", refused);

                phone.Sees("\"Delay 15\"", "back", "tap My own");
                phone.Sees("[Delete]", "longtap My own");
                // My own was activated above, so its Delete is refused.
                phone.Sees("dialog \"You cannot delete the active profile\"", "dialog Delete");
                phone.Do("dialog Close", "wait 1000");
                // The refusals must not reach the PBX: neither a delete nor a save request is
                // sent.
                lock (pbx.Server.Requests) Assert.DoesNotContain("soap:delete_device_profile", pbx.Server.Requests);
                lock (pbx.Server.Requests) Assert.DoesNotContain("soap:save_device_profile", pbx.Server.Requests);
                // Profile 10 must still be in the server's custom profiles.
                lock (pbx.Server.Sync) Assert.Contains(Custom(pbx.Server.Data), p => (string)p["id"] == "10");
            }
        }

        [Fact]
        public void ProfileForAQueueIsSetAndRemoved()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                phone.LogInOnceShown();
                Open(phone, "menuQueues", "\"Switchboard\"");   // the mappings shown are those of the queues known
                Open(phone, "menuDevices", "ListElementButton \"Office\" \"Support queue\"");   // get_device_profiles_for_queues
                // Support queue already has a mapping, so only the unmapped queues are offered.
                phone.Sees("items [Sales queue] [Switchboard]", "tap Add queue mapping");     // the queues without a profile
                phone.Sees("items [Office] [Out of office] [My own]", "dialog Sales queue");
                phone.Sees("ListElementButton \"My own\" \"Sales queue\"", "dialog My own");
                // The ?[] gives null when q2 has no mapping yet, so the predicate returns false
                // instead of throwing.
                pbx.Eventually(d => (string)d["profile_queue_mappings"]["201"]["q2"]?["profileid"] == "10");

                phone.Sees("items [Remove mapping] [Office]", "tap Sales queue");
                phone.Do("dialog Remove mapping");
                phone.LosesSight("\"Sales queue\"");
                // Removing the Sales mapping must leave q1's mapping in place.
                pbx.Eventually(d => d["profile_queue_mappings"]["201"]["q2"] == null && d["profile_queue_mappings"]["201"]["q1"] != null);
            }
        }

        // Queue.GetQueueStatus: my status in a queue is my membership as the PBX lists it.
        [Fact]
        public void QueueStatusComesFromMembership()
        {
            // Members are parsed from the PBX's JSON, where an id like "extension_201" matches the
            // extension "201".
            var queue = new Queue("q1");
            foreach (string member in new[] { "{\"id\":\"extension_201\",\"paused\":false}", "{\"id\":\"extension_202\",\"paused\":true}", "{\"id\":\"extension_205\",\"paused\":true}" })
                queue.Members.Add(new QueueMember(JsonValue.Parse(member)));

            // 201 is unpaused, so Online; 202 is paused, so Paused; 203 is not a member, so
            // Offline.
            Assert.Equal(QueueStatus.Online, queue.GetQueueStatus("201"));
            Assert.Equal(QueueStatus.Paused, queue.GetQueueStatus("202"));
            Assert.Equal(QueueStatus.Offline, queue.GetQueueStatus("203"));
            // One unpaused member (201) and two paused ones (202 and 205).
            Assert.Equal(1, queue.GetNumberOfActiveMembers());
            Assert.Equal(2, queue.GetNumberOfPausedMembers());
        }
    }
}
