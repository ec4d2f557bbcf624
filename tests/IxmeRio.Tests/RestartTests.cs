/*
 * Runs a second copy of the service from its own folder under the mono service host, and checks
 * that a queued task and a web backup entry made before a stop are still there after a fresh
 * start. The copy answers on port 10013, beside the fixture's service on 10012, and closing its
 * standard input stops the host.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace IxmeRio.Tests
{
    /// <summary>
    /// Starts a copy of the service as the README does, through the service host, on port 10013.
    /// </summary>
    [Collection("Service")]
    public class RestartTests
    {
        /// <summary>
        /// Ends in "/" like ServiceFixture.Root, since file names are joined to it by plain
        /// concatenation.
        /// </summary>
        private static readonly string mDir = Path.Combine(ServiceFixture.Work, "host") + "/";

        private static Process Start()
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + mDir + "ServiceHost.exe\" \"" + mDir + "IxmeRio.exe\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            // Mono's IOMAP setting lets paths written with backslashes or in the wrong case
            // resolve on this file system.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process host = Process.Start(info);
            // Each poll reads one more output line, until the host prints a line starting with
            // started.
            ServiceFixture.WaitFor(() => host.StandardOutput.ReadLine().StartsWith("started"), 30);
            return host;
        }

        private static void Stop(Process pHost)
        {
            pHost.StandardInput.Close();
            Assert.True(pHost.WaitForExit(30 * 1000));
        }

        [Fact]
        public void QueuedTasksAndBackUpsSurviveARestart()
        {
            Directory.CreateDirectory(mDir);
            foreach (string file in Directory.GetFiles(ServiceFixture.Root))
                if (file.EndsWith(".dll") || file.EndsWith(".exe") || file.EndsWith(".so") || file.EndsWith(".sql"))
                    File.Copy(file, mDir + Path.GetFileName(file), true);
            // Only the port value changes in the copied config.
            File.WriteAllText(mDir + "IxmeRio.exe.config", File.ReadAllText(ServiceFixture.Root + "IxmeRio.exe.config").Replace("<value>10012</value>", "<value>10013</value>"));
            string site = Path.Combine(ServiceFixture.Work, "kept-site");

            using (CallBack callBack = new CallBack())
            {
                // Held so the kept.pdf task is still unfinished when the host stops.
                callBack.Hold.Reset();
                Process host = Start();
                Assert.Contains("<Result>1</Result>", ServiceFixture.AskAt(10013, "Action", "QueueIn", "FullPath", ServiceFixture.MakePdf("kept.pdf", "Kept"), "SavePath", Path.Combine(ServiceFixture.Work, "kept"), "FileFormat", "Pic", "CallBackUrl", callBack.Url));
                ServiceFixture.AskAt(10013, "Action", "UpdateWebBackUp", "WebName", "kept", "WebPath", site, "WebServerName", "Web", "DataPath", site, "DataServerName", "Data", "BackUpFolder", site, "BackMode", "3", "Hour", "25", "Minute", "0", "SignFile", "sign.dat", "ZipKey", "");
                ServiceFixture.WaitFor(() => callBack.Received().Length > 0, 30);
                Stop(host);
                Assert.Contains("服务关闭", ServiceFixture.Log(mDir));

                host = Start();
                Assert.Contains("<Name>kept.pdf</Name>", ServiceFixture.AskAt(10013, "Action", "View"));
                Assert.Contains("<WebName>kept</WebName>", ServiceFixture.AskAt(10013, "Action", "ViewWebBackUp", "WebPath", site));
                // The restarted service reports loading the one unfinished task.
                Assert.Contains("QueueInIt==>>加载未完成任务[1]条", ServiceFixture.Log(mDir));
                Stop(host);
            }
        }
    }
}
