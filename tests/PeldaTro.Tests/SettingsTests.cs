/*
 * Settings, group and priority-list tests. Most drive the app through Phone against a fake Pbx and
 * then check the server's JSON or the settings.xml in the phone's data directory. The last two
 * call MyPageSettings and PriorityListHandler directly. They set ProgramManager's static fields
 * themselves, which is why the class belongs to a named xUnit collection. UI tests first log in
 * with LogIn, which waits for the first event poll request.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using GarneMex;
using GarneMex.Priority;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PeldaTro.Tests
{
    /// <summary>
    /// xUnit runs tests of one collection one at a time, so tests in this collection never set
    /// ProgramManager's statics concurrently.
    /// </summary>
    [Collection("ProgramManager's statics")]
    public class SettingsTests
    {
        // Logs in once the login screen is up (a slow start would otherwise eat the username) and waits for the
        // session to be set up (rights, then the first event poll): the Settings page shows its rows by the rights.
        static void LogIn(Pbx pbx, Phone phone)
        {
            // Waits for the username field before typing, the slow start the comment above
            // describes.
            phone.Sees("@txtUsername", "screen");
            phone.LogIn();
            for (int i = 0; i < 60; i++)
            {
                // The session counts as set up once the server has logged a queue_to_events
                // request. The check repeats every 500 ms, up to 60 times.
                lock (pbx.Server.Requests) if (pbx.Server.Requests.Contains("soap:queue_to_events")) return;
                Thread.Sleep(500);
            }
            // Fails the test after about 30 s with no event poll.
            Assert.Fail("no session");
        }

        static JToken Alice(JObject data) => data["users"].First(u => (string)u["extension"] == "201");
        static JToken List(JObject data, string name) => data["whitelists"].FirstOrDefault(l => (string)l["name"] == name);

        /// <summary>
        /// Logs in, opens the priority lists from Settings, and opens the named list. The
        /// add-number button marks the list's detail page.
        /// </summary>
        static void OpenPriorityList(Pbx pbx, Phone phone, string name)
        {
            LogIn(pbx, phone);
            phone.Sees("\"" + name + "\"", "tap MainMenuButton", "tap menuSettings", "tap settings_show_priority_numbers");
            phone.Sees("@priolistDetails_addNumber_button", "tap " + name);
        }

        [Fact]
        public void SettingsPageSavesEachSettingAndShowsItAfterARestart()
        {
            using (var pbx = new Pbx())
            {
                // A device of type "me" is added before the app starts, so the settings page lists
                // it as a MEX device.
                lock (pbx.Server.Sync)
                    ((JArray)pbx.Server.Data["devices"]).Add(new JObject { ["extension"] = "201", ["type"] = "me", ["id"] = "9", ["description"] = "Alice tablet", ["number"] = "+46709999999", ["type_in_profiles"] = "me" });
                string dataDir;
                using (var phone = new Phone(pbx))
                {
                    // Kept so the second Phone below restarts on the same data directory.
                    dataDir = phone.DataDir;
                    LogIn(pbx, phone);
                    phone.Sees("\"Alice tablet (+46709999999)\"", "tap MainMenuButton", "tap menuSettings");
                    // Each settings row shows its value, then its label. The checks look for both
                    // in that order.
                    phone.Sees("\"PBX calls you\" \"Type of dialing\"", "tap settings_change_dial_direction", "dialog PBX calls you");
                    phone.Sees("\"Desk phone\" \"Pickup device\"", "tap settings_change_pickup_device", "dialog Desk phone");
                    phone.Sees("\"Regular phone\" \"Start calls with\"", "tap settings_change_callout_setup", "dialog Regular phone");
                    phone.Sees("\"On\" \"Follow PBX status\"", "tap settings_change_follow_pbx");
                    phone.Sees("\"Off\" \"Mobile numbers private\"", "tap settings_change_mobiles_private");
                    phone.Sees("\"Off\" \"Show caller info\"", "tap settings_change_use_callinfo");
                    phone.Sees("\"+4681000000\" \"Outgoing number\"", "tap settings_change_outgoing_number", "dialog +4681000000");
                    // Tapping the tablet row first shows an explanation; the OK confirms the
                    // change.
                    phone.Sees("This changes which MEX device is active.", "tap Alice tablet (+46709999999)");
                    phone.Sees("\"On\" \"Alice tablet (+46709999999)\"", "dialog OK");
                }

                lock (pbx.Server.Sync)
                {
                    // The PBX keeps the advanced settings per user. Outgoing number "1" and
                    // mex_device "9" are the ids of the chosen number and of the device added
                    // above.
                    JToken a = Alice(pbx.Server.Data)["advanced_settings"];
                    Assert.True((bool)a["follow_pbx_status"]);
                    Assert.Equal("YES", (string)a["all_mes_directtoext"]);
                    Assert.False((bool)a["use_call_info"]);
                    Assert.Equal("1", (string)a["outgoing_number"]);
                    Assert.Equal("9", (string)a["mex_device"]);
                }
                // The other settings stay local: dial direction, pickup device and softphone use
                // go to settings.xml in the data directory.
                XElement xml = XElement.Load(Path.Combine(dataDir, "settings.xml"));
                Assert.Equal("pbxcallsyou", (string)xml.Element("Application").Attribute("dialdirection"));
                // Choosing the desk phone as pickup device stores "sip_201".
                Assert.Equal("sip_201", (string)xml.Element("Application").Attribute("pickup_device"));
                Assert.Equal("no", (string)xml.Element("Softphone").Attribute("use_as_outgoing"));

                // A second Phone on the same data directory stands for a restart. Reaching the
                // number display shows it is logged in without LogIn.
                using (var phone = new Phone(pbx, dataDir))
                {
                    phone.Until("@numberDisplay", "screen");
                    // Every value chosen before must survive the restart, with the mobile now off
                    // and the tablet on.
                    string s = phone.Sees("\"On\" \"Alice tablet (+46709999999)\"", "tap MainMenuButton", "tap menuSettings");
                    Assert.Contains("\"Off\" \"Alice mobile (+46701111111)\"", s);
                    Assert.Contains("\"PBX calls you\" \"Type of dialing\"", s);
                    Assert.Contains("\"Desk phone\" \"Pickup device\"", s);
                    Assert.Contains("\"Regular phone\" \"Start calls with\"", s);
                    Assert.Contains("\"On\" \"Follow PBX status\"", s);
                    Assert.Contains("\"Off\" \"Mobile numbers private\"", s);
                    Assert.Contains("\"Off\" \"Show caller info\"", s);
                    Assert.Contains("\"+4681000000\" \"Outgoing number\"", s);
                }
            }
        }

        [Fact]
        public void GroupsAreMovedAndHiddenAndTheContactsPageFollows()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                LogIn(pbx, phone);
                phone.Sees("TextView \"Support\"", "tap MainMenuButton", "tap menuSettings", "tap settings_show_groups");

                // Down on Support (priority 2) gives it priority 1; Sales takes 2, and Support can go up again
                string s = phone.Sees("Button \"Up\"", "tap Down");
                Assert.True(s.IndexOf("\"Support\"") < s.IndexOf("\"Sales\""));
                // Ordered by priority, the server's group ids read "2" then "1", so the two groups
                // swapped.
                lock (pbx.Server.Sync) Assert.Equal(new[] { "2", "1" }, pbx.Server.Data["groups"].OrderBy(g => (int)g["priority"]).Select(g => (string)g["id"]));

                // The second row's Hide button, which hides Sales per the check that follows.
                phone.Sees("Button \"Show\"", "tap Hide#2");
                lock (pbx.Server.Sync) Assert.False((bool)pbx.Server.Data["groups"].First(g => (string)g["name"] == "Sales")["visible"]);

                // The hidden group must also drop from the contacts page's headers.
                s = phone.Sees("StringHeader \"Support\"", "back", "tap MainMenuButton", "tap menuContacts");
                Assert.DoesNotContain("StringHeader \"Sales\"", s);
            }
        }

        [Fact]
        public void ResetAndReloadLoadsEverythingAgainFromThePbx()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                LogIn(pbx, phone);
                // Counts create_session_version requests; a reload must open a new session.
                Func<int> sessions = () => { lock (pbx.Server.Requests) return pbx.Server.Requests.Count(r => r.Contains("create_session_version")); };
                int before = sessions();
                lock (pbx.Server.Sync) pbx.Server.Data["groups"].First(g => (string)g["name"] == "Sales")["name"] = "Key accounts";   // no event: only a reload shows it

                phone.Sees("Do you want to restart the app?", "tap MainMenuButton", "tap menuSettings", "tap settings_resetandreload");
                phone.Do("dialog Yes");
                // Waits up to about 30 s for a new session after confirming.
                for (int i = 0; i < 60 && sessions() == before; i++) Thread.Sleep(500);
                Assert.True(sessions() > before);

                // The renamed group shows only because the reload fetched the groups again.
                string s = phone.Sees("StringHeader \"Key accounts\"", "tap MainMenuButton", "tap menuContacts");
                Assert.DoesNotContain("\"Sales\"", s);
            }
        }

        [Fact]
        public void PriorityListIsCreatedActivatedRenamedAndDeleted()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                LogIn(pbx, phone);
                // VIP starts as the active list.
                phone.Sees("\"Active\" \"VIP\"", "tap MainMenuButton", "tap menuSettings", "tap settings_show_priority_numbers");
                phone.Sees("New priority list", "tap New list");
                // A new list starts inactive.
                phone.Sees("\"Inactive\" \"Work\"", "type editText Work", "dialog OK");

                phone.Sees("@priolistDetails_addNumber_button", "tap Work");
                phone.Sees("@priolistDetails_enabledList_button \"Active\" \"List active\"", "tap priolistDetails_enabledList_button");
                // Turning on automatic PBX priority also shows an info text on the details page.
                Assert.Contains("@prioListDetails_infoTV", phone.Sees("@priolistDetails_automaticPbxPriority_button \"On\"", "tap priolistDetails_automaticPbxPriority_button"));
                phone.Sees("@editNameDialog_name", "tap Rename");
                phone.Sees("@btnPriorityListName \"Office\"", "type editNameDialog_name Office", "dialog Add");
                lock (pbx.Server.Sync)
                {
                    // Activating Office sets its active to 1 and VIP's to 0. Automatic PBX
                    // priority is stored as 1.
                    Assert.Equal(1, (int)List(pbx.Server.Data, "Office")["active"]);
                    Assert.Equal(1, (int)List(pbx.Server.Data, "Office")["auto_pbx_priority"]);
                    Assert.Equal(0, (int)List(pbx.Server.Data, "VIP")["active"]);
                }

                // Back on the lists page, the activity flags are shown for both lists.
                string s = phone.Sees("\"Active\" \"Office\"", "back");
                Assert.Contains("\"Inactive\" \"VIP\"", s);

                phone.Sees("Delete list", "tap Office", "tap Delete");
                // The delete confirmation returns to the lists, where Office is gone.
                s = phone.Sees("\"Inactive\" \"VIP\"", "dialog Delete");
                Assert.DoesNotContain("Office", s);
                lock (pbx.Server.Sync) Assert.Null(List(pbx.Server.Data, "Office"));
            }
        }

        [Fact]
        public void PriorityListUsersAreAddedFromACheckBoxListAndRemoved()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                OpenPriorityList(pbx, phone, "VIP");
                phone.Sees("CheckBoxCell", "tap priolistDetails_addUser_button");
                // Users are picked from a check-box list; the added one shows with extension and
                // name.
                phone.Sees("\"203\" \"Carol Carlsson\"", "tap Carol Carlsson", "dialog Add");

                phone.Sees("dialog \"Bob Berg\"", "tap Bob Berg");
                phone.Do("dialog Delete");
                // After the deletion the server's VIP users must be exactly ["203"].
                pbx.Eventually(d => List(d, "VIP")["users"].Select(u => (string)u).SequenceEqual(new[] { "203" }));
                phone.LosesSight("\"Bob Berg\"");   // once the app has the PBX's answer
            }
        }

        [Fact]
        public void PriorityListNumbersAreAddedCheckedEditedAndRemoved()
        {
            using (var pbx = new Pbx())
            {
                // A fresh data directory with one contact in contacts.json, which the contact
                // picker below returns.
                string dir = Path.Combine(Path.GetTempPath(), "peldatro-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "contacts.json"), "[{\"name\":\"Greta Gran\",\"numbers\":[\"+46 70 555 55 55\"]}]");
                using (var phone = new Phone(pbx, dir))
                {
                    OpenPriorityList(pbx, phone, "VIP");
                    phone.Sees("@editNumberDialog_resetStatus", "tap priolistDetails_addNumber_button");
                    // The typed "+46 70-666 66 66" is shown as +46706666666, with spaces and dash
                    // removed.
                    phone.Sees("\"+46706666666\" \"Frank\"", "type editNumberDialog_statusMessage Frank", "type editNumberDialog_resetStatus +46 70-666 66 66", "dialog Add");

                    phone.Sees("@editNumberDialog_resetStatus", "tap priolistDetails_addNumber_button");
                    // "12" is not accepted as a number; the app shows a dialog quoting it.
                    phone.Sees("The number: 12", "type editNumberDialog_statusMessage Shorty", "type editNumberDialog_resetStatus 12", "dialog Add");
                    // "Add anyway" adds it regardless.
                    phone.Sees("\"Shorty\"", "dialog Add anyway");

                    phone.Sees("Edit number", "tap Frank");
                    phone.Sees("\"+46706666666\" \"Frankie\"", "type editNumberDialog_statusMessage Frankie", "dialog Save");
                    phone.Sees("Edit number", "tap Shorty");
                    // Editing the number replaces it; the name is kept.
                    phone.Sees("\"+46707777777\" \"Shorty\"", "type editNumberDialog_resetStatus +46707777777", "dialog Save");
                    // The VIP list already holds a number named Dave, which is removed here.
                    phone.Sees("Edit number", "tap Dave");
                    phone.Do("dialog Delete");

                    // Adding a contact starts an activity for a result with request code 102.
                    // "answer" returns the picked contact's data.
                    phone.Sees("for result 102", "tap priolistDetails_addContact_button");
                    string s = phone.Sees("\"+46705555555\" \"Greta Gran\"", "answer content://com.android.contacts/data/1");
                    Assert.DoesNotContain("\"Dave\"", s);
                }
                // The server keeps the country code in prefix without "+" and the rest in number.
                // For example, +46706666666 is stored as "46" and "706666666". The order is the
                // order the numbers were added.
                lock (pbx.Server.Sync)
                    Assert.Equal(new[] { "Frankie 46 706666666", "Shorty 46 707777777", "Greta Gran 46 705555555" },
                        List(pbx.Server.Data, "VIP")["numbers"].Select(n => n["name"] + " " + n["prefix"] + " " + n["number"]));
            }
        }

        [Fact]
        public void SettingsXmlKeepsASettingOnlyUnderAnExistingElementUnlessToldToCreateIt()
        {
            // A fresh file path, and a settings tree holding only an Application element.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "settings.xml");
            ProgramManager.FileSettingsXMLPath = path;
            ProgramManager.SettingsXML = new XMLElement("Settings");
            ProgramManager.SettingsXML.AddElement(new XMLElement("Application"));
            // MyPageSettings is built without a page context; only its XML methods are used.
            var settings = new PeldaTro.Pages.MyPageSettings(null);

            settings.SetXMLSetting("Application", "dialdirection", "pbxcallsyou");
            // A second set on the same attribute overwrites the first, so "normal" is stored.
            settings.SetXMLSetting("Application", "dialdirection", "normal");
            settings.SetXMLSetting("Softphone", "use_as_outgoing", "no");
            // Softphone doesn't exist and creation wasn't asked for, so the setting is not kept.
            Assert.Null(settings.GetXMLSetting("Softphone", "use_as_outgoing"));
            // The extra true creates the missing Softphone element.
            settings.SetXMLSetting("Softphone", "use_as_outgoing", "no", true);

            // Reloading from FileSettingsXMLPath shows the sets also wrote the file.
            ProgramManager.SettingsXML = XMLElement.Load(path);
            Assert.Equal("normal", settings.GetXMLSetting("Application", "dialdirection").Value());
            Assert.Equal("no", settings.GetXMLSetting("Softphone", "use_as_outgoing").Value());
            // An attribute never set gives null.
            Assert.Null(settings.GetXMLSetting("Application", "pickup_device"));
        }

        [Fact]
        public void PriorityNumberIsParsedForTheCountryAndABadOneIsAddedOnlyWhenForced()
        {
            // Saved and restored in the finally so other tests keep the MainHandler they had. The
            // using covers the whole try statement, so the server stops after the finally.
            MainHandler mainHandler = ProgramManager.MainHandler;   // the networking tests read the country from it
            using (var pbx = new Pbx())
            try
            {
                // A MainHandler is created only if no test set one, because the handler reads the
                // country from it.
                if (ProgramManager.MainHandler == null) ProgramManager.MainHandler = new MyMainHandler(new solvelor.PeldaTro.Main());
                // Points the web service at the fake server's port so the list's requests reach
                // it.
                ProgramManager.WebService = new GarneMex.wx3api.wsService
                {
                    Url = "http://127.0.0.1:" + pbx.Server.Port + "/api/ws/ws_sha1.php", Proxy = null, PreAuthenticate = true,
                    Credentials = new NetworkCredential("m201", "s3cret"),
                };
                var handler = new PriorityListHandler(null);
                // The country code comes out as "SE", which decides how numbers are parsed below.
                Assert.Equal("SE", handler.CountryCode);
                var list = new PriorityList(handler, 2, "Family");
                var changed = new AutoResetEvent(false);
                handler.PriorityListDetailsChanged += (s, e) => changed.Set();
                BadNumberEventArgs bad = null;
                handler.InvalidNumberInput += (s, e) => bad = e;

                // "070-555 55 55" is read as a Swedish number: the leading 0 goes, giving prefix
                // +46 and number 705555555.
                list.AddPriorityNumber("Greta", "070-555 55 55", false);
                // The details change once the server has saved the number; the wait is up to 30 s.
                Assert.True(changed.WaitOne(30000));
                Assert.Null(bad);

                list.AddPriorityNumber("Shorty", "12", false);
                // The event fires during the call, so bad is set right away and nothing is added
                // yet.
                Assert.Equal("12", bad.Number);
                Assert.Single(list.PriorityNumbers);
                // Forcing the add sends the number as it stands, with the country prefix.
                bad.ForceAddNumber();
                Assert.True(changed.WaitOne(30000));

                // Locally the prefix keeps its "+" (+46), while the server's data stores "46".
                Assert.Equal(new[] { "Greta +46 705555555", "Shorty +46 12" }, list.PriorityNumbers.Select(n => n.Name + " " + n.Prefix + " " + n.Number));
                lock (pbx.Server.Sync)
                    Assert.Equal(new[] { "46 705555555", "46 12" }, List(pbx.Server.Data, "Family")["numbers"].Select(n => n["prefix"] + " " + n["number"]));
            }
            finally { ProgramManager.MainHandler = mainHandler; }
        }
    }
}
