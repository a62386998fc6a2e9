using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace NordeTo.Tests
{
    /// <summary>The program started as a user starts it, in each run mode, with its command server answering.</summary>
    public class StartModeTests
    {
        private static string Folder => AppDomain.CurrentDomain.BaseDirectory;

        private static Process Start(string command)
        {
            return Process.Start(new ProcessStartInfo("sh", "-c \"" + command + "\"") { UseShellExecute = false, WorkingDirectory = Folder });
        }

        private static void Shell(string command)
        {
            Start(command).WaitForExit();
        }

        /// <summary>The server's answer to a command for an unconfigured device, or null when nothing answers within the time.</summary>
        private static string Answer(int port, int seconds)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(250))
            {
                try
                {
                    using (WebClient client = new WebClient())
                        return client.UploadString("http://127.0.0.1:" + port + "/Execute", "{\"NumDevice\":99,\"Command\":\"XReport\"}");
                }
                catch (WebException) { }
            }
            return null;
        }

        [Theory]
        [InlineData("App")]
        [InlineData("TrayApp")]
        public void AWindowModeStartsTheServer(string mode)
        {
            int port = TestServer.FreePort();
            Process xvfbRun = Start("exec xvfb-run -a mono NordeTo.exe " + mode + " P" + port + " > /dev/null 2>&1");
            try
            {
                Assert.Contains("Устройство 99 не настроено", Answer(port, 30));
            }
            finally
            {
                // xvfb-run's children are the program and its X server; once they end, xvfb-run ends too.
                Shell("pkill -P " + xvfbRun.Id);
                xvfbRun.WaitForExit(10000);
            }
        }

        [Fact]
        public void TheServiceStartsUnderTheServiceHostAndStopsOnTerm()
        {
            int port = TestServer.FreePort();
            string lockFile = Path.Combine(Folder, "service.lock");
            Shell("mono-service -l:" + lockFile + " -d:" + Folder + " NordeTo.exe -5 Service P" + port);
            try
            {
                Assert.Contains("Устройство 99 не настроено", Answer(port, 30));

                Shell("kill -TERM $(cat " + lockFile + ")");

                for (int i = 0; i < 40 && File.Exists(lockFile); i++) Thread.Sleep(250);
                Assert.Null(Answer(port, 1));
            }
            finally
            {
                if (File.Exists(lockFile)) Shell("kill -9 $(cat " + lockFile + ")");
            }
        }
    }
}
