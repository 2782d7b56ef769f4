/*
 * Posts the public fields as a form to push_url with an action of register or unregister. Returns
 * true when the upload completes without throwing. The fields must be set before calling; any
 * failure is logged to the console and turned into false.
 */
using System;
using System.Collections.Specialized;
using System.Net;

namespace Wx3PushAPI
{
    // Registers the softphone's SIP account with the PBX's push gateway, so the PBX can wake the app for incoming calls
    public class Wx3PushHandler
    {
        public string token;
        public string platform;
        public string uuid;
        public string sip_user;
        public string sip_domain;
        public string sip_password;
        public string variant;
        public string push_url;

        public bool ActivatePush()
        {
            return Send("register");
        }

        public bool DeactivatePush()
        {
            return Send("unregister");
        }

        private bool Send(string action)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    // UploadValues sends the collection as a form-encoded POST; the response body
                    // is ignored.
                    client.UploadValues(push_url, new NameValueCollection
                    {
                        { "action", action }, { "token", token }, { "platform", platform }, { "uuid", uuid },
                        { "sip_user", sip_user }, { "sip_domain", sip_domain }, { "sip_password", sip_password }, { "variant", variant }
                    });
                }
                return true;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace.
                Console.WriteLine("Wx3PushHandler " + action + " failed: " + ex.Message);
                return false;
            }
        }
    }
}
