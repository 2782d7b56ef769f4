/*
 * Holds one SIP account's credentials and formats them as a baresip account line, with TCP
 * transport and mandatory SRTP media encryption by default.
 */
namespace baresipdotnet
{
    // The SIP credentials of one baresip account
    public class SipAccount
    {
        public string sip_user;
        public string sip_authuser;
        public string sip_password;
        public string sip_domain;
        public string sip_domain_port;
        public string sip_domain_transport = "tcp";
        public string mediaenc = "srtp-mand";

        // baresip's account line: <sip:user@domain:port;transport=x>;auth_user=..;auth_pass=..[;mediaenc=..]
        public string GetAccountString()
        {
            string account = "<sip:" + sip_user + "@" + sip_domain + ":" + sip_domain_port + ";transport=" + sip_domain_transport + ">"
                + ";auth_user=" + sip_authuser + ";auth_pass=" + sip_password;
            // Setting mediaenc to null or empty leaves the parameter out, e.g. giving
            // <sip:u@d:5060;transport=tcp>;auth_user=a;auth_pass=p with nothing after it.
            if (!string.IsNullOrEmpty(mediaenc))
            {
                account += ";mediaenc=" + mediaenc;
            }
            return account;
        }

        public override string ToString()
        {
            // Returns the same line, password included.
            return GetAccountString();
        }
    }
}
