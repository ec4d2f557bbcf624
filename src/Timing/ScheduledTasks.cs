/*
 * Keeps an in-memory list of UserTimer jobs in step with the [Timer] table, and lets callers add
 * job rows, delete them and list them as XML. InIt starts a 5-second poll whose handler calls Get.
 * Get purges old finished rows, reads the live rows, arms a UserTimer for each ID not yet in the
 * list, then drops entries that finished or whose rows are gone. A new row only starts running
 * through that scan, so AddToDB takes effect within about one poll. Get and GetXml take the same
 * lock, so their purges and reads never interleave.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Timers;
using Community;

namespace Timing
{
    public static class ScheduledTasks
    {
        /// <summary>
        /// Object that Get and GetXml lock to serialize their table scans and purges.
        /// </summary>
        private static string mLockDB = "Timing.ScheduledTasks";

        /// <summary>
        /// Jobs currently armed in memory. It is changed only inside Get and its call to
        /// RemoveTimer, under mLockDB.
        /// </summary>
        private static List<UserTimer> mTimerLst = new List<UserTimer>();
        private static Timer mTimer;

        /// <summary>
        /// Read on every call, including each poll tick, so it must be set before the first tick, 5
        /// seconds after InIt.
        /// </summary>
        public static string ConnString;
        /// <summary>
        /// Days a finished one-shot row is kept past its LastRunTime before ClearDB deletes it.
        /// </summary>
        public static int DBDataTimeOut = 30;

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, e.g. it's
        /// becomes it''s; a null input gives an empty literal '' once concatenated.
        /// </summary>
        private static string SqlText(string pValue)
        {
            return pValue == null ? null : pValue.Replace("'", "''");
        }

        /// <summary>
        /// Deletes one-shot rows (IsCycle False) with Status 1 whose LastRunTime is at least
        /// DBDataTimeOut days old. With 30, a row last run 31 days ago goes and one run 29 days ago
        /// stays; cyclic or unfinished rows are never touched. Errors are logged and swallowed, so
        /// the caller's own read still runs.
        /// </summary>
        private static void ClearDB()
        {
            var vDB = new DB(ConnString);
            try
            {
                vDB.Open();

                var vSql =
                    "DELETE FROM [Timer] WHERE [IsCycle] = False AND [Status] = 1 AND DateAdd('d', " +
                    DBDataTimeOut + ", [LastRunTime]) <= #" + DateTime.Now + "#";
                var vI = vDB.Excute(vSql);
                if (vI > 0) Log.Write("ClearDB==>>[" + vSql + "]==>>[" + vI + "]");
            }
            catch (Exception e)
            {
                Log.WriteErr(e);
            }
            finally
            {
                vDB.Close();
            }
        }

        /// <summary>
        /// Linear search by ID; it keeps a row that appears on every scan from being armed twice.
        /// </summary>
        private static bool IsExists(UserTimer pUserTimer)
        {
            foreach (var vT in mTimerLst)
                if (vT.ID == pUserTimer.ID)
                    return true;

            return false;
        }

        private static bool IsExists(List<int> pIDList, int pID)
        {
            foreach (var vID in pIDList)
                if (vID == pID)
                    return true;

            return false;
        }

        /// <summary>
        /// Walks backwards so RemoveAt never shifts an entry not yet visited. A one-shot entry
        /// whose in-memory Status is 1 already had its timer closed after its run, so it is only
        /// dropped. Any other entry whose ID is missing from pIDList has lost its row, so its timer
        /// is stopped and closed first. Cyclic jobs and failed one-shots stay while their rows
        /// exist.
        /// </summary>
        private static void RemoveTimer(List<int> pIDList)
        {
            try
            {
                for (var vI = mTimerLst.Count - 1; vI >= 0; vI--)
                {
                    int vID;
                    if (!mTimerLst[vI].IsCycle && mTimerLst[vI].Status == 1)
                    {
                        vID = mTimerLst[vI].ID;
                        mTimerLst.RemoveAt(vI);

                        Log.Write("RemoveTimer==>>从队列中移除已完成任务[" + vID + "]");
                    }
                    else if (!IsExists(pIDList, mTimerLst[vI].ID))
                    {
                        vID = mTimerLst[vI].ID;
                        mTimerLst[vI].MyTimer.Enabled = false;
                        mTimerLst[vI].MyTimer.Close();
                        mTimerLst.RemoveAt(vI);

                        Log.Write("RemoveTimer==>>从队列中移除已删除任务[" + vID + "]");
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteErr(e);
            }
        }

        private static void Get()
        {
            lock (mLockDB)
            {
                var vDB = new DB(ConnString);
                try
                {
                    // List size before loading, so vIdc counts only jobs added by this pass; the
                    // later removals are not subtracted.
                    var vI = mTimerLst.Count;

                    // Runs first on its own connection, so rows it deletes are not read in this
                    // pass.
                    ClearDB();

                    var vIdLst = new List<int>();
                    vDB.Open();
                    // Loads only cyclic rows and rows not yet successful; a finished one-shot row
                    // is never re-armed.
                    var vDataReader = vDB.Read("SELECT " +
                        "[ID],[IsCycle],[CycleType],[Interval],[FirstRunTime],[URL],[HasReturn],[ReturnValue],[ResubmitInterval],[Status],[LastRunTime],[RunCounter],[WebId] " +
                        "FROM [Timer] WHERE IsCycle = True OR Status <> 1");
                    while (vDataReader.Read())
                    {
                        var vUserTimer = new UserTimer(ConnString)
                        {
                            ID = vDataReader.GetInt32(0),
                            IsCycle = vDataReader.GetBoolean(1),
                            CycleType = vDataReader.GetInt32(2),
                            Interval = vDataReader.GetInt32(3),
                            FirstRunTime = vDataReader.GetDateTime(4),
                            URL = vDataReader.GetString(5),
                            HasReturn = vDataReader.GetBoolean(6),
                            ReturnValue = vDataReader.GetValue(7).ToString(),
                            ResubmitInterval = vDataReader.GetInt32(8),
                            Status = vDataReader.GetInt32(9)
                        };
                        // DBNull.ToString() is empty, so a null LastRunTime leaves the property at
                        // DateTime.MinValue.
                        if (!string.IsNullOrEmpty(vDataReader.GetValue(10).ToString()))
                            vUserTimer.LastRunTime = vDataReader.GetDateTime(10);
                        vUserTimer.RunCounter = vDataReader.GetInt32(11);
                        vUserTimer.WebId = vDataReader.GetValue(12).ToString();

                        // For an ID already in the list, the freshly read object is discarded.
                        // Edits to an existing row therefore never reach its running timer, which
                        // keeps its own Status and counters.
                        if (!IsExists(vUserTimer))
                        {
                            vUserTimer.TimerInIt();
                            mTimerLst.Add(vUserTimer);
                        }

                        // Every ID read is recorded, whether armed now or earlier, so RemoveTimer
                        // can tell which entries still have rows.
                        vIdLst.Add(vUserTimer.ID);
                    }
                    vDataReader.Close();

                    var vIdc = mTimerLst.Count - vI;
                    if (vIdc > 0) Log.Write("ScanDB==>>加载数据[" + vIdc + "]条");

                    RemoveTimer(vIdLst);
                }
                catch (Exception e)
                {
                    Log.WriteErr(e);
                }
                finally
                {
                    vDB.Close();
                }
            }
        }

        /// <summary>
        /// Stops the poll while a scan runs, so a slow scan never overlaps the next tick;
        /// re-enabling starts a fresh 5000 ms wait.
        /// </summary>
        private static void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            mTimer.Enabled = false;
            Get();
            mTimer.Enabled = true;
        }

        /// <summary>
        /// The first scan comes 5 seconds after this call, not at once.
        /// </summary>
        public static void InIt()
        {
            try
            {
                mTimer = new Timer()
                {
                    Interval = 5000,
                    AutoReset = true,
                    Enabled = true
                };
                mTimer.Elapsed += TimerElapsed;
            }
            catch (Exception e)
            {
                Log.WriteErr(e);
            }
        }

        /// <summary>
        /// Stores a job row with Status 0 and RunCounter 0; booleans go in as 1/0 and text fields
        /// through SqlText. Returns the new ID, the affected-row count when that is not 1, or -1
        /// after a logged error.
        /// </summary>
        public static int AddToDB(UserTimer pUserTimer)
        {
            var vDB = new DB(ConnString);
            try
            {
                vDB.Open();

                var vSql =
                    "INSERT INTO [Timer] ([IsCycle],[CycleType],[Interval],[FirstRunTime],[URL],[HasReturn],[ReturnValue],[ResubmitInterval],[Status],[RunCounter],[WebId]) VALUES (" +
                        (pUserTimer.IsCycle ? 1 : 0) + "," +
                        pUserTimer.CycleType + "," +
                        pUserTimer.Interval + ",#" +
                        pUserTimer.FirstRunTime + "#,'" +
                        SqlText(pUserTimer.URL) + "'," +
                        (pUserTimer.HasReturn ? 1 : 0) + ",'" +
                        SqlText(pUserTimer.ReturnValue) + "'," +
                        pUserTimer.ResubmitInterval + ",0,0,'" +
                        SqlText(pUserTimer.WebId) + "')";
                var vI = vDB.Excute(vSql);

                // When one row was inserted, the ID this connection just inserted is returned as
                // the new job's ID; otherwise the affected-row count is returned.
                if (vI == 1)
                {
                    vI = (int)vDB.Scalar("SELECT @@IDENTITY");
                }

                Log.Write("AddToDB==>>[" + vSql + "]==>>Id:[" + vI + "]");

                return vI;
            }
            catch (Exception e)
            {
                Log.WriteErr(e);
                return -1;
            }
            finally
            {
                vDB.Close();
            }
        }

        /// <summary>
        /// pId 0 deletes every row of pWebId; any other value deletes that ID only if it belongs to
        /// pWebId. The next scan then stops the matching in-memory timers. Returns rows deleted, or
        /// -1 after a logged error.
        /// </summary>
        public static int DeleteToDB(int pId, string pWebId)
        {
            var vDB = new DB(ConnString);
            try
            {
                vDB.Open();

                var vSql = pId != 0 ? "DELETE FROM [Timer] WHERE [ID] = " + pId + " AND [WebId] = '" + SqlText(pWebId) + "'" : "DELETE FROM [Timer] WHERE [WebId] = '" + SqlText(pWebId) + "'";
                var vI = vDB.Excute(vSql);

                if (vI > 0) Log.Write("ClearDB==>>[" + vSql + "]==>>删除[" + vI + "]条记录");
                return vI;
            }
            catch (Exception e)
            {
                Log.WriteErr(e);
                return -1;
            }
            finally
            {
                vDB.Close();
            }
        }

        /// <summary>
        /// Lists all rows of pWebId when pId is 0 or negative, otherwise the one ID within pWebId.
        /// ClearDB runs first, so expired one-shots are not listed.
        /// </summary>
        public static string GetXml(int pId, string pWebId)
        {
            lock (mLockDB)
            {
                var vDB = new DB(ConnString);
                try
                {
                    var vRes = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Root>";

                    ClearDB();

                    vDB.Open();
                    var vDataReader = vDB.Read("SELECT " +
                        "[ID],[IsCycle],[CycleType],[Interval],[FirstRunTime],[URL],[HasReturn],[ReturnValue],[ResubmitInterval],[Status],[LastRunTime],[RunCounter],[WebId] " +
                        "FROM [Timer]" +
                        (pId <= 0 ? " WHERE [WebId] = '" + SqlText(pWebId) + "'" : " WHERE [ID] = " + pId + " AND [WebId] = '" + SqlText(pWebId) + "'"));

                    var vI = 0;
                    while (vDataReader.Read())
                    {
                        vI++;
                        // The 101st row adds the More element and ends the loop, so at most 100
                        // Timer elements are written.
                        if (vI > 100)
                        {
                            vRes += "<More>记录数量大于100条，本接口最多输出100条记录，要查询更多数据，请直接访问数据库</More>";
                            break;
                        }

                        vRes += "<Timer>";
                        vRes += "<ID>" + vDataReader.GetInt32(0) + "</ID>";
                        vRes += "<IsCycle>" + (vDataReader.GetBoolean(1) ? "1" : "0") + "</IsCycle>";
                        vRes += "<CycleType>" + vDataReader.GetInt32(2) + "</CycleType>";
                        vRes += "<Interval>" + vDataReader.GetInt32(3) + "</Interval>";
                        vRes += "<FirstRunTime>" + vDataReader.GetDateTime(4) + "</FirstRunTime>";
                        // URL, ReturnValue and WebId go through XmlEscape; the numeric, boolean and
                        // date fields are written as they are.
                        vRes += "<URL>" + Function.XmlEscape(vDataReader.GetString(5)) + "</URL>";
                        vRes += "<HasReturn>" + (vDataReader.GetBoolean(6) ? "1" : "0") + "</HasReturn>";
                        vRes += "<ReturnValue>" + Function.XmlEscape(vDataReader.GetValue(7).ToString()) + "</ReturnValue>";
                        vRes += "<ResubmitInterval>" + vDataReader.GetInt32(8) + "</ResubmitInterval>";
                        vRes += "<Status>" + vDataReader.GetInt32(9) + "</Status>";
                        // A null LastRunTime gives an empty element.
                        vRes += "<LastRunTime>" + (string.IsNullOrEmpty(vDataReader.GetValue(10).ToString()) ? "" : vDataReader.GetDateTime(10).ToString()) + "</LastRunTime>";
                        vRes += "<RunCounter>" + vDataReader.GetInt32(11) + "</RunCounter>";
                        vRes += "<WebId>" + Function.XmlEscape(vDataReader.GetValue(12).ToString()) + "</WebId>";
                        vRes += "</Timer>";
                    }

                    vDataReader.Close();

                    vRes += "</Root>";

                    return vRes;
                }
                catch (Exception e)
                {
                    Log.WriteErr(e);
                    // Even on error the caller gets a well-formed document, with the escaped
                    // message in an Err element.
                    return "<?xml version=\"1.0\" encoding=\"utf-8\"?><Root><Err>" + Function.XmlEscape(e.Message) + "</Err></Root>";
                }
                finally
                {
                    vDB.Close();
                }
            }
        }
    }
}
