/*
 * End-to-end login tests that run the app (Phone) against a local PBX web server (Pbx) that
 * records each request it serves. Phone.Sees takes the text to wait for plus UI commands and
 * returns the screen text it ends on. The tests check both that screen text and the server's
 * request log, which Requests copies under a lock. Each test gets a fresh server and app. Some
 * tests close the app and start a new one on the same DataDir, so the next start reads the
 * authentication.xml the first one saved.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Wx3Server;
using Xunit;

namespace PeldaTro.Tests
{
    public class LoginTests
    {
        // Logs in once the login screen is up (Phone.LogIn types at once, before a slow start has shown it).
        static string LogIn(Phone phone, string user = "201", string password = "s3cret")
        {
            phone.Sees("@txtUsername", "screen");
            phone.LogIn(user, password);
            return phone.Sees("@numberDisplay", "screen");
        }

        // Waits (up to 30 s) until the stand-in has served a request that starts with the text.
        static void Served(Phone phone, Pbx pbx, string request)
        {
            // 60 waits of 500 ms give the 30 s limit. The final Assert reports the missing request
            // if time runs out.
            for (int i = 0; i < 60 && !Requests(pbx).Any(r => r.StartsWith(request)); i++) phone.Do("wait 500");
            Assert.Contains(Requests(pbx), r => r.StartsWith(request));
        }

        /// <summary>
        /// The list is copied under its own lock, so assertions read a snapshot while the server
        /// thread may still be appending.
        /// </summary>
        static string[] Requests(Pbx pbx) { lock (pbx.Server.Requests) return pbx.Server.Requests.ToArray(); }

        // The sign-in page of the identity provider that the SSO web view shows: its id token.
        static string IdTokenOnScreen(string screen) => Regex.Match(screen, "@ssoWebView url=\\S+ \"([^\"]+)\"").Groups[1].Value;

        [Fact]
        public void LogInWithExtensionProvisionsStartsTheSessionAndShowsThePagesTheRightsAllow()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                LogIn(phone, "203", "carolpw");
                // These calls come after the number display appears, so the test waits for each
                // one instead of reading the log at once.
                Served(phone, pbx, "soap:queue_to_events");      // the session is set up (rights applied)
                Served(phone, pbx, "soap:get_extension_info");
                Served(phone, pbx, "soap:subscribe");
                string[] r = Requests(pbx);
                // Provisioning goes from the cfg file, to step2 with the typed credentials in the
                // query, to step3, and then the SOAP session is created.
                Assert.Contains("GET /prov/ma_provisioning.cfg", r);
                Assert.Contains(r, x => x.StartsWith("GET /prov/step2.php?username=203&password=carolpw&"));
                Assert.Contains("GET /prov/step3.php", r);
                Assert.Contains("soap:create_session_version", r);
                string menu = phone.Sees("@menuContacts", "tap MainMenuButton");
                // 203's rights allow queues and chat only, so devices, callback and voicemail must
                // stay out of the menu.
                Assert.Contains("@menuQueues", menu);       // queues_member
                Assert.Contains("@menuMessages", menu);     // chat
                Assert.DoesNotContain("@menuDevices", menu);
                Assert.DoesNotContain("@menuCallback", menu);
                Assert.DoesNotContain("@menuVoicemail", menu);
                Assert.Contains("LoginExtension=\"203\"", File.ReadAllText(Path.Combine(phone.DataDir, "authentication.xml")));
            }
        }

        [Fact]
        public void LogInWithAddressGetsAnIdentFirst()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                LogIn(phone, "alice@example.com", "s3cret");
                string[] r = Requests(pbx);
                // An address is first looked up to find its extension, then POST /login.php gives
                // an ident.
                Assert.Contains("GET /ma/get_info_by_username.php?username=alice@example.com&returntype=true", r);
                Assert.Contains("POST /login.php", r);
                // Single() also checks that exactly one ident was handed out.
                string ident = pbx.Server.Idents.Single().Key;
                // Provisioning uses the extension (201) and sends the ident in place of the typed
                // password.
                Assert.Contains(r, x => x.StartsWith("GET /prov/step2.php?username=201&password=" + ident + "&"));
            }
        }

        [Fact]
        public void LoginErrorsShowTheirMessages()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                phone.Sees("@txtUsername", "screen");
                // Continue with an extension moves on to the password field before any credential
                // is checked.
                phone.Sees("@txtPassword", "type txtUsername 201", "tap btnContinue");
                phone.Sees("\"Wrong password\"", "type txtPassword nope", "tap btnLogin");
                phone.Sees("@txtPassword", "tap btnBack", "type txtUsername 299", "tap btnContinue");
                phone.Sees("\"Unknown extension 299\"", "type txtPassword nope", "tap btnLogin");
                // An unknown address is refused at Continue, before the password screen.
                phone.Sees("\"Invalid username\"", "tap btnBack", "type txtUsername nobody@example.com", "tap btnContinue");
                phone.Sees("@txtPassword", "type txtUsername alice@example.com", "tap btnContinue");
                // A known address whose login yields no ident ends in a plain "Error".
                phone.Sees("\"Error\"", "type txtPassword nope", "tap btnLogin");   // no ident for the address
                Assert.Contains("activity Authentication", phone.Do("screen"));
                // None of the failed attempts may start a session.
                Assert.DoesNotContain("soap:create_session_version", Requests(pbx));
            }
        }

        [Fact]
        public void SingleSignOnPostsTheIdTokenAndLogsInWithTheIdent()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                phone.Sees("@txtUsername", "screen");
                string token = IdTokenOnScreen(phone.Sees("@ssoWebView url=https://mobileapp.example/sso/authorize", "type txtUsername bob@example.com", "tap btnContinue"));
                Assert.NotEqual("", token);
                // The JavaScript bridge receives the token as if the sign-in page had sent it, and
                // the Main activity is awaited instead of the number display.
                phone.Sees("activity Main", "js jsTokenInterface.sendToken " + token);   // 202 has a call: his first page may be Transfer
                string[] r = Requests(pbx);
                Assert.Contains("POST /login.php", r);
                Assert.Contains("POST /login_sso.php", r);
                // The SSO login ends as extension 202 going through the usual provisioning.
                Assert.Contains(r, x => x.StartsWith("GET /prov/step2.php?username=202&"));
            }
        }

        [Fact]
        public void LogInWithAPasswordThatHoldsUrlCharacters()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                // The password is changed under the server's Sync lock to one holding & and +.
                // LogIn only returns once the number display appears, so the test passes only if
                // that password still gets the user through.
                lock (pbx.Server.Sync) pbx.Server.Data["users"].First(u => (string)u["extension"] == "203")["password"] = "a&b+c";
                LogIn(phone, "203", "a&b+c");
            }
        }

        [Fact]
        public void SingleSignOnRefusesATokenWithoutANonce()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                phone.Sees("@txtUsername", "screen");
                phone.Sees("@ssoWebView url=https://mobileapp.example/sso/authorize", "type txtUsername bob@example.com", "tap btnContinue");
                // The claims hold a username but no nonce, encoded as base64 with its padding
                // trimmed.
                string claims = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"preferred_username\":\"bob@example.com\"}")).TrimEnd('=');
                // The token's signature part is empty, and the app must show "SSO Error".
                phone.Sees("\"SSO Error\"", "js jsTokenInterface.sendToken eyJhbGciOiJub25lIn0." + claims + ".");
                // A token without a nonce is refused before it is ever posted to the server.
                Assert.DoesNotContain("POST /login_sso.php", Requests(pbx));
            }
        }

        [Fact]
        public void SingleSignOnRefusesATokenWithANonceTheServerDidNotIssue()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                phone.Sees("@txtUsername", "screen");
                phone.Sees("@ssoWebView url=https://mobileapp.example/sso/authorize", "type txtUsername bob@example.com", "tap btnContinue");
                // This token carries a nonce the server never issued. It is posted, the server
                // refuses it, and provisioning never starts.
                phone.Sees("\"SSO Error\"", "js jsTokenInterface.sendToken " + PbxServer.MakeIdToken("bob@example.com", "0123456789abcdef"));
                Assert.Contains("POST /login_sso.php", Requests(pbx));
                Assert.DoesNotContain(Requests(pbx), x => x.StartsWith("GET /prov/"));
            }
        }

        [Fact]
        public void StartWithStoredCredentialsSkipsTheLoginAndProvisionsInTheBackground()
        {
            using (var pbx = new Pbx())
            {
                string dataDir;
                // The first app logs in and is closed, leaving its stored credentials in dataDir.
                using (var phone = new Phone(pbx)) { dataDir = phone.DataDir; LogIn(phone); }
                // The log is cleared so the checks below see only requests from the second start.
                lock (pbx.Server.Requests) pbx.Server.Requests.Clear();
                using (var phone = new Phone(pbx, dataDir))
                {
                    string screen = phone.Sees("@numberDisplay", "screen");
                    Assert.DoesNotContain("@txtUsername", screen);
                    // The number display shows before provisioning ends, so step3 is awaited after
                    // the screen appears.
                    Served(phone, pbx, "GET /prov/step3.php");
                    Assert.Contains("soap:create_session_version", Requests(pbx));
                }
            }
        }

        [Fact]
        public void NewWebServiceAddressFromProvisioningResetsAndStartsASessionThere()
        {
            using (var pbx = new Pbx())
            using (var moved = new Pbx())
            {
                string dataDir;
                using (var phone = new Phone(pbx)) { dataDir = phone.DataDir; LogIn(phone); }
                // Provisioning from the second server gives its own web service address, which
                // differs from the stored one.
                using (var phone = new Phone(moved, dataDir))   // provisioning now answers the other stand-in's address
                {
                    Served(phone, moved, "soap:create_session_version");
                    phone.Sees("@numberDisplay", "screen");
                    // The new address is saved back to authentication.xml.
                    Assert.Contains("WsUrl=\"" + moved.Server.BaseUrl + "/api/ws/ws_sha1.php\"", File.ReadAllText(Path.Combine(dataDir, "authentication.xml")));
                }
            }
        }

        [Fact]
        public void ProvisioningErrorAtStartGoesBackToTheLoginScreen()
        {
            using (var pbx = new Pbx())
            {
                string dataDir;
                // Logging in with an address stores an ident instead of a password, and clearing
                // the idents below makes it stale.
                using (var phone = new Phone(pbx)) { dataDir = phone.DataDir; LogIn(phone, "alice@example.com", "s3cret"); }
                lock (pbx.Server.Sync) pbx.Server.Idents.Clear();   // the ident the app keeps is no longer valid
                using (var phone = new Phone(pbx, dataDir))
                    phone.Sees("@txtUsername", "screen");
            }
        }

        [Fact]
        public void LogoutRemovesThePushTokenAndTheCredentials()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                LogIn(phone);
                phone.Sees("@settings_logout", "tap MainMenuButton", "tap menuSettings");
                phone.Sees("[Yes]", "tap settings_logout");
                phone.Sees("@txtUsername", "dialog Yes");
                // On logout the push token is deleted on the server, and the stored extension and
                // password are blanked.
                Assert.Contains("soap:delete_device_push_token", Requests(pbx));
                var auth = XDocument.Load(Path.Combine(phone.DataDir, "authentication.xml")).Root;
                Assert.Equal("", (string)auth.Attribute("LoginExtension"));
                Assert.Equal("", (string)auth.Attribute("HttpPassword"));

                // a second login in the same running app completes its init: the messages page builds 203's conversation list
                LogIn(phone, "203", "carolpw");
                string s = phone.Sees("\"Alice Andersson\"", "tap MainMenuButton", "tap menuMessages");
                // The pattern needs a ConversationCell line under ListView and a ConversationView
                // line under that, each indented further.
                Assert.True(Regex.IsMatch(s, "ListView\n +ConversationCell\n +ConversationView \"Alice Andersson\""), "no list of 203's conversations");
            }
        }
    }
}
