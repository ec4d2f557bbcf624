/*
 * Tests the web-backup feature of the service. Settings are saved, viewed and deleted through
 * ServiceFixture.Ask requests. Timed backups are made by scheduling one a few seconds ahead and
 * waiting for its log line, while direct backups run by constructing CheckFile. Each test builds
 * its own site folder under ServiceFixture.Work through MakeSite, but they share the fixture's
 * services.list and log, which is why the class sits in the "Service" collection, whose tests
 * xUnit does not run in parallel.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Community;
using ICSharpCode.SharpZipLib.Zip;
using WebAutoBack;
using Xunit;

namespace IxmeRio.Tests
{
    [Collection("Service")]
    public class BackUpTests
    {
        /// <summary>
        /// A site with files of every ignore rule, its data folder and an empty backup folder.
        /// </summary>
        private static string MakeSite(string pName)
        {
            // Each test passes its own name, so no two tests write into the same root.
            string root = Path.Combine(ServiceFixture.Work, pName);
            foreach (string folder in new[] { "site/sub", "site/skip", "data", "bk" })
                Directory.CreateDirectory(Path.Combine(root, folder));
            // One rule of each kind. Of the six files below, only a.txt and sub/b.txt survive;
            // skip/s.txt, secret.txt, x.log and sub/Thumbs.db are dropped, the last showing that
            // file-name rules ignore case.
            File.WriteAllText(Path.Combine(root, "site/BackUpIndex.txt"), "IgnoreFolder:/skip\nIgnoreFile:/secret.txt\nIgnoreSuffix:.log\nIgnoreFileName:thumbs.db\n");
            foreach (string file in new[] { "a.txt", "sub/b.txt", "skip/s.txt", "secret.txt", "x.log", "sub/Thumbs.db" })
                File.WriteAllText(Path.Combine(root, "site", file), file);
            File.WriteAllText(Path.Combine(root, "data/db.mdf"), "data");
            return root;
        }

        /// <summary>
        /// ZipKey "secret" is the password that Entries opens the zip with. Tests that only store a
        /// setting pass hour 25, which no clock time has.
        /// </summary>
        private static string Update(string pRoot, int pHour, int pMinute, string pServer = "Web", string pSignFile = "sign.dat")
        {
            return ServiceFixture.Ask("Action", "UpdateWebBackUp", "WebName", "Site", "WebPath", Path.Combine(pRoot, "site"), "WebServerName", pServer, "DataPath", Path.Combine(pRoot, "data"),
                "DataServerName", "Data", "BackUpFolder", Path.Combine(pRoot, "bk"), "BackMode", "3", "Hour", pHour.ToString(), "Minute", pMinute.ToString(), "SignFile", pSignFile, "ZipKey", "secret");
        }

        private static string View(string pRoot)
        {
            return ServiceFixture.Ask("Action", "ViewWebBackUp", "WebPath", Path.Combine(pRoot, "site"));
        }

        /// <summary>
        /// The names in a backup zip, read with its password.
        /// </summary>
        private static string[] Entries(string pZip, out string pLog)
        {
            using (ZipFile zip = new ZipFile(pZip) { Password = "secret" })
            {
                ZipEntry log = zip.GetEntry("www/ab_this.log");
                // Line ends are made "\n" so the log assertions hold whichever line ending the
                // backup writes.
                pLog = log == null ? null : new StreamReader(zip.GetInputStream(log), Encoding.UTF8).ReadToEnd().Replace("\r\n", "\n");
                // Ordinal order keeps the expected arrays fixed: "www/BackUpIndex.txt" sorts
                // before "www/a.txt" because 'B' comes before 'a'.
                return zip.Cast<ZipEntry>().Select(e => e.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();
            }
        }

        private static string BackUpNow(string pRoot)
        {
            // The arguments repeat MakeSite's index rules; the next line relies on the zip being
            // written by the time the constructor returns.
            new CheckFile(Path.Combine(pRoot, "site"), Path.Combine(pRoot, "bk"), "/skip", "/secret.txt", ".log", "thumbs.db", Path.Combine(pRoot, "data"), "sign.dat", "secret");
            // Newest by write time, so on a second call this gives the second backup, not the
            // first.
            return Directory.GetFiles(Path.Combine(pRoot, "bk"), "*.zip").OrderBy(f => File.GetLastWriteTime(f)).Last();
        }

        [Fact]
        public void UpdateThenView()
        {
            string root = MakeSite("view");
            Assert.Contains("<Result>1</Result>", Update(root, 25, 0));
            // The path is given in upper case: the lookup ignores case, and the view still returns
            // the path as stored.
            string view = ServiceFixture.Ask("Action", "ViewWebBackUp", "WebPath", Path.Combine(root, "SITE"));
            Assert.Contains("<WebName>Site</WebName><WebPath>" + Path.Combine(root, "site") + "</WebPath><WebServerName>Web</WebServerName>", view);
            Assert.Contains("<BackMode>3</BackMode><Hour>25</Hour><Minute>0</Minute><ZipKey>secret</ZipKey>", view);
        }

        [Fact]
        public void DeleteRemovesTheSetting()
        {
            string root = MakeSite("delete");
            Update(root, 25, 0);
            Assert.Contains("<Result>1</Result>", ServiceFixture.Ask("Action", "DeleteWebBackUp", "WebPath", Path.Combine(root, "site")));
            Assert.DoesNotContain("<Setting>", View(root));
        }

        [Fact]
        public void TimedBackUpStopsServicesAndZipsDataAndSite()
        {
            string root = MakeSite("timed");
            // Both services must be listed and Running; the names match the "Web" and "Data" that
            // Update sends.
            File.WriteAllText(ServiceFixture.Root + "services.list", "Web\tWeb\tRunning\nData\tData\tRunning\n");
            View(root);
            // Scheduled by hour and minute only, so a run at, say, 14:05 names its zip with
            // "_14_05" at the end, as the check below expects.
            DateTime at = DateTime.Now.AddSeconds(8);
            Update(root, at.Hour, at.Minute);
            // The awaited line reports that the backup of site [Site] has finished.
            ServiceFixture.WaitFor(() => ServiceFixture.Log().Contains("站点[Site]备份完毕"), 80);

            string zip = Directory.GetFiles(Path.Combine(root, "bk"))[0];
            Assert.Equal(at.ToString("yyyy_MM_dd_HH_mm") + ".zip", Path.GetFileName(zip));
            // Opened without the password, reading an entry fails, which shows the contents are
            // encrypted.
            using (ZipFile locked = new ZipFile(zip))
                Assert.ThrowsAny<Exception>(() => locked.GetInputStream(locked.GetEntry("data/db.mdf")).ReadByte());
            string log;
            // Data goes under data/ and the site under www/, together with the backup's own log;
            // the ignored files are absent.
            Assert.Equal(new[] { "data/db.mdf", "www/BackUpIndex.txt", "www/a.txt", "www/ab_this.log", "www/sub/b.txt" }, Entries(zip, out log));
            byte[] sign = File.ReadAllBytes(Path.Combine(root, "site/sign.dat"));
            // The sign file is stored DES-encrypted: its raw bytes lack "GUID{", while its
            // decrypted text starts with it.
            Assert.DoesNotContain("GUID{", Encoding.UTF8.GetString(sign));
            Assert.StartsWith("GUID{", Encoding.UTF8.GetString(Des.DESDecrypt(sign, "KEY_HERE")));
            string serviceLog = ServiceFixture.Log();
            int stop = serviceLog.IndexOf("成功停止服务[Web]");
            // Web is stopped first; Data's stop and both starts all come after it.
            Assert.True(stop > 0 && serviceLog.IndexOf("成功停止服务[Data]") > stop && serviceLog.IndexOf("成功启动服务[Data]") > stop && serviceLog.IndexOf("成功启动服务[Web]") > stop);
            // Back to both Running, so every service that was stopped was started again.
            Assert.Equal("Web\tWeb\tRunning\nData\tData\tRunning\n", File.ReadAllText(ServiceFixture.Root + "services.list"));
        }

        [Fact]
        public void ServicesStartAgainWhenTheBackUpFails()
        {
            string root = MakeSite("unsigned");
            File.WriteAllText(ServiceFixture.Root + "services.list", "Web\tWeb\tRunning\nData\tData\tRunning\n");
            View(root);
            int from = ServiceFixture.Log().Length;
            DateTime at = DateTime.Now.AddSeconds(8);
            // Without a sign file name the daily clean-up deletes the site folder's own path, which throws.
            Update(root, at.Hour, at.Minute, "Web", "");
            // Only log text written after this test began counts, since earlier tests have already
            // logged the same message.
            ServiceFixture.WaitFor(() => ServiceFixture.Log().Substring(from).Contains("站点[Site]备份完毕"), 80);
            // The services are running again even though this backup failed.
            Assert.Equal("Web\tWeb\tRunning\nData\tData\tRunning\n", File.ReadAllText(ServiceFixture.Root + "services.list"));
        }

        [Fact]
        public void SecondBackUpTakesOnlyTheChanges()
        {
            string root = MakeSite("second");
            // The first backup takes everything and records the state that the second one compares
            // against.
            BackUpNow(root);
            File.WriteAllText(Path.Combine(root, "site/a.txt"), "changed");
            File.WriteAllText(Path.Combine(root, "site/c.txt"), "added");
            File.Delete(Path.Combine(root, "site/sub/b.txt"));
            string zip = BackUpNow(root);

            string log;
            // Only the changed a.txt and the new c.txt are taken, along with a batch file for the
            // deletion; the unchanged BackUpIndex.txt is left out.
            Assert.Equal(new[] { "data/db.mdf", "www/a.txt", "www/ab_deletefile.bat", "www/ab_this.log", "www/c.txt" }, Entries(zip, out log));
            Assert.Contains("修改===============================\n/a.txt\n=", log);
            Assert.Contains("新增===============================\n/c.txt\n=", log);
            Assert.Contains("删除===============================\n/sub/b.txt\n", log);
            // The batch file deletes the removed file relative to the folder it is run from.
            using (ZipFile archive = new ZipFile(zip) { Password = "secret" })
                Assert.Contains("del /f/s/q \"%CD%/sub/b.txt\"", new StreamReader(archive.GetInputStream(archive.GetEntry("www/ab_deletefile.bat"))).ReadToEnd());
        }

        [Fact]
        public void UnreadableSignTakesEveryFile()
        {
            string root = MakeSite("unreadable");
            BackUpNow(root);
            // Plain text that cannot be decrypted as a sign, so the next backup falls back to
            // taking every file.
            File.WriteAllText(Path.Combine(root, "site/sign.dat"), "GUID{left plain}");
            string log;
            Assert.Equal(new[] { "data/db.mdf", "www/BackUpIndex.txt", "www/a.txt", "www/ab_this.log", "www/sub/b.txt" }, Entries(BackUpNow(root), out log));
            // The backup has written the sign file again in encrypted form.
            Assert.StartsWith("GUID{", Encoding.UTF8.GetString(Des.DESDecrypt(File.ReadAllBytes(Path.Combine(root, "site/sign.dat")), "KEY_HERE")));
        }

        [Fact]
        public void IgnoredFilesStayOutOfTheBackUp()
        {
            string root = MakeSite("ignore");
            string log;
            string[] entries = Entries(BackUpNow(root), out log);
            Assert.Equal(new[] { "data/db.mdf", "www/BackUpIndex.txt", "www/a.txt", "www/ab_this.log", "www/sub/b.txt" }, entries);
        }

        [Fact]
        public void SettingsThatCannotRunAreDropped()
        {
            string gone = MakeSite("gone");
            string unlisted = MakeSite("unlisted");
            // One setting points at a site folder that no longer exists, the other at a web
            // service ("Nope") that is not in services.list.
            Directory.Delete(Path.Combine(gone, "site"), true);
            File.WriteAllText(ServiceFixture.Root + "services.list", "Web\tWeb\tRunning\nData\tData\tRunning\n");
            View(gone);
            DateTime at = DateTime.Now.AddSeconds(8);
            Update(gone, at.Hour, at.Minute);
            Update(unlisted, at.Hour, at.Minute, "Nope");
            // Both settings are removed once their run fails; the log lines say the site or
            // database folder, and the site or database service, does not exist.
            ServiceFixture.WaitFor(() => !View(gone).Contains("<Setting>") && !View(unlisted).Contains("<Setting>"), 80);
            Assert.Contains("站点或者数据库目录不存在", ServiceFixture.Log());
            Assert.Contains("站点或者数据库服务不存在", ServiceFixture.Log());
        }
    }
}
