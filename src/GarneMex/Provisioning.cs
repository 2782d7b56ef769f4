/*
 * Signs a user in and then fetches service settings through a chain of HTTP requests.
 * ValidateUsername checks the typed login and either asks for a password or hands off to a
 * Microsoft SSO handler. Start and ContinueSSO turn a login name, password or id token into an
 * extension and ident, and both end in Continue. Continue, ProvisioningStep2 and ProvisioningStep3
 * run asynchronously: each callback builds the next URL from a MAProvisioning XML element and
 * starts the next request, and step 3 stores the results on ProgramManager. Progress is reported
 * through Pstatus, Prequestpass and Pdone, which set CurrentStatus and raise the matching event.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace GarneMex
{
    public class Provisioning
    {
        /// <summary>
        /// Set to true by Continue and back to false as the last step of Pdone, so ProvisioningDone
        /// handlers still see it as true.
        /// </summary>
        public bool Running = false;

        /// <summary>
        /// Start first sets this to the raw username, ValidateUsername overwrites it with the
        /// looked-up extension, and Continue sets it to the value actually used; ContinueSSO and
        /// the SendCredentials branches read it.
        /// </summary>
        public string Extension;
        /// <summary>
        /// Holds whatever Continue received: the typed password, or an ident obtained from
        /// login.php or login_sso.php; step 3 copies it into ProgramManager.Password.
        /// </summary>
        public string Password;
        /// <summary>
        /// These three are filled at the start of Continue from ProgramManager.MainHandler and read
        /// later by the callbacks when a Send flag is "true".
        /// </summary>
        private string DeviceID;
        private string AppVersion;
        private string DeviceType;

        /// <summary>
        /// Holds "", the last Pstatus message, "request_pass", "do_microsoft_sso" or "done",
        /// depending on which step ran last.
        /// </summary>
        public string CurrentStatus = "";

        /// <summary>
        /// Raised by Pdone with the result message; after a successful step 3 every handler is
        /// removed from it.
        /// </summary>
        public event ProvisioningHandler ProvisioningDone;
        public event ProvisioningHandler ProvisioningRequestPass;
        public event ProvisioningHandler ProvisioningStatus;

        /// <summary>
        /// Steps 2 and 3 reassign this field, while Continue uses a local variable of the same
        /// name, so the field only ever holds a step 2 or step 3 request.
        /// </summary>
        public HttpWebRequest httpReq;

        /// <summary>
        /// Synchronous GET to the lookup endpoint with the username in the query string; the JSON
        /// body is mapped onto GetInfoResponse. Any exception returns null, which every caller
        /// treats the same as a status other than "FOUND".
        /// </summary>
        private GetInfoResponse GetUserProsysInfo(string domainusername)
        {
            try
            {
                string url = "https://mobileapp.example/ma/get_info_by_username.php?username=" + domainusername + "&returntype=true";
                WebRequest request = HttpWebRequest.Create(new Uri(url));
                WebResponse response = request.GetResponse();
                System.IO.Stream data = response.GetResponseStream();
                GetInfoResponse obj = Deserialize<GetInfoResponse>(data);

                return obj;
            }
            catch (Exception e)
            {
                return null;
            }
        }

        public void ValidateUsername(string username, SSOHandler ssoHandler)
        {
            // The name counts as an address only if '@' is not its first character and it has at
            // least three characters: "a@b" passes, while "a@" (length 2) and "@ab" (index 0) fall
            // through to the numeric test and end as invalid_username.
            if (username.IndexOf('@') > 0 && username.Length > 2)
            {
                Pstatus("validating_username");

                var responses = GetUserProsysInfo(username);
                if (responses != null && responses.status == "FOUND")
                {
                    Extension = responses.extension;
                    // Microsoft SSO starts only when a handler was passed in and the type is
                    // "MICROSOFT"; any other found account, including type "STANDARD", goes on to
                    // the password request.
                    if (ssoHandler != null && responses.type == "MICROSOFT")
                    {
                        CurrentStatus = "do_microsoft_sso";
                        ssoHandler.DoMicrosoftSSO(this, responses.url, username);
                    }
                    else
                    {
                        Prequestpass("");
                    }
                }
                else
                {
                    Pdone("invalid_username", false);
                }
            }
            else
            {
                int numberTest;
                // Accepts anything int.TryParse parses, such as "1234"; a digit string too long
                // for an int, such as "12345678901", fails and is reported as invalid_username.
                if (int.TryParse(username, out numberTest))
                {
                    Prequestpass("");
                }
                else
                {
                    Pdone("invalid_username", false);
                }
            }
        }

        /// <summary>
        /// Unlike ValidateUsername, this treats any name containing '@' as an address, even with
        /// '@' first. Only accounts of type "STANDARD" continue: the typed password is exchanged
        /// for an ident, and Continue then receives the looked-up extension and that ident. Names
        /// without '@' go straight to Continue with the password unchanged.
        /// </summary>
        public void Start(string username, string password)
        {
            Extension = username;
            if (username.IndexOf('@') != -1)
            {
                GetInfoResponse responses = GetUserProsysInfo(username);
                if (responses != null && responses.status == "FOUND" && responses.type == "STANDARD")
                {
                    var loginInfo = GetIdentFromUserName(responses, password);
                    if (loginInfo.Success)
                    {
                        Continue(loginInfo.Extension, loginInfo.Ident);
                    }
                    else
                    {
                        Pdone("Error", false);
                    }
                }
                else
                {
                    Pdone("Error", false);
                }
            }
            else
            {
                Continue(username, password);
            }
        }

        public void ContinueSSO(String idToken, String serverUrl)
        {
            // Turns base64url into standard base64, then keeps the middle dot-separated segment,
            // which is the JWT payload; a token without dots is decoded whole.
            String v = idToken.Replace("-", "+");
            v = v.Replace("_", "/");
            if (v.Contains("."))
            {
                string[] spliddat = v.Split(".");
                v = spliddat[1];
            }
            // Pads to a multiple of four: a 10-character segment has mod4 2 and gets "==", and a
            // 9-character one gets "===".
            int mod4 = v.Length % 4;
            if (mod4 > 0)
            {
                for (int i = 0; i < (4 - mod4); i++)
                {
                    v += "=";
                }
            }
            // Convert.FromBase64String throws FormatException on input that is not valid base64,
            // and this call is outside the try below, so such a token throws to the caller instead
            // of reporting SSO Error.
            string d = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(v));

            if (d.Contains("nonce"))
            {
                // The pattern matches the whole payload line, and Replace with count 1 swaps it
                // for the captured group. For {"aud":"x","nonce":"abc"} the result is just abc.
                Regex reNonce = new Regex(@".*,?""nonce"":""([^""]+)"".*");
                String nonce = reNonce.Replace(d, "$1", 1);

                try
                {
                    // serverUrl is the lookup response's url that was passed to the SSO handler.
                    // The request sends the nonce as a cookie and the raw id token as a form
                    // field.
                    WebRequest webGetToken = WebRequest.Create(new Uri("https://" + serverUrl + "/login_sso.php"));
                    webGetToken.Method = "POST";

                    WebHeaderCollection webHeaderCollection = new WebHeaderCollection();
                    webHeaderCollection.Add("get-ident", "");
                    webHeaderCollection.Add("Cookie", "nonce=" + nonce);
                    webGetToken.Headers = webHeaderCollection;

                    String sPostData = String.Format("id_token={0}", idToken);
                    byte[] bPostData = System.Text.Encoding.UTF8.GetBytes(sPostData);
                    webGetToken.ContentType = "application/x-www-form-urlencoded";
                    webGetToken.ContentLength = bPostData.Length;
                    var requestStream = webGetToken.GetRequestStream();
                    requestStream.Write(bPostData, 0, bPostData.Length);
                    requestStream.Close();
                    WebResponse webGetTokenResponse = webGetToken.GetResponse();
                    StreamReader sr = new StreamReader(webGetTokenResponse.GetResponseStream(), System.Text.Encoding.UTF8);
                    String responseStr = sr.ReadToEnd();

                    // The ident is the first run of eight word characters, a hyphen, and eight
                    // more word characters in the response body, for example ab12cd34-ef56ab78.
                    Regex strRegex = new Regex(@"\w{8}-\w{8}");
                    var match = strRegex.Match(responseStr);
                    if (match.Success)
                    {
                        var ident = match.Groups[0].Value;
                        if (!String.IsNullOrEmpty(ident))
                        {
                            // Uses the Extension that ValidateUsername stored from the lookup, so
                            // ValidateUsername must have run on this same instance before the SSO
                            // callback reaches here.
                            Continue(Extension, ident);
                            // Returning here skips the SSO Error report below; without a match,
                            // control falls through to it.
                            return;
                        }
                    }
                    Pdone("SSO Error", false);
                }
                catch (Exception ex)
                {
                    Pdone("SSO Error", false);
                }
            }
            else
            {
                Pdone("SSO Error", false);
            }
        }

        /// <summary>
        /// Stores the credentials, marks the run as started and reads the device details, then
        /// starts step 1 and returns at once. The results arrive later, on the response callback's
        /// thread, through the provisioning events.
        /// </summary>
        public void Continue(string extension, string password)
        {
            
            Extension = extension;
            Password = password;
            Running = true;

            DeviceID = ProgramManager.MainHandler.GetDeviceID();
            AppVersion = ProgramManager.MainHandler.GetAppVersion();
            DeviceType = ProgramManager.MainHandler.GetDeviceType();

            string url = "http://mobileapp.example/prov/ma_provisioning.cfg";

            HttpWebRequest httpReq = (HttpWebRequest)HttpWebRequest.Create(new Uri(url));
            // Each step's request uses a timeout of 30000 ms, which is 30 seconds.
            httpReq.Timeout = 30000;
            Console.WriteLine("Step 1");
            httpReq.BeginGetResponse(new AsyncCallback((IAsyncResult ar) =>
            {
                try
                {
                    // The request is recovered from AsyncState because it is passed as the state
                    // argument of BeginGetResponse.
                    HttpWebRequest hwrequest = (HttpWebRequest)ar.AsyncState;
                    using (HttpWebResponse response = (HttpWebResponse)hwrequest.EndGetResponse(ar))
                    {
                        Console.WriteLine("Step 1.5");
                        if (response.StatusCode != HttpStatusCode.OK)
                            Console.Out.WriteLine("Error fetching data. Server returned status code: {0}", response.StatusCode);
                        Console.WriteLine(response.ContentType);
                        var responseStream = response.GetResponseStream();
                        XmlDocument doc = new XmlDocument();
                        // With no resolver set, loading the document does not fetch any external
                        // resource it refers to.
                        doc.XmlResolver = null;

                        doc.Load(responseStream);
                        XmlNodeList nodes = doc.GetElementsByTagName("MAProvisioning");
                        string newRedirectUrl = "";
                        // Each MAProvisioning element overwrites newRedirectUrl, so only the last
                        // one counts. With none, the URL stays "", and new Uri("") in
                        // ProvisioningStep2 throws inside this try, which ends as "Unknown
                        // application Error (1)". A missing child element makes node[...] null and
                        // ends the same way.
                        foreach (XmlNode node in nodes)
                        {
                            newRedirectUrl = node["RedirectURL"].InnerText;
                            if (node["SendCredentials"].InnerText == "true")
                            {
                                newRedirectUrl += (node["RedirectURL"].InnerText.Contains("?") ? "&" : "?") + "username=" + Uri.EscapeDataString(Extension) + "&password=" + Uri.EscapeDataString(Password);
                            }

                            if (node["SendUID"].InnerText == "true")
                            {
                                newRedirectUrl += "&uid=" + DeviceID;
                            }

                            if (node["SendVersion"].InnerText == "true")
                            {
                                newRedirectUrl += "&version=" + AppVersion;
                            }

                            if (node["SendDeviceType"].InnerText == "true")
                            {
                                newRedirectUrl += "&device=" + DeviceType;
                            }
                        }
                        // Step 2 is started from inside this callback's try, so an exception
                        // thrown while creating its request is reported as a step 1 error.
                        ProvisioningStep2(newRedirectUrl);
                    }
                }
                catch (WebException ex)
                {
                    ProgramManager.ReportException("provision step 1", ex, true);
                    Pdone("Connection Error (1)", false);
                }
                catch (Exception e)
                {
                    ProgramManager.ReportException("provision step 1", e, true);
                    Pdone("Unknown application Error (1)",false);
                }
            }), httpReq);
        }
        
        /// <summary>
        /// Fetches the URL that step 1 built. A reply with Error elements ends provisioning;
        /// otherwise the last MAProvisioning element supplies the next URL plus the HttpUsername
        /// and HttpPassword that step 3 uses as Basic credentials. Unlike step 1, no uid parameter
        /// is added here.
        /// </summary>
        private void ProvisioningStep2(string url)
        {
            httpReq = (HttpWebRequest)HttpWebRequest.Create(new Uri(url));
            httpReq.Timeout = 30000;
            Console.WriteLine("Step 2");
            Console.WriteLine(new Uri(url).GetLeftPart(UriPartial.Path));
            httpReq.BeginGetResponse(new AsyncCallback((IAsyncResult ar) =>
            {
                try
                {
                    HttpWebRequest hwrequest = (HttpWebRequest)ar.AsyncState;
                    using (HttpWebResponse response = (HttpWebResponse)hwrequest.EndGetResponse(ar))
                    {
                        if (response.StatusCode != HttpStatusCode.OK)
                            Console.Out.WriteLine("Error fetching data. Server returned status code: {0}", response.StatusCode);
                        Console.WriteLine(response.ContentType);
                        var responseStream = response.GetResponseStream();
                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;
                        doc.Load(responseStream);
                        
                        // Pdone runs once for each Error element, so a reply with two errors
                        // raises ProvisioningDone twice, and step 3 is not started.
                        if (doc.GetElementsByTagName("Error").Count > 0)
                        {
                            foreach (XmlNode errorNode in doc.GetElementsByTagName("Error"))
                            {
                                Console.WriteLine("eeh step 2 error!");
                                Console.WriteLine(errorNode.InnerText);
                                Pdone(errorNode.InnerText, false);
                            }
                        }
                        else
                        {
                            XmlNodeList nodes = doc.GetElementsByTagName("MAProvisioning");
                            string newRedirectUrl = "";
                            string username = "";
                            string password = "";
                            // As in step 1, the last MAProvisioning element wins, and a missing
                            // child element causes a NullReferenceException reported as "Unknown
                            // application Error (2)".
                            foreach (XmlNode node in nodes)
                            {
                                newRedirectUrl = node["RedirectURL"].InnerText;
                                username = node["HttpUsername"].InnerText;
                                password = node["HttpPassword"].InnerText;

                                if (node["SendCredentials"].InnerText == "true")
                                {
                                    newRedirectUrl += (node["RedirectURL"].InnerText.Contains("?") ? "&" : "?") + "username=" + Uri.EscapeDataString(Extension) + "&password=" + Uri.EscapeDataString(Password);
                                }

                                if (node["SendVersion"].InnerText == "true")
                                {
                                    newRedirectUrl += "&version=" + AppVersion;
                                }

                                if (node["SendDeviceType"].InnerText == "true")
                                {
                                    newRedirectUrl += "&device=" + DeviceType;
                                }

                            }
                            ProvisioningStep3(newRedirectUrl, username, password);
                        }
                    }
                }
                catch (WebException ex)
                {
                    ProgramManager.ReportException("provision step 2", ex, true);
                    Pdone("Connection Error (2)",false);
                }
                catch (Exception e)
                {
                    ProgramManager.ReportException("provision step 2", e, true);
                    Pdone("Unknown application Error (2)", false);
                }
            }), httpReq);
        }

        /// <summary>
        /// Stores the message and raises ProvisioningStatus only when a handler is attached.
        /// </summary>
        private void Pstatus(string message)
        {
            CurrentStatus = message;
            if (ProvisioningStatus != null)
            {
                ProvisioningStatus(message);
            }
        }

        /// <summary>
        /// CurrentStatus is always "request_pass" here; the message goes only to the handlers, and
        /// the callers in this class pass "".
        /// </summary>
        private void Prequestpass(string message)
        {
            CurrentStatus = "request_pass";
            if (ProvisioningRequestPass != null)
            {
                ProvisioningRequestPass(message);
            }
        }

        /// <summary>
        /// The order matters for handlers: CurrentStatus and ProgramManager.Provisioned are already
        /// updated when ProvisioningDone fires, but Running is cleared only afterwards.
        /// </summary>
        private void Pdone(string message, bool passed)
        {
            CurrentStatus = "done";
            ProgramManager.Provisioned = passed;
            if (ProvisioningDone != null)
            {
                ProvisioningDone(message);
            }
            Running = false;
        }

        /// <summary>
        /// The credentials are registered in a CredentialCache for this exact URL with the Basic
        /// scheme, so they are only offered for requests under that URI prefix. A successful reply
        /// provides the web service base URL and HTTP login, which are saved through
        /// ProgramManager.
        /// </summary>
        private void ProvisioningStep3(string url, string credName, string credPass)
        {
            Console.WriteLine("Woho step 3!");
            Console.WriteLine("url:" + new Uri(url).GetLeftPart(UriPartial.Path) + " credName:" + credName);
            httpReq = (HttpWebRequest)HttpWebRequest.Create(new Uri(url));
            httpReq.Timeout = 30000;
            NetworkCredential networkCredential = new NetworkCredential(credName, credPass);
            CredentialCache myCredenialCache = new CredentialCache();
            myCredenialCache.Add(new Uri(url), "Basic", networkCredential);
            httpReq.Credentials = myCredenialCache;
            Console.WriteLine("Net credentials set");
            httpReq.BeginGetResponse(new AsyncCallback((IAsyncResult ar) =>
            {
                try {
                    HttpWebRequest hwrequest = (HttpWebRequest)ar.AsyncState;
                    using (HttpWebResponse response = (HttpWebResponse)hwrequest.EndGetResponse(ar))
                    {
                        Console.WriteLine("Net response");
                        if (response.StatusCode != HttpStatusCode.OK)
                            Console.Out.WriteLine("Error fetching data. Server returned status code: {0}", response.StatusCode);
                        Console.WriteLine(response.ContentType);

                        var responseStream = response.GetResponseStream();
                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;
                        doc.Load(responseStream);

                        if (doc.GetElementsByTagName("Error").Count > 0)
                        {
                            foreach (XmlNode errorNode in doc.GetElementsByTagName("Error"))
                            {
                                Console.WriteLine("eeh step 3 error!");
                                Console.WriteLine(errorNode.InnerText);
                                Pdone(errorNode.InnerText, false);
                            }
                        }
                        else
                        {
                            XmlNodeList nodes = doc.GetElementsByTagName("MAProvisioning");
                            bool extChanged = false;
                            bool urlChanged = false;
                            foreach (XmlNode node in nodes)
                            {
                                // This counts as a change only when a URL was already stored; on
                                // first provisioning WsUrl is empty, so urlChanged stays false.
                                if (!string.IsNullOrEmpty(ProgramManager.WsUrl) && ProgramManager.WsUrl != node["WebServiceBaseURL"].InnerText + ProgramManager.UrlLocation)
                                {
                                    urlChanged = true;
                                }

                                ProgramManager.WsUrl = node["WebServiceBaseURL"].InnerText + ProgramManager.UrlLocation;
                                ProgramManager.HttpUsername = node["HttpUsername"].InnerText;

                                Console.WriteLine("url:" + node["WebServiceBaseURL"].InnerText + " Username:" + node["HttpUsername"].InnerText);
                                // The extension is the text after the first 'm' in HttpUsername:
                                // "xm123" splits into "x" and "123". A username without 'm' makes
                                // index 1 throw, which is reported as "Unknown application Error
                                // (3)".
                                String[] usernameNumbers = node["HttpUsername"].InnerText.Split('m');
                                if (!string.IsNullOrEmpty(ProgramManager.Extension) && ProgramManager.Extension != usernameNumbers[1])
                                {
                                    extChanged = true;
                                }
                                ProgramManager.Extension = usernameNumbers[1];
                                ProgramManager.HttpPassword = node["HttpPassword"].InnerText;
                            }
                            // These come from this instance's fields, so for address and SSO
                            // logins the stored password is the ident, not the typed password.
                            ProgramManager.LoginExtension = Extension;
                            ProgramManager.Password = Password;

                            // Runs after every ProgramManager field above is set, so all of them
                            // are saved together.
                            ProgramManager.SaveAuthentication();

                            if (extChanged || urlChanged)
                            {
                                // A changed extension or URL is still a pass (true); only the
                                // message tells listeners that stored data may be stale.
                                Pdone("extension_changed", true);
                            }
                            else
                            {
                                Pdone("success", true);
                            }

                            // Only the success path removes the handlers; every error path leaves
                            // them attached, so a retry on the same instance still notifies them.
                            if (ProvisioningDone != null)
                            {
                                foreach (ProvisioningHandler t in ProvisioningDone.GetInvocationList())
                                {
                                    ProvisioningDone -= t as ProvisioningHandler;
                                }
                            }
                        }
                    }
                }
                catch (WebException ex)
                {
                    ProgramManager.ReportException("provision step 3", ex, true);
                    Pdone("Connection Error (3)", false);
                }
                catch (Exception e)
                {
                    ProgramManager.ReportException("provision step 3", e, true);
                    Pdone("Unknown application Error (3)", false);
                }
            }), httpReq);

        }

        /// <summary>
        /// Only reports a failed result with the given reason; it does not cancel a request already
        /// in flight, whose callback can still call Pdone later.
        /// </summary>
        public void Abort(string reason)
        {
            Pdone(reason, false);
        }

        /// <summary>
        /// Posts the looked-up extension and the typed password to login.php on the account's
        /// server and takes the first eight-hyphen-eight token in the reply as the ident. It never
        /// returns null: a missing token or any exception gives a failed LoginInfo with empty
        /// strings.
        /// </summary>
        private LoginInfo GetIdentFromUserName(GetInfoResponse responseData, String password)
        {
            try
            {
                String extension = responseData.extension;
                String url = responseData.url;

                WebRequest getIdentReq;
                getIdentReq = WebRequest.Create(new Uri("https://" + url + "/login.php"));
                getIdentReq.Method = "POST";
                // The get_ident value is sent wrapped in literal double quotes. For extension
                // "100" and password "p&w" the body is
                // get_ident="true"&username=100&password=p%26w.
                String sPostData = String.Format("get_ident=\"{0}\"&username={1}&password={2}", "true", Uri.EscapeDataString(extension), Uri.EscapeDataString(password));
                byte[] bPostData = System.Text.Encoding.UTF8.GetBytes(sPostData);
                getIdentReq.ContentType = "application/x-www-form-urlencoded";
                getIdentReq.ContentLength = bPostData.Length;

                var requestStream = getIdentReq.GetRequestStream();
                requestStream.Write(bPostData, 0, bPostData.Length);
                requestStream.Close();

                WebResponse webGetIdentResponse = getIdentReq.GetResponse();
                StreamReader sr = new StreamReader(webGetIdentResponse.GetResponseStream(), System.Text.Encoding.UTF8);
                String responseStr = sr.ReadToEnd();

                Regex strRegex = new Regex(@"\w{8}-\w{8}");
                var match = strRegex.Match(responseStr);
                if (match.Success)
                {
                    var ident = match.Groups[0].Value;
                    if (!String.IsNullOrEmpty(ident))
                    {
                        return new LoginInfo(true, extension, ident);
                    }
                }

                return new LoginInfo(false, "", "");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return new LoginInfo(false, "", "");
            }
        }

        /// <summary>
        /// Reads the whole JSON body into T using a default JsonSerializer; disposing the
        /// StreamReader also closes the response stream that was passed in.
        /// </summary>
        private static T Deserialize<T>(System.IO.Stream s)
         {
            using (var reader = new System.IO.StreamReader(s))
            using (var jsonReader = new JsonTextReader(reader))
            {
                var serializer = new JsonSerializer();
                return serializer.Deserialize<T>(jsonReader);
            }
        }

    }

    /// <summary>
    /// JSON shape of the username lookup. Callers compare status with "FOUND" and type with
    /// "MICROSOFT" or "STANDARD"; extension and url feed the later login requests.
    /// </summary>
    class GetInfoResponse
    {
        public string extension { get; set; }
        public string url { get; set; }
        public string status { get; set; }
        public string type { get; set; }
    }

    /// <summary>
    /// Result of GetIdentFromUserName; Extension and Ident are non-empty only when Success is true.
    /// </summary>
    class LoginInfo
    {
        public Boolean Success { get; set; }
        public String Extension { get; set; }
        public String Ident { get; set; }
        public String Status { get; set; }

        public LoginInfo(Boolean success, String extension = "", String ident ="")
        {
            this.Success = success;
            this.Extension = extension;
            this.Ident = ident;
        }
    }
}
