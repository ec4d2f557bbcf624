/*
 * One scheduled HTTP job: its row fields, a System.Timers.Timer, and the logic that decides when
 * to call the job's URL and records each run in the [Timer] table. TimerInIt gets the first wait
 * from GetNextInterval and arms the timer. Each Elapsed either re-arms for the rest of a long
 * wait, or makes the call and sets Status from the outcome. It then re-arms for a retry or the
 * next cycle, or closes the timer, and writes LastRunTime, Status and RunCounter back. The
 * properties must be set before TimerInIt, because the first wait is derived from them.
 */
using System;
using System.Timers;
using Community;

namespace Timing
{
    public class UserTimer
    {
        /// <summary>
        /// Opened and closed around each run's UPDATE.
        /// </summary>
        private DB mDB;

        private int mId;
        public int ID { get { return mId; } set { mId = value; } }

        private bool mIsCycle;
        public bool IsCycle { get { return mIsCycle; } set { mIsCycle = value; } }
        /// <summary>
        /// 0:毫秒 1:秒 2:分钟 3:小时 4:天 5:周 6:月
        /// </summary>
        private int mCycleType;
        public int CycleType { get { return mCycleType; } set { mCycleType = value; } }

        private int mInterval;
        public int Interval { get { return mInterval; } set { mInterval = value; } }

        private DateTime mFirstRunTime;
        public DateTime FirstRunTime { get { return mFirstRunTime; } set { mFirstRunTime = value; } }

        private string mURL;
        public string URL { get { return mURL; } set { mURL = value; } }

        private bool mHasReturn;
        public bool HasReturn { get { return mHasReturn; } set { mHasReturn = value; } }

        private string mReturnValue;
        public string ReturnValue { get { return mReturnValue; } set { mReturnValue = value; } }

        private int mResubmitInterval;
        public int ResubmitInterval { get { return mResubmitInterval; } set { mResubmitInterval = value; } }

        /// <summary>
        /// 0:未执行 1:执行成功 2:执行失败
        /// </summary>
        private int mStatus;
        public int Status { get { return mStatus; } set { mStatus = value; } }

        private string mWebId;
        public string WebId { get { return mWebId; } set { mWebId = value; } }

        private DateTime mLastRunTime;
        public DateTime LastRunTime { get { return mLastRunTime; } set { mLastRunTime = value; } }

        private int mRunCounter;
        public int RunCounter { get { return mRunCounter; } set { mRunCounter = value; } }

        private Timer mTimer;
        public Timer MyTimer { get { return mTimer; } set { mTimer = value; } }

        /// <summary>
        /// When the armed wait ends. A Timer waits at most int.MaxValue milliseconds (about 24 days),
        /// so a longer wait, such as a monthly cycle, is served in parts.
        /// </summary>
        private DateTime mDueTime;

        public UserTimer(string pConnString)
        {
            mDB = new DB(pConnString);
        }

        /// <summary>
        /// Disabling first keeps the callback from firing again while the HTTP call is in progress,
        /// whatever AutoReset is.
        /// </summary>
        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                MyTimer.Enabled = false;
                // A 30-day wait is 2,592,000,000 ms, above int.MaxValue (2,147,483,647). The first
                // elapse comes early and re-arms for the remaining 444,516,353 ms.
                if (DateTime.Now < mDueTime)
                {
                    MyTimer.Interval = Math.Min(mDueTime.Subtract(DateTime.Now).TotalMilliseconds, int.MaxValue);
                    MyTimer.Enabled = true;
                    return;
                }
                Log.Write("TimerElapsed==>>开始执行任务[" + ID + "]");

                RunCounter++;
                LastRunTime = DateTime.Now;
                var vResult = "";
                var vHttp = new HttpService();
                var vIsOK = vHttp.GetData(URL, "", "", ref vResult);
                // A run fails only when ResubmitInterval > 0 and either the call is not OK, or
                // HasReturn is set and the result differs from ReturnValue. With ResubmitInterval
                // 0, every outcome is recorded as success.
                if (ResubmitInterval > 0 && (!vIsOK || HasReturn && vResult != ReturnValue))
                {
                    Status = 2;

                    MyTimer.AutoReset = true;
                    // Retries wait at least 500 ms, e.g. 200 becomes 500. mDueTime stays in the
                    // past, so the retry passes the due-time check.
                    MyTimer.Interval = ResubmitInterval < 500 ? 500 : ResubmitInterval;
                    MyTimer.Enabled = true;

                    Log.Write("TimerElapsed==>>任务[" + ID + "]调用接口[" + URL + "]失败,返回值[" + vResult + "]");
                    Log.Write("TimerElapsed==>>任务[" + ID + "][" + MyTimer.Interval + "]毫秒后重新提交");
                }
                else
                {
                    Status = 1;

                    Log.Write("TimerElapsed==>>任务[" + ID + "]调用接口[" + URL + "]成功,返回值[" + vResult + "]");
                    if (IsCycle)
                    {
                        // Status is now 1, so GetNextInterval counts from the LastRunTime set
                        // above.
                        var vNext = GetNextInterval();
                        mDueTime = DateTime.Now.AddMilliseconds(vNext);
                        MyTimer.Interval = Math.Min(vNext, int.MaxValue);
                        MyTimer.Enabled = true;

                        Log.Write("TimerElapsed==>>任务[" + ID + "]下次执行在[" + MyTimer.Interval + "]毫秒后");
                    }
                    else
                    {
                        // The closed entry is dropped from the list by the next ScheduledTasks
                        // scan.
                        MyTimer.Close();

                        Log.Write("TimerElapsed==>>任务[" + ID + "]已完成");
                    }
                }

                // Runs after every completed call, success or failure; an exception earlier in the
                // run skips it and is only logged.
                mDB.Open();
                mDB.Excute("UPDATE [Timer] SET [LastRunTime] = #" + LastRunTime + "#,Status = " + Status + ",RunCounter = " + RunCounter + " WHERE ID=" + ID);
            }
            catch (Exception ex)
            {
                Log.WriteErr(ex);
            }
            finally
            {
                mDB.Close();
            }
        }

        /// <summary>
        /// A due or overdue job (wait 0) fires after 100 ms; AutoReset follows IsCycle.
        /// </summary>
        public void TimerInIt()
        {
            try
            {
                MyTimer = new Timer();
                var vI = GetNextInterval();
                mDueTime = DateTime.Now.AddMilliseconds(vI);
                MyTimer.Interval = vI > 0 ? Math.Min(vI, int.MaxValue) : 100;
                MyTimer.AutoReset = IsCycle;
                MyTimer.Enabled = true;
                MyTimer.Elapsed += TimerElapsed;
                Log.Write("TimerInIt==>>任务[" + ID + "]初始化Timer完成,首次执行时间在[" + MyTimer.Interval + "]毫秒后");
            }
            catch (Exception e)
            {
                Log.WriteErr(e);
            }
        }

        /// <summary>
        /// Returns milliseconds until the next run, never negative.
        /// </summary>
        private double GetNextInterval()
        {
            // A failed job, such as one reloaded with Status 2, runs at once.
            if (Status == 2) return 0;

            if (!IsCycle) return FirstRunTime > DateTime.Now ? FirstRunTime.Subtract(DateTime.Now).TotalMilliseconds : 0;

            var vNext = -1.0;
            // A job that never ran counts from FirstRunTime, otherwise from its last run.
            var vDateTime = Status == 0 ? FirstRunTime : LastRunTime;
            switch (CycleType)
            {
                // Types 0 and 1 ignore the base time: Interval 30 with type 1 waits 30000 ms from
                // now.
                case 0:
                    vNext = Interval;
                    break;
                case 1:
                    vNext = Interval * 1000;
                    break;
                case 2:
                    // Steps base + k·Interval for k = 0, 1, 2… until it is not in the past. Base
                    // 10:00, Interval 15, now 10:40: k=3 gives 10:45, so 300000 ms.
                    for (var vI = 0; vNext < 0; vI++)
                        vNext = vDateTime.AddMinutes(Interval * vI).Subtract(DateTime.Now).TotalMilliseconds;
                    break;
                case 3:
                    for (var vI = 0; vNext < 0; vI++)
                        vNext = vDateTime.AddHours(Interval * vI).Subtract(DateTime.Now).TotalMilliseconds;
                    break;
                case 4:
                    for (var vI = 0; vNext < 0; vI++)
                        vNext = vDateTime.AddDays(Interval * vI).Subtract(DateTime.Now).TotalMilliseconds;
                    break;
                case 5:
                    for (var vI = 0; vNext < 0; vI++)
                        vNext = vDateTime.AddDays(Interval * vI * 7).Subtract(DateTime.Now).TotalMilliseconds;
                    break;
                case 6:
                    // AddMonths clamps to month end, so Jan 31 plus one month lands on the last
                    // day of February.
                    for (var vI = 0; vNext < 0; vI++)
                        vNext = vDateTime.AddMonths(Interval * vI).Subtract(DateTime.Now).TotalMilliseconds;
                    break;
            }

            // An unknown CycleType leaves -1, which becomes 0, an immediate run.
            return vNext <= 0 ? 0 : vNext;
        }
    }
}
