/*
 * Keeps a table of site backup jobs, keyed by an MD5 of the lowercased site path and saved to
 * BackUp.ser beside the application, and runs due jobs from a five-second timer. BackUpInIt must
 * be called first: it loads the table, or starts an empty one, and then starts the timer; until
 * then mQueue is null. Update and Delete change the table and rewrite the file, and View renders
 * one job as XML, all under a single lock. On each tick, jobs whose hour and minute equal the
 * current time run one by one: stop the site and data services, hand the work to CheckFile, then
 * restart the services.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Community;
using System.Threading;
using System.Timers;

namespace WebAutoBack
{
    /// <summary>
    /// 备份信息队列
    /// </summary>
    public static class BackUp
    {
        //备份信息文件
        private static string mQueueFile = "BackUp.ser";
        //备份队列
        private static Dictionary<string, WebSite> mQueue;
        //锁定数据队列
        private static string mLockmQueue = "WebAutoBack.BackUp.mLockmQueue";
        //定时器
        private static System.Timers.Timer mTimer = null;
        //静态构造
        static BackUp() { mQueueFile = AppDomain.CurrentDomain.BaseDirectory + mQueueFile; }
        //更新队列数据
        public static void Update(WebSite pWebSite)
        {
            // Every read and write of mQueue, including the timer's whole backup run, happens
            // under this lock, so Update waits while a backup is in progress.
            lock (mLockmQueue)
            {
                try
                {
                    // The indexer inserts a new job or replaces the one with the same key; paths
                    // that differ only in case share a key because GetKey lowercases first.
                    mQueue[GetKey(pWebSite.WebPath)] = pWebSite;
                    // The whole table is rewritten after each change so it survives a restart; any
                    // failure, including a null mQueue before BackUpInIt has run, is logged and
                    // swallowed.
                    Function.SerializeObjectToFile(mQueue, mQueueFile);
                }catch(Exception exp)
                {
                    Log.WriteErr(exp);
                }
            }
        }
        //删除数据
        public static void Delete(WebSite pWebSite)
        {
            lock (mLockmQueue)
            {
                try
                {
                    // Remove does nothing when the path has no job, yet the file is still
                    // rewritten.
                    mQueue.Remove(GetKey(pWebSite.WebPath));
                    Function.SerializeObjectToFile(mQueue, mQueueFile);
                }
                catch (Exception exp)
                {
                    Log.WriteErr(exp);
                }
            }
        }
        //查看设置信息
        public static string View(string pWebPath)
        {
            lock (mLockmQueue)
            {
                // Text fields pass through Function.XmlEscape, while the numeric BackMode, Hour
                // and Minute are written as they are; an unknown path yields an empty Root
                // element.
                string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Root>";
                string key = GetKey(pWebPath);
                if (mQueue.ContainsKey(key))
                {
                    WebSite site = mQueue[key];
                    xml += "<Setting>";
                    xml += "<WebName>" + Function.XmlEscape(site.WebName) + "</WebName>";
                    xml += "<WebPath>" + Function.XmlEscape(site.WebPath) + "</WebPath>";
                    xml += "<WebServerName>" + Function.XmlEscape(site.WebServerName) + "</WebServerName>";
                    xml += "<DataPath>" + Function.XmlEscape(site.DataPath) + "</DataPath>";
                    xml += "<DataServerName>" + Function.XmlEscape(site.DataServerName) + "</DataServerName>";
                    xml += "<BackUpFolder>" + Function.XmlEscape(site.BackUpFolder) + "</BackUpFolder>";
                    xml += "<BackMode>" + site.BackMode + "</BackMode>";
                    xml += "<Hour>" + site.Hour + "</Hour>";
                    xml += "<Minute>" + site.Minute + "</Minute>";
                    xml += "<ZipKey>" + Function.XmlEscape(site.ZipKey) + "</ZipKey>";
                    xml += "</Setting>";
                }

                xml += "</Root>";
                return xml;
            }
        }
        //初始化备份任务
        public static void BackUpInIt()
        {
            try
            {
                //如果队列文件不存在
                if (!System.IO.File.Exists(mQueueFile))
                {
                    // No saved file yet, so the job starts with an empty table.
                    mQueue = new Dictionary<string, WebSite>();
                }
                else
                {
                    //加载队列数据
                    mQueue = Function.DeserializeObjectFromFile(mQueueFile) as Dictionary<string, WebSite>;
                    //如果加载失败
                    if (mQueue == null)
                    {
                        // Reached when deserialization gave null or another type, which the as
                        // cast turns into null; the file is deleted and an empty table is used.
                        System.IO.File.Delete(mQueueFile);
                        mQueue = new Dictionary<string, WebSite>();
                    }
                    else
                    {
                        if (mQueue.Count > 0) Log.Write("WebAutoBack.BackUpInIt==>>加载站点备份任务[" + mQueue.Count + "]条");
                    }
                }
                // The timer starts only after mQueue is set; if loading throws, the exception is
                // logged and no timer is started.
                TimerInIt();
            }
            catch (System.Exception exp)
            {
                Log.WriteErr(exp);
            }
        }
        //定时器初始化
        private static void TimerInIt()
        {
            try
            {
                Log.Write("BackUp.TimerInIt");
                mTimer = new System.Timers.Timer();
                // Polls every 5 seconds; AutoReset keeps it firing, but TimerElapsed switches it
                // off for the length of each handler run.
                mTimer.Interval = 5 * 1000;
                mTimer.AutoReset = true;
                mTimer.Enabled = true;
                mTimer.Elapsed += new ElapsedEventHandler(TimerElapsed);
            }catch(System.Exception exp)
            {
                Log.WriteErr(exp);
            }
        }
        //定时检查时间
        private static void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Switching the timer off keeps ticks from overlapping while a backup, which ends with
            // a 60-second sleep, is running; it is switched back on at the end.
            mTimer.Enabled = false;
            List<WebSite> lTasks = new List<WebSite>();
            lock (mLockmQueue)
            {
                // Due jobs are collected first and run afterwards, because Do may remove a job
                // from mQueue, and the dictionary must not change while it is being enumerated.
                foreach (WebSite site in mQueue.Values)
                {
                    // Only hour and minute are compared. For example, Hour 2 and Minute 30 match
                    // any tick from 02:30:00 to 02:30:59; the sleep at the end of Do carries the
                    // clock past that minute before the timer resumes.
                    if (System.DateTime.Now.Hour == site.Hour && System.DateTime.Now.Minute == site.Minute)
                    {
                        lTasks.Add(site);
                    }
                }
                // Each job runs inside its own try, so one failing backup does not stop the rest.
                for (int i = 0; i < lTasks.Count; i++)
                {
                    try
                    {
                        Do(lTasks[i]);
                    }
                    catch (System.Exception exp)
                    {
                        Log.WriteErr(exp);
                    }
                }
            }
            mTimer.Enabled = true;
        }
        //执行备份
        private static void Do(WebSite pWebSite)
        {
            WebSite site = pWebSite;
            // A job whose site or data folder no longer exists is dropped from the table and the
            // file is rewritten; the key is built the same way GetKey builds it.
            if (!System.IO.Directory.Exists(site.WebPath) || !System.IO.Directory.Exists(site.DataPath))
            {
                mQueue.Remove(Md5.GetKey(site.WebPath.ToLower(), Encoding.Default));
                Function.SerializeObjectToFile(mQueue, mQueueFile);
                Log.Write("BackUp.Do==>>[站点或者数据库目录不存在，无法执行备份，将移除此备份任务]");
                return;
            }
            // The job is removed the same way when WinService.Exists reports either named service
            // as missing.
            if (!WinService.Exists(site.WebServerName) || !WinService.Exists(site.DataServerName))
            {
                mQueue.Remove(Md5.GetKey(site.WebPath.ToLower(), Encoding.Default));
                Function.SerializeObjectToFile(mQueue, mQueueFile);
                Log.Write("BackUp.Do==>>[站点或者数据库服务不存在，将移除此备份任务]");
                return;
            }
            String ltStrApp = site.WebPath;
            string ltWebName = site.WebName;
            string ltDataPath = site.DataPath;
            string ltOutPutpath = site.BackUpFolder;
            // The cleaned name is used only in the log lines below: a leading run of whitespace
            // and each of * : " \ | < > ? / becomes an underscore, so "  a:b" turns into "_a_b".
            ltWebName = new System.Text.RegularExpressions.Regex(("^\\s+|\\*|\\:|\"|\\\\|\\||\\<|\\>|\\?|/")).Replace(ltWebName, "_");

            // BackUpIndex.txt in the site root holds the exclusion settings; if it is missing or
            // cannot be read, the job is skipped before any service is stopped.
            string ltIgnoreIndexFileName = ltStrApp + "\\BackUpIndex.txt";
            string ltIgnoreFolder = "";
            string ltIgnoreFile = "";
            string ltIgnoreSuffix = "";
            string ltIgnoreFileName = "";

            if (!System.IO.File.Exists(ltIgnoreIndexFileName)) return;
            if (!ReadIndex(ltIgnoreIndexFileName, ref ltIgnoreFolder, ref ltIgnoreFile, ref ltIgnoreSuffix, ref ltIgnoreFileName)) return;

            Community.Log.Write("----------------------------------------------------------------");
            Community.Log.Write("开始备份站点[" + ltWebName + "]");
            // Services stop web first, then data, and start again in the reverse order; a failure
            // to stop is only logged, and the backup goes ahead.
            if (!WinService.Stop(site.WebServerName))
                Community.Log.Write("无法停止服务[" + site.WebServerName + "]");
            else
                Community.Log.Write("成功停止服务[" + site.WebServerName + "]");
            if (!WinService.Stop(site.DataServerName))
                Community.Log.Write("无法停止服务[" + site.DataServerName + "]");
            else
                Community.Log.Write("成功停止服务[" + site.DataServerName + "]");

            try
            {
                #region 清理标记文件
                // Deleting the sign file makes CheckFile treat the run as a first run and copy
                // every site file. Mode 0 does this on January 1, mode 1 on the first of each
                // month, mode 2 on Mondays and mode 3 on every run; any other value never resets
                // the file, so each later run copies only changed site files.
                switch (site.BackMode)
                {
                    case 0://年
                        if (System.DateTime.Now.Month == 1 && System.DateTime.Now.Day == 1)
                            System.IO.File.Delete(ltStrApp + "\\" + site.SignFile);
                        break;
                    case 1://月
                        if (System.DateTime.Now.Day == 1)
                            System.IO.File.Delete(ltStrApp + "\\" + site.SignFile);
                        break;
                    case 2://周
                        if (System.DateTime.Now.DayOfWeek == DayOfWeek.Monday)
                            System.IO.File.Delete(ltStrApp + "\\" + site.SignFile);
                        break;
                    case 3://天
                        System.IO.File.Delete(ltStrApp + "\\" + site.SignFile);
                        break;
                }
                //开始执行备份
                new CheckFile(ltStrApp, ltOutPutpath, ltIgnoreFolder, ltIgnoreFile, ltIgnoreSuffix, ltIgnoreFileName, ltDataPath, site.SignFile, site.ZipKey);
                #endregion
            }
            catch (System.Exception exp)
            {
                Community.Log.WriteErr(exp);
            }

            // Reached even when the backup threw, so both services are restarted whatever happened
            // above.
            if (!WinService.Start(site.DataServerName))
                Community.Log.Write("无法启动服务[" + site.DataServerName + "]");
            else
                Community.Log.Write("成功启动服务[" + site.DataServerName + "]");
            if (!WinService.Start(site.WebServerName))
                Community.Log.Write("无法启动服务[" + site.WebServerName + "]");
            else
                Community.Log.Write("成功启动服务[" + site.WebServerName + "]");
            Community.Log.Write("站点[" + ltWebName + "]备份完毕");
            Community.Log.Write("----------------------------------------------------------------");
            //防止在同一分钟内反复备份
            Thread.Sleep(60 * 1000);
        }
        //加载备份排除文件
        private static bool ReadIndex(string pPath, ref String pIgnoreFolder, ref String pIgnoreFile, ref String pIgnoreSuffix, ref String pIgnoreFileName)
        {
            try
            {
                // Read as UTF-8, with each line expected as key:value. For example,
                // IgnoreSuffix:.log|.tmp sets pIgnoreSuffix to .log|.tmp.
                string[] ltLines = System.IO.File.ReadAllLines(pPath, Encoding.UTF8);
                //解析配置文件
                for (int i = 0; i < ltLines.Length; i++)
                {
                    string ltItem = ltLines[i];
                    string[] ltKey = ltItem.Split(new char[] { ':' });
                    // Lines with no colon or with more than one, such as a value holding C:\x, are
                    // skipped.
                    if (ltKey.Length != 2) continue;
                    string ltValue = ltKey[0];
                    // Keys match case-insensitively; the value is kept exactly as written, a later
                    // line for the same key overwrites an earlier one, and unknown keys are
                    // ignored.
                    switch (ltValue.ToLower())
                    {
                        case "ignorefolder":
                            pIgnoreFolder = ltKey[1];
                            break;
                        case "ignorefile":
                            pIgnoreFile = ltKey[1];
                            break;
                        case "ignoresuffix":
                            pIgnoreSuffix = ltKey[1];
                            break;
                        case "ignorefilename":
                            pIgnoreFileName = ltKey[1];
                            break;
                    }
                }
                // Returns true even when no key was found, leaving the ref values as the caller
                // passed them; it returns false only when reading fails.
                return true;
            }
            catch (System.Exception exp)
            {
                Log.WriteErr(exp);
                return false;
            }
        }
        //获取key
        private static string GetKey(string pWebPath)
        {
            // Lowercasing before hashing makes the key ignore the case of the path; Do repeats the
            // same expression inline.
            return Md5.GetKey(pWebPath.ToLower(), Encoding.Default);
        }
    }
}
