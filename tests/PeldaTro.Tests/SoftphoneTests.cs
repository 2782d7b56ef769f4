/*
 * Drives the app end to end through a Phone that takes text commands and a Pbx test server,
 * checking softphone registration, outgoing, incoming, held, transferred and missed calls, and
 * push wake-ups. Each device test logs in through LogInRegistered, the transfer test only after
 * seeding the server's calls. Screen text is checked with Sees and LosesSight, and lines the host
 * prints are checked with Printed. The baresip library is then called in-process to check that
 * microphone samples reach an answered call. Last, the account-reload, call-state and SIP-peer
 * rules are checked directly on their classes.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using baresipdotnet;
using GarneMex;
using GarneMex.SoftphoneManager;
using Newtonsoft.Json.Linq;
using PeldaTro.Handlers;
using Xunit;

namespace PeldaTro.Tests
{
    public class SoftphoneTests
    {
        /// <summary>
        /// Matched against screen dumps; the settings test checks the Disconnected form of the same
        /// entry.
        /// </summary>
        const string Connected = "@softphone_text \"Connected\"";

        // What the device printed (host lines "- ...") from the commands on, until every text showed (up to 30 s).
        static string Printed(Phone phone, string[] texts, params string[] commands)
        {
            // Runs the commands once, then keeps appending the output of half-second waits; every
            // text is searched in the whole accumulated output, so texts that arrive in different
            // waits still count.
            string all = phone.Do(commands);
            for (int i = 0; i < 60 && !texts.All(all.Contains); i++) all += phone.Do("wait 500");
            // Asserting after the loop makes a timeout fail on the first text still missing
            // instead of returning quietly.
            foreach (string t in texts) Assert.Contains(t, all);
            return all;
        }

        /// <summary>
        /// True only when push_registrations is an array holding an entry for user 201mobile on
        /// android whose uuid is not the empty string; a missing or non-array field gives false,
        /// which the settings test relies on after turning the softphone off.
        /// </summary>
        static bool PushRegistered(JObject data) =>
            data["push_registrations"] is JArray regs && regs.Any(r => (string)r["sip_user"] == "201mobile" && (string)r["platform"] == "android" && (string)r["uuid"] != "");

        // Logs in; the softphone (on by default) registers its account: the menu shows it connected.
        static void LogInRegistered(Phone phone)
        {
            phone.LogIn();
            // Opens the main menu to wait for Connected, then leaves the menu through menuCall so
            // the calling test goes on from there.
            phone.Sees(Connected, "tap MainMenuButton");
            phone.Do("tap menuCall");
        }

        // ------------------------------------------------------------ the jobs, through the device

        [Fact]
        public void SettingsTurnTheSoftphoneOffAndOnWithItsPushRegistration()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                LogInRegistered(phone);
                // The request list is read under a lock on the list itself, as it is shared with
                // the server.
                lock (pbx.Server.Requests) Assert.Contains("soap:get_webrtc_device", pbx.Server.Requests);
                // Push registration is seen only in the server's data, so Eventually waits on that
                // data until the predicate holds.
                pbx.Eventually(PushRegistered);

                // Turning off goes through the menu, settings, the switch, then a confirmation
                // dialog whose Yes sets the label to Off.
                phone.Sees("@settings_change_softphone_active", "tap MainMenuButton", "tap menuSettings");
                phone.Sees("deactivate the softphone", "tap settings_change_softphone_active");
                phone.Sees("\"Off\" \"Softphone\"", "dialog Yes");
                // The negated predicate waits for the push registration to be removed, and only
                // then is the menu checked for Disconnected.
                pbx.Eventually(data => !PushRegistered(data));
                phone.Sees("@softphone_text \"Disconnected\"", "tap MainMenuButton");

                // Settings is reopened from the menu that is still open after the Disconnected
                // check.
                phone.Sees("activate the softphone", "tap menuSettings", "tap settings_change_softphone_active");
                phone.Sees("\"On\" \"Softphone\"", "dialog Yes");
                pbx.Eventually(PushRegistered);
                phone.Sees(Connected, "tap MainMenuButton");
            }
        }

        [Fact]
        public void DiallingPlacesASipCallThatRingsIsAnsweredAndHungUp()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                LogInRegistered(phone);
                // Typing the number and tapping buttonGotoPhonebook places the call; the screen
                // text that shows Ringing is kept to check the name shown for the other side.
                string ringing = phone.Sees("@calls_popup_other_part_status \"Ringing\"", "type numberDisplay 0701234567", "tap buttonGotoPhonebook");
                Assert.Contains("@calls_popup_other_part_name \"0701234567\"", ringing);
                // Sees with no commands only waits, here for the other side to answer.
                Assert.Contains("[End call]", phone.Sees("@calls_popup_other_part_status \"In call\""));
                phone.Do("tap call_popup_hangup");
                phone.LosesSight("@call_layout");
                // Hanging up must also clear call notification 101.
                Assert.DoesNotContain("notification 101", phone.Do("screen"));
                lock (pbx.Server.Requests) Assert.DoesNotContain("soap:preload_call", pbx.Server.Requests);   // not the phone's own dialler
            }
        }

        [Fact]
        public void IncomingCallRingsAndIsAnsweredAndEndedFromTheNotification()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                LogInRegistered(phone);
                // Ringtone and vibration are host output lines, not screen text, so Printed waits
                // for them.
                Printed(phone, new[] { "- ringtone plays", "- vibrate" }, "sip-call 0701234567");
                string ringing = phone.Sees("@call_popup_answer");
                Assert.Contains("notification 101: Incoming call -  [Answer] [Hang up]", ringing);

                // Answering from the notification must stop the ringtone and switch notification
                // 101 to In call.
                Printed(phone, new[] { "- ringtone stops" }, "notify Answer");
                phone.Sees("notification 101: In call -  [End call]");
                phone.Sees("@calls_popup_other_part_status \"In call\"");

                phone.Do("notify End call");
                phone.LosesSight("@call_layout");
                Assert.DoesNotContain("notification 101", phone.Do("screen"));
            }
        }

        [Fact]
        public void AnsweredCallHasDialpadSpeakerMuteAndHold()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                LogInRegistered(phone);
                phone.Sees("@call_popup_answer", "sip-call 0701234567");
                phone.Sees("@calls_popup_other_part_status \"In call\"", "tap call_popup_answer");

                // Each control is checked by the screen state it produces: the keypad digit, the
                // speaker and mic images, then the status.
                phone.Sees("@textview_keypad_display \"5\"", "tap call_popup_dialpad", "tap btn_005");
                phone.Sees("@call_popup_output image=callscreen_speaker_on", "tap call_popup_output");
                phone.Sees("@call_popup_mic image=callscreen_mic_muted", "tap call_popup_mic");
                // Pausing once holds the call and updates both the status and the notification;
                // pausing again resumes it.
                Assert.Contains("notification 101: On hold", phone.Sees("@calls_popup_other_part_status \"On hold\"", "tap call_popup_pause"));
                phone.Sees("@calls_popup_other_part_status \"In call\"", "tap call_popup_pause");

                phone.Do("tap call_popup_hangup");
                phone.LosesSight("@call_layout");
            }
        }

        [Fact]
        public void SoftphoneCallIsTransferredThroughTransferMode()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                // the PBX's call that rings the softphone carries the SIP call's NS_id
                lock (pbx.Server.Sync)
                    ((JArray)pbx.Server.Data["calls"]).Add(new JObject
                    {
                        ["id"] = "call-sip1", ["caller"] = "0701234567", ["number"] = "0701234567", ["name"] = "", ["other"] = "Alice Andersson",
                        ["other_number"] = "201", ["status"] = "Ringing", ["mehold"] = false, ["start_time"] = Wx3Server.PbxServer.Now,
                        ["queue"] = "", ["pqueue"] = false, ["webrtc_callid"] = "ns-77",
                    });
                // The call seeded under Sync above has webrtc_callid ns-77, which the incoming
                // peer's NS_id below points at.
                LogInRegistered(phone);
                phone.Sees("@call_popup_answer", "sip-call sip:0701234567@127.0.0.1;NS_id=ns-77");
                phone.Sees("@calls_popup_other_part_status \"In call\"", "tap call_popup_answer");

                // Transfer mode shows the number being transferred.
                phone.Sees("@transferExtensionLabel \"0701234567\"", "tap call_popup_transfer");
                // Picking the contact Erik Ek offers a transfer to extension 205.
                phone.Sees("Transfer to 205", "tap Erik Ek");
                phone.Do("dialog Blind transfer");
                // The blind transfer shows on the server as the seeded call's other_number
                // becoming 205.
                pbx.Eventually(data => data["calls"].Any(c => (string)c["id"] == "call-sip1" && (string)c["other_number"] == "205"));
            }
        }

        [Fact]
        public void UnansweredCallLeavesAMissedCallNotificationThatOpensTheCallLog()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                LogInRegistered(phone);
                phone.Sees("@call_popup_answer", "sip-call 0701234567");
                // Hanging up while it rings leaves a missed-call notification under its own key,
                // 102, apart from the call's 101.
                phone.Sees("notification missed_call/102: Missed call", "tap call_popup_hangup");
                // Tapping that notification opens the call log and removes it.
                phone.Sees("@titleBar \"Call log\"", "notify Missed call");
                Assert.DoesNotContain("Missed call", phone.Do("screen"));
            }
        }

        [Fact]
        public void PushWakeUpRegistersAndGoesBackToTheBackgroundWithoutACall()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                LogInRegistered(phone);
                // Going back puts the main activity in the background before the push arrives.
                phone.Sees("activity Main (in the background)", "back");

                // The push with action register must show SOFTPHONE_REGISTER in the device output.
                Assert.Contains("SOFTPHONE_REGISTER", phone.Do("push action=register"));
                // The push brings the app forward, so the menu shows Connected without the
                // background marker.
                Assert.DoesNotContain("(in the background)", phone.Sees(Connected, "tap MainMenuButton"));
                phone.Sees("activity Main (in the background)");   // after 10 s
            }
        }

        // ------------------------------------------------------------ microphone: the app's code on the stand-in library, in-process

        [DllImport("baresip")] static extern int standin_incoming_call(string peer);
        [DllImport("baresip")] static extern long standin_amic_bytes();
        [DllImport("libdl.so.2")] static extern IntPtr dlopen(string file, int mode);

        // xunit runs shadow copies of the assemblies, away from the library: load it from the output folder first
        // (DllImport("baresip") then finds it by its soname)
        static readonly IntPtr library = dlopen(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libbaresip.so"), 2 | 0x100);

        /// <summary>
        /// Polls up to 100 times at 100 ms, about 10 s, then asserts the condition once more so a
        /// late success still passes.
        /// </summary>
        static void Until(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        [Fact]
        public void MicrophoneHandsRecordedSamplesToTheAnsweredCall()
        {
            // Fails early if the library could not be loaded from the output folder.
            Assert.NotEqual(IntPtr.Zero, library);
            // Registers the same 201mobile account at the local address, then waits until
            // Registered reports true.
            Baresip.UAAlloc("<sip:201mobile@127.0.0.1:5060;transport=tcp>;auth_user=201mobile;auth_pass=sipsecret");
            Baresip.Register();
            Until(Baresip.Registered);
            Assert.Equal(0, standin_incoming_call("0701234567"));
            Assert.Equal(-1, Baresip.GetAmicSamplerate());   // ringing: no audio source yet
            Baresip.Answer();
            // Answering gives the call an audio source with a positive sample rate.
            Until(() => Baresip.GetAmicSamplerate() > 0);

            // The byte count is taken before starting, so only bytes delivered after
            // AndroidMicrophone.Start count.
            long before = standin_amic_bytes();
            AndroidMicrophone.Start();
            try
            {
                // 8000 samples/s × 0.02 s = 160 samples × 2 bytes = 320 bytes per frame, so five
                // frames need 1600 more bytes.
                Until(() => standin_amic_bytes() >= before + 5 * 320);   // 20 ms frames of 8 kHz 16-bit mono
            }
            finally
            {
                // Stopped and hung up in finally so a timeout leaves no running microphone or open
                // call behind.
                AndroidMicrophone.Stop();
                Baresip.Hangup();
            }
        }

        // ------------------------------------------------------------ rules the jobs rest on

        static SoftphoneDevice Device(string secret = "sipsecret", string description = "Alice softphone", string rtpEncryption = "no") =>
            new SoftphoneDevice(System.Json.JsonValue.Parse(new JObject
            {
                ["realm"] = "pbx", ["bindport"] = "5060", ["tlsbindport"] = "5061", ["websocket_port"] = "8088", ["websocketsecure_port"] = "8089",
                ["name"] = "201mobile", ["secret"] = secret, ["description"] = description, ["dialto_disabled"] = "no", ["has_video"] = "0",
                ["has_intercom"] = "0", ["is_ns"] = "no", ["rtp_encryption"] = rtpEncryption,
            }.ToString()));

        [Fact]
        public void AccountNeedsReloadOnlyWhenTheSipAccountChanges()
        {
            ProgramManager.WsUrl = "http://127.0.0.1:8090" + ProgramManager.UrlLocation;
            var handler = new MySoftphoneHandler(null);
            // Each pair differs only in the field passed to Device; a changed description alone
            // does not force a reload, a changed secret does.
            Assert.False(handler.AccountNeedsReload(Device(), Device()));
            Assert.False(handler.AccountNeedsReload(Device(), Device(description: "Renamed")));
            Assert.True(handler.AccountNeedsReload(Device(), Device(secret: "changed")));
            Assert.True(handler.AccountNeedsReload(Device(), Device(rtpEncryption: "yes")));   // TLS port and media encryption
        }

        [Fact]
        public void SoftphoneCallStateFollowsAnswerHoldAndEnd()
        {
            var call = new SoftphoneCall { counterThread = new System.Timers.Timer(1000) };
            call.Paused = true;
            Assert.Equal(SoftphoneCallState.Ringing, call.GetState());   // held before answering: still ringing
            call.Paused = false;
            call.SetAnswered();
            Assert.Equal(SoftphoneCallState.Connected, call.GetState());
            call.Paused = true;
            Assert.Equal(SoftphoneCallState.Paused, call.GetState());
            // Ending gives Terminated even with the Paused flag still set.
            call.SetEnded();
            Assert.Equal(SoftphoneCallState.Terminated, call.GetState());
            // UpdateCurrentCall makes the call in the highest state the current one
            Assert.True((int)SoftphoneCallState.Connected > (int)SoftphoneCallState.Paused && (int)SoftphoneCallState.Paused > (int)SoftphoneCallState.Ringing);
        }

        [Fact]
        public void SipPeerGivesNumberDisplayNameAndThePbxCallId()
        {
            var call = new BaresipCall();
            // The user part of the peer URI gives the number; the NS_id and dn parameters give the
            // PBX call id and the display name.
            call.ParseOtherPart("sip:0701234567@127.0.0.1:5060;NS_id=ns-77;dn=Eve External");
            Assert.Equal("0701234567", call.OtherPartNumber);
            Assert.Equal("ns-77", call.NSId);   // what a transfer finds the PBX's call by (webrtc_callid)
            Assert.Equal("Eve External", call.DisplayName);
        }
    }
}
