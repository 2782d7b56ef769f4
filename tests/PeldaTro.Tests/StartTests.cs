/*
 * Starts the app with no PBX and checks the login screen: Continue with an empty username asks for
 * one, and with the network off a typed username reports No network.
 */
using Xunit;

namespace PeldaTro.Tests
{
    public class StartTests
    {
        [Fact]
        public void FreshStartShowsTheLoginScreenAndChecksTheUsername()
        {
            using (var phone = new Phone(null))
            {
                string screen = phone.Until("@txtUsername", "screen");
                Assert.Contains("activity Authentication", screen);
                Assert.Contains("@txtUsername", screen);

                Assert.Contains("Please enter your username", phone.Do("tap btnContinue", "screen"));
                Assert.Contains("No network", phone.Do("network off", "type txtUsername abc", "tap btnContinue", "screen"));
            }
        }
    }
}
