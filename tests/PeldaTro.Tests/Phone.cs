using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Wx3Server;
using Xunit;

namespace PeldaTro.Tests
{
    // The PBX stand-in, started in-process on a free port with a fresh copy of its data.
    public sealed class Pbx : IDisposable
    {
        public readonly PbxServer Server = new PbxServer();

        public Pbx()
        {
            Server.CertificatePath = Environment.GetEnvironmentVariable("WX3_CERT");
            Server.AnswerSeconds = 0;   // the tests answer the calls that the PBX places themselves
            // Port 0 lets the server take a free port; each phone reads it back from Server.Port
            // to set its proxy.
            Server.Start(0, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pbx.json"));
        }

        // Waits up to 30 s for the stand-in's data to meet the condition.
        public void Eventually(Func<JObject, bool> condition)
        {
            // Sixty looks 500 ms apart make up the 30 s.
            for (int i = 0; i < 60; i++)
            {
                // The lock keeps the condition from reading Data while the server is changing it.
                lock (Server.Sync) if (condition(Server.Data)) return;
                Thread.Sleep(500);
            }
            // One last look after the loop, so a timeout fails the test instead of returning
            // quietly.
            lock (Server.Sync) Assert.True(condition(Server.Data), "the stand-in's data did not change");
        }

        // How many times the stand-in has served the request so far.
        public int Requests(string request)
        {
            lock (Server.Requests) return Server.Requests.Count(r => r == request);
        }

        public void Dispose() => Server.Stop();
    }

    // The device program (stubs/Android/Device) in its own process, as the README starts it, with the PBX stand-in as
    // its proxy; Do() types commands and returns what the device printed for them.
    public sealed class Phone : IDisposable
    {
        readonly Process process;
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        /// <summary>
        /// Numbers each Do's end line, so a late end line from an earlier Do that timed out cannot
        /// end a later one.
        /// </summary>
        int marker;
        public readonly string DataDir;

        public Phone(Pbx pbx, string dataDir = null)
        {
            // Each phone gets its own data directory unless one is passed in.
            DataDir = dataDir ?? Path.Combine(Path.GetTempPath(), "peldatro-" + Guid.NewGuid().ToString("N"));
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Device.exe") + "\" \"" + DataDir + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8
            };
            if (pbx != null) psi.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + pbx.Server.Port;
            process = Process.Start(psi);
            // Null data marks the end of the stream and is not queued.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.BeginOutputReadLine();
        }

        public string Do(params string[] commands)
        {
            // The line sent is "# done N", and reading stops at the device's line "> # done N",
            // e.g. "> # done 3" on the third call.
            string end = "> # done " + (++marker);
            foreach (string c in commands) process.StandardInput.WriteLine(c);
            process.StandardInput.WriteLine(end.Substring(2));
            // If no line comes for 60 s, Do returns what it has collected so far and raises no
            // failure.
            var output = new StringBuilder();
            string line;
            while (lines.TryTake(out line, TimeSpan.FromSeconds(60)) && line != end) output.AppendLine(line);
            return output.ToString();
        }

        // Runs the commands, then looks at the screen until it shows the text (up to 30 s); returns that screen.
        public string Until(string text, params string[] commands)
        {
            string screen = Do(commands);
            // Returns the last screen even when the text never showed; Sees is the form that
            // fails.
            for (int i = 0; i < 60 && !screen.Contains(text); i++) screen = Do("wait 500", "screen");
            return screen;
        }

        // Logs in from the login screen and waits for the session's first page.
        public string LogIn(string user = "201", string password = "s3cret")
        {
            Until("@txtUsername", "screen");
            Until("@txtPassword", "type txtUsername " + user, "tap btnContinue");
            return Until("@numberDisplay", "type txtPassword " + password, "tap btnLogin");
        }

        // Runs the commands, waits for the text on the screen and fails without it.
        public string Sees(string text, params string[] commands)
        {
            string screen = Until(text, commands);
            Assert.True(screen.Contains(text), "not on the screen: " + text + "\n" + screen);
            return screen;
        }

        // Waits up to 30 s for the screen to lose the text.
        public void LosesSight(string text)
        {
            string screen = Do("screen");
            for (int i = 0; i < 60 && screen.Contains(text); i++) screen = Do("wait 500", "screen");
            Assert.DoesNotContain(text, screen);
        }

        // Logs in once the login screen shows and fails unless the session's first page shows.
        public void LogInOnceShown(string user = "201", string password = "s3cret")
        {
            Sees("@txtUsername", "screen");
            string screen = LogIn(user, password);
            Assert.True(screen.Contains("@numberDisplay"), "not logged in\n" + screen);
        }

        public void Dispose()
        {
            // Writing to a device that has already exited can throw IOException, which is ignored.
            try { process.StandardInput.WriteLine("quit"); } catch (IOException) { }
            // A device that has not exited after 10 s is killed.
            if (!process.WaitForExit(10000)) process.Kill();
        }
    }
}
