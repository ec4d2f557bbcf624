/*
 * Tests scheduled URL calls from the Timing library, both through the service's AddTimer,
 * ViewTimer and DeleteTimer actions and by driving ScheduledTasks and UserTimer directly in the
 * test domain. Calls go to CallBack listeners or to port 1, where they fail. The tests check run
 * counts, statuses, filtering by WebId, the purge of finished rows, and the interval a timer arms
 * from its cycle type, status and resubmit setting. Direct tests use their own table from NewDB.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Timing;
using Xunit;

namespace IxmeRio.Tests
{
    [Collection("Service")]
    public class TimerTests
    {
        private static string At(double pSeconds)
        {
            // Local time, in the text form that FirstRunTime is sent in.
            return DateTime.Now.AddSeconds(pSeconds).ToString("yyyy-MM-dd HH:mm:ss");
        }

        private static string Add(string pUrl, string pWebId, string pFirstRunTime, string pIsCycle = "0", string pCycleType = "0", string pInterval = "0", string pHasReturn = "0", string pReturnValue = "", string pResubmit = "0")
        {
            string answer = ServiceFixture.Ask("Action", "AddTimer", "IsCycle", pIsCycle, "CycleType", pCycleType, "Interval", pInterval, "FirstRunTime", pFirstRunTime, "URL", pUrl, "HasReturn", pHasReturn, "ReturnValue", pReturnValue, "ResubmitInterval", pResubmit, "WebId", pWebId);
            // The new ID, or an empty string when the answer has none.
            return Regex.Match(answer, "<ID>(\\d+)</ID>").Groups[1].Value;
        }

        private static string View(string pId, string pWebId)
        {
            return ServiceFixture.Ask("Action", "ViewTimer", "ID", pId, "WebId", pWebId);
        }

        /// <summary>
        /// A Timer table of its own, for the tests that drive Timing directly.
        /// </summary>
        private static string NewDB(string pName)
        {
            // Copies the table script beside a fresh .tm name and removes any old .tm there, then
            // returns a Jet OLE DB connection string for that path.
            string path = Path.Combine(ServiceFixture.Work, pName + ".tm");
            File.Copy(ServiceFixture.Root + "Task.tm.sql", path + ".sql", true);
            File.Delete(path);
            return "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + path;
        }

        [Fact]
        public void OneOffCallRunsAndIsRecorded()
        {
            using (CallBack callBack = new CallBack())
            {
                string id = Add(callBack.Url + "once", "web-once", At(2));
                ServiceFixture.WaitFor(() => callBack.Received().Length == 1, 15);
                // The call can arrive before the row changes, so status 1 is awaited on its own.
                ServiceFixture.WaitFor(() => View(id, "web-once").Contains("<Status>1</Status>"), 10);
                string view = View(id, "web-once");
                Assert.Contains("<RunCounter>1</RunCounter>", view);
                Assert.DoesNotContain("<LastRunTime></LastRunTime>", view);
            }
        }

        [Fact]
        public void WrongReturnValueIsResubmitted()
        {
            using (CallBack callBack = new CallBack())
            {
                // The listener answers ok, never done, so each call is a wrong return and is
                // repeated every 500 ms until the timer reaches status 2.
                string id = Add(callBack.Url, "web-retry", At(0), pHasReturn: "1", pReturnValue: "done", pResubmit: "500");
                ServiceFixture.WaitFor(() => callBack.Received().Length >= 3, 15);
                ServiceFixture.WaitFor(() => View(id, "web-retry").Contains("<Status>2</Status>"), 10);
                Assert.Contains("<Result>1</Result>", ServiceFixture.Ask("Action", "DeleteTimer", "ID", id, "WebId", "web-retry"));
            }
        }

        [Fact]
        public void CycleRepeatsUntilDeleted()
        {
            using (CallBack callBack = new CallBack())
            {
                // Cycle type 1 counts its interval in seconds, as CycleTypeSetsTheNextInterval
                // expects, so this repeats every 2 seconds.
                string id = Add(callBack.Url, "web-cycle", At(0), pIsCycle: "1", pCycleType: "1", pInterval: "2");
                ServiceFixture.WaitFor(() => callBack.Received().Length >= 3, 15);
                // A wrong WebId deletes nothing and answers 0.
                Assert.Contains("<Result>0</Result>", ServiceFixture.Ask("Action", "DeleteTimer", "ID", id, "WebId", "other"));
                Assert.Contains("<Result>1</Result>", ServiceFixture.Ask("Action", "DeleteTimer", "ID", id, "WebId", "web-cycle"));
                // The first pause lets a call already under way finish; after that, no call may
                // arrive over two more intervals.
                Thread.Sleep(6000);
                int calls = callBack.Received().Length;
                Thread.Sleep(4000);
                Assert.Equal(calls, callBack.Received().Length);
            }
        }

        [Fact]
        public void DeleteAndViewKeepToTheirWebId()
        {
            // Due in an hour, these are not run while the test lasts.
            string first = Add("http://127.0.0.1:1/a", "web-a", At(3600));
            Add("http://127.0.0.1:1/b", "web-a", At(3600));
            string other = Add("http://127.0.0.1:1/c", "web-b", At(3600));
            // ID 0 lists every timer of the given WebId.
            string view = View("0", "web-b");
            Assert.Contains("<ID>" + other + "</ID>", view);
            Assert.DoesNotContain("web-a", view);
            Assert.DoesNotContain("<ID>", View(first, "web-b"));
            // The answer, 2, matches the two timers removed for web-a.
            Assert.Contains("<Result>2</Result>", ServiceFixture.Ask("Action", "DeleteTimer", "ID", "0", "WebId", "web-a"));
            Assert.Equal("<?xml version=\"1.0\" encoding=\"utf-8\"?><Root></Root>", View("0", "web-a"));
            ServiceFixture.Ask("Action", "DeleteTimer", "ID", "0", "WebId", "web-b");

            string marked = Add("http://127.0.0.1:1/d", "a&<b>", At(3600));
            XmlDocument document = new XmlDocument();
            // A WebId holding &, < and > must come back escaped, so the answer parses as XML and
            // the text round-trips.
            document.LoadXml(View(marked, "a&<b>"));
            Assert.Equal("a&<b>", document.SelectSingleNode("/Root/Timer/WebId").InnerText);
            ServiceFixture.Ask("Action", "DeleteTimer", "ID", "0", "WebId", "a&<b>");
        }

        [Fact]
        public void FinishedOneOffIsPurgedAfterItsDays()
        {
            // Changes only this domain's ScheduledTasks; the service keeps its own static in its
            // own domain.
            ScheduledTasks.ConnString = NewDB("purge");
            using (CallBack callBack = new CallBack())
            {
                int id = ScheduledTasks.AddToDB(new UserTimer(null) { FirstRunTime = DateTime.Now, URL = callBack.Url, WebId = "purge", ReturnValue = "" });
                // Arms a timer for the stored row directly, with the table's connection string so
                // its result is written there.
                UserTimer timer = new UserTimer(ScheduledTasks.ConnString) { ID = id, FirstRunTime = DateTime.Now, URL = callBack.Url };
                timer.TimerInIt();
                ServiceFixture.WaitFor(() => ScheduledTasks.GetXml(id, "purge").Contains("<Status>1</Status>"), 10);
                // With a limit of 1 the just-finished row stays; with 0 the next GetXml no longer
                // returns it.
                ScheduledTasks.DBDataTimeOut = 1;
                Assert.Contains("<ID>" + id + "</ID>", ScheduledTasks.GetXml(id, "purge"));
                ScheduledTasks.DBDataTimeOut = 0;
                Assert.DoesNotContain("<ID>", ScheduledTasks.GetXml(id, "purge"));
            }
        }

        [Theory]
        [InlineData(0, 60000)]
        [InlineData(1, 60)]
        [InlineData(2, 15)]
        [InlineData(3, 1)]
        [InlineData(4, 1)]
        [InlineData(5, 1)]
        [InlineData(6, 1)]
        public void CycleTypeSetsTheNextInterval(int pCycleType, int pInterval)
        {
            DateTime anchor = DateTime.Now.AddMinutes(-7);
            UserTimer timer = new UserTimer(null) { IsCycle = true, CycleType = pCycleType, Interval = pInterval, FirstRunTime = anchor };
            timer.TimerInIt();
            bool armed = timer.MyTimer.Enabled;
            // Closed right after reading Enabled so the timer cannot fire during the test;
            // Interval stays readable.
            timer.MyTimer.Close();
            // With the anchor 7 minutes back, types 0 and 1 expect the next run a minute from now
            // (60000 as milliseconds, 60 as seconds), type 2 expects the anchor plus 15 minutes,
            // and types 3 to 6 one hour, day, week and month after it; for type 2, 8 minutes
            // remain, so Interval should be about 480000 ms, give or take 2000.
            DateTime[] next = { DateTime.Now.AddMinutes(1), DateTime.Now.AddMinutes(1), anchor.AddMinutes(15), anchor.AddHours(1), anchor.AddDays(1), anchor.AddDays(7), anchor.AddMonths(1) };
            // A wait past int.MaxValue milliseconds (the monthly one) is armed in parts.
            double wait = Math.Min(next[pCycleType].Subtract(DateTime.Now).TotalMilliseconds, int.MaxValue);
            Assert.True(armed);
            Assert.InRange(timer.MyTimer.Interval, wait - 2000, wait + 2000);
        }

        [Fact]
        public void DueOrFailedTimersFireAtOnce()
        {
            UserTimer failed = new UserTimer(null) { IsCycle = true, CycleType = 4, Interval = 1, FirstRunTime = DateTime.Now, Status = 2 };
            UserTimer later = new UserTimer(null) { FirstRunTime = DateTime.Now.AddSeconds(90) };
            foreach (UserTimer timer in new[] { failed, later })
            {
                timer.TimerInIt();
                timer.MyTimer.Close();
            }
            // Status 2 makes even a daily cycle fire after 100 ms.
            Assert.Equal(100, failed.MyTimer.Interval);
            // A one-off due in 90 seconds waits that long, less the time spent reaching this
            // check.
            Assert.InRange(later.MyTimer.Interval, 88000, 90000);
        }

        [Fact]
        public void ResubmitIntervalHasAFloorOf500()
        {
            // Port 1 refuses the call, so the timer reaches status 2 and resubmits; the 200 asked
            // for is raised to 500.
            UserTimer timer = new UserTimer(NewDB("floor")) { FirstRunTime = DateTime.Now, URL = "http://127.0.0.1:1/", ResubmitInterval = 200 };
            timer.TimerInIt();
            ServiceFixture.WaitFor(() => timer.Status == 2, 15);
            timer.MyTimer.Close();
            Assert.Equal(500, timer.MyTimer.Interval);
        }

        [Fact]
        public void ViewGivesOneHundredRowsThenMore()
        {
            ScheduledTasks.ConnString = NewDB("hundred");
            // Adds 101 timers for WebId h, due a day ahead; the view is read once exactly 100
            // exist and again after the 101st.
            for (int i = 0; i <= 100; i++)
            {
                if (i == 100)
                {
                    string view = ScheduledTasks.GetXml(0, "h");
                    Assert.Equal(100, Regex.Matches(view, "<Timer>").Count);
                    Assert.DoesNotContain("<More>", view);
                }
                ScheduledTasks.AddToDB(new UserTimer(null) { FirstRunTime = DateTime.Now.AddDays(1), URL = "u", WebId = "h", ReturnValue = "" });
            }
            string full = ScheduledTasks.GetXml(0, "h");
            Assert.Equal(100, Regex.Matches(full, "<Timer>").Count);
            // The 101st row is not listed but turns on More.
            Assert.Contains("<More>", full);
        }
    }
}
