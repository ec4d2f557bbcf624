/*
 * Exercises the Community library directly in the test process: registering, starting and stopping
 * services, folding an error into one log line, rolling a log file over by size, HTTP GET and POST
 * with cookies and UTF-8 text against a local CallBack listener, and MD5 hashing. Both service
 * tests uninstall the names they register.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Community;
using Xunit;

namespace IxmeRio.Tests
{
    /// <summary>
    /// Joining the collection runs these tests one at a time with the single ServiceFixture, whose
    /// constructor sends this domain's Log output into ServiceFixture.Lines.
    /// </summary>
    [Collection("Service")]
    public class CommunityTests
    {
        [Fact]
        public void InstallAndUnInstall()
        {
            Assert.True(WinService.Install("/bin/true", "Demo", "Demo"));
            // A second install under the same name is expected to be refused with false.
            Assert.False(WinService.Install("/bin/true", "Demo", "Demo"));
            Assert.True(WinService.IsStart("Demo"));
            Assert.True(WinService.UnInstall("Demo"));
            Assert.False(WinService.Exists("Demo"));
            Assert.Null(WinService.GetServiceByName("Demo"));
        }

        [Fact]
        public void StopAndStart()
        {
            WinService.Install("/bin/true", "Toggle", "Toggle");
            Assert.True(WinService.Stop("Toggle"));
            Assert.True(WinService.IsStop("Toggle"));
            Assert.False(WinService.IsStart("Toggle"));
            Assert.True(WinService.Start("Toggle"));
            Assert.True(WinService.IsStart("Toggle"));
            Assert.False(WinService.Start("Unknown"));
            WinService.UnInstall("Toggle");
        }

        [Fact]
        public void WriteErrWritesOneLine()
        {
            try
            {
                // Thrown rather than only constructed, so it is logged as a real caught exception;
                // its message may carry the parameter name on a further line, which the logged
                // line must fold away.
                throw new ArgumentNullException("pPath");
            }
            catch (Exception e)
            {
                Log.WriteErr(e);
            }
            string line = ServiceFixture.Lines.Last();
            Assert.Contains("==>>[Value cannot be null.", line);
            Assert.DoesNotContain("\n", line);
            Assert.DoesNotContain("\r", line);
        }

        [Fact]
        public void FileLogRollsOverPastItsSize()
        {
            string folder = Path.Combine(ServiceFixture.Work, "filelog");
            // A limit of 10 is below the length of one logged line, so the second write is
            // expected to move the first file to a single t.log.back.*.log backup and leave only
            // the second line in t.log.
            FileLog log = new FileLog(folder, "t.log", 10);
            log.WriteLineLog("first");
            log.WriteLineLog("second");
            Assert.Single(Directory.GetFiles(folder, "t.log.back.*.log"));
            Assert.EndsWith("==>>second" + Environment.NewLine, File.ReadAllText(Path.Combine(folder, "t.log")));
        }

        [Fact]
        public void HttpServiceGetsAndPosts()
        {
            using (CallBack server = new CallBack { Answer = "答复" })
            {
                string result = "";
                // The non-ASCII answer checks that the reply is decoded as UTF-8.
                Assert.True(new HttpService().GetData(server.Url + "?q=1", "", "", ref result));
                Assert.Equal("答复", result);
                Assert.True(new HttpService().PostData("a=中", server.Url, "SessionId=s1", "", ref result));
                Assert.Equal("SessionId=s1", server.Cookie);
                Assert.True(new HttpService().GetData(server.Url, "SessionId=s2", "", ref result));
                Assert.Equal("SessionId=s2", server.Cookie);
                // Recorded in order: the first GET's path and query, the POST body after
                // percent-unescaping, and the bare path of the last GET, which has no body.
                Assert.Equal(new[] { "/?q=1", "a=中", "/" }, server.Received());
                // Nothing listens on loopback port 1, so both calls are expected to report failure
                // with false instead of throwing.
                Assert.False(new HttpService().GetData("http://127.0.0.1:1/", "", "", ref result));
                Assert.False(new HttpService().PostData("a=1", "http://127.0.0.1:1/", "", "", ref result));
            }
        }

        [Fact]
        public void Md5OfKnownText()
        {
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Md5.GetKey("abc", Encoding.UTF8));
        }
    }
}
