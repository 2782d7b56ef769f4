/*
 * Drives the app through Phone against a fake Pbx using scripted push commands. Background pushes
 * must become notifications whose tap opens their page. A caller-info push must show an overlay
 * only while it is fresh and its number is ringing.
 */
using Xunit;

namespace PeldaTro.Tests
{
    public class PushTests
    {
        /// <summary>
        /// A caller-info push for the number that later rings. Its transferedFrom is empty, and the
        /// tests expect that view to show queueName instead. They also expect the PBX name without
        /// its parenthesized part.
        /// </summary>
        const string CallerInfo = "push c-alert-type=display_caller_name c-alert-otherpart=0701234567 c-alert-callid=c1 c-alert-data={\"name\":\"Eve External\",\"pbx\":\"Acme AB (main)\",\"queueName\":\"Support queue\",\"transferedFrom\":\"\"}";

        [Fact]
        public void PushesInTheBackgroundPostNotificationsThatOpenTheirPage()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                Assert.Contains("notification 100", phone.LogIn());   // LocalService's persistent notification
                // "back" leaves the app before the two pushes, so both arrive as notifications
                // rather than in-app alerts.
                string screen = phone.Do("back", "push c-alert-type=callback c-alert-title=Callback c-alert-body=A case for you",
                    "push c-alert-type=new_voicemail c-alert-title=Voicemail c-alert-body=New voicemail", "screen");
                Assert.DoesNotContain("notification 100", screen);   // KillServices
                Assert.Contains("Callback - A case for you", screen);
                Assert.Contains("PeldaTro - New voicemail", screen);

                // Notifying with the callback's text must bring up the callback page, with the
                // title taken from the push's title.
                screen = phone.Until("@PageCallbackView", "notify A case for you");
                Assert.Contains("@titleBar \"Callback\"", screen);
                Assert.DoesNotContain("A case for you", screen);
            }
        }

        [Fact]
        public void CallerInfoOverlayShowsUntilTheCallIsAnswered()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                phone.LogIn();
                // A ttl of 60 keeps the info valid while the same number rings, so the overlay
                // fills in from the push data.
                string screen = phone.Until("@textView_name", CallerInfo + " c-alert-ttl=60", "phone RINGING 0701234567");
                Assert.Contains("@textView_name \"Eve External\"", screen);
                Assert.Contains("@textView_pbx \"Acme AB\"", screen);
                Assert.Contains("@textView_transferedFrom \"Support queue\"", screen);

                Assert.DoesNotContain("@textView_name", phone.Do("phone OFFHOOK", "screen"));
            }
        }

        [Fact]
        public void StaleCallerInfoShowsNothing()
        {
            using (var pbx = new Pbx())
            using (var phone = new Phone(pbx))
            {
                phone.LogIn();
                // A ttl of 0 makes the info stale at once; the 2.5 s wait gives an overlay time to
                // appear if it wrongly would.
                Assert.DoesNotContain("@textView_name", phone.Do(CallerInfo + " c-alert-ttl=0", "wait 2500", "screen"));
            }
        }
    }
}
