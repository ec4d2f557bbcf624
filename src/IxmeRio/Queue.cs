/*
 * Runs a persisted, single-worker queue of document conversion tasks. The constructor first
 * removes leftovers recorded in WillDelete.Ser, then reloads pending tasks from Storage.Ser, then
 * starts a 100 ms timer. Each tick runs Do, which peeks at the head task, converts it through
 * ConverFile, cleans intermediates in ClearTempFile and pops it. Push, Remove, View and Pop share
 * the task list under mLockQueu, and all but View write it back to Storage.Ser, so queued work
 * survives a restart. A conversion holds only mLock, which leaves the list open to other callers
 * while a file is processed.
 */
namespace IxmeRio
{
    using Community;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Timers;

    public class Queue
    {
        /// <summary>
        /// These lock names are static, so every Queue instance shares them. mLock serializes
        /// conversions, mLockQueu guards mQueue and its file, and mLockDeleteFile guards the
        /// pending-deletion list while it is replayed at startup.
        /// </summary>
        private static string mLock = "IxmeRio.Queue.mLock";
        private static string mLockDeleteFile = "IxmeRio.Queue.mLockDeleteFile";
        private static string mLockQueu = "IxmeRio.Queue.mLockQueu";
        private List<Community.Task> mQueue;
        private string mWillDelete;
        private static string mWorkRoot;
        private string mQueueFile;
        private static System.Timers.Timer mTimer;
        private string mErrDir;
        /// <summary>
        /// This is a '|'-separated list of default resolutions, used for any task whose own
        /// Resolution is empty.
        /// </summary>
        private string mResolution;

        /// <summary>
        /// This timeout is passed to both picture export and SWF export. The constructor always
        /// replaces the initial value with pTimeOutForPIC.
        /// </summary>
        private int mTimeOutForPIC = 300000;

        public Queue(int pTimeOutForPIC, string pResolution)
        {
            mWorkRoot = AppDomain.CurrentDomain.BaseDirectory;
            mQueueFile = mWorkRoot + @"Storage.Ser";
            mWillDelete = mWorkRoot + @"WillDelete.Ser";
            mErrDir = mWorkRoot + @"ErrorFile";
            mTimeOutForPIC = pTimeOutForPIC;
            mResolution = pResolution;
            this.WillDeleteInIt();
            this.QueueInIt();
            // This must come after QueueInIt, because the first tick reads mQueue.Count through
            // Do.
            this.TimerInIt();
        }

        private void QueueInIt()
        {
            lock (Queue.mLockQueu)
            {
                try
                {
                    if (File.Exists(mQueueFile))
                    {
                        // A file that does not deserialize to a List<Task> is deleted and replaced
                        // by an empty queue. If reading throws instead, the catch only logs, and
                        // mQueue stays null.
                        mQueue = Function.DeserializeObjectFromFile(mQueueFile) as List<Task>;
                        if (mQueue == null)
                        {
                            File.Delete(mQueueFile);
                            mQueue = new List<Task>();
                        }
                        else if (mQueue.Count > 0)
                            Log.Write("QueueInIt==>>加载未完成任务[" + mQueue.Count + "]条");
                    }
                    else
                        mQueue = new List<Task>();
                }
                catch (System.Exception e)
                {
                    Log.WriteErr(e);
                }
            }
        }

        private void TimerInIt()
        {
            try
            {
                mTimer = new System.Timers.Timer();
                // With a 100 ms interval, an idle queue is polled about ten times a second, and Do
                // returns at once while the list is empty.
                mTimer.Interval = 100;
                mTimer.AutoReset = true;
                mTimer.Enabled = true;
                mTimer.Elapsed += new ElapsedEventHandler(this.TimerElapsed);
            }
            catch (System.Exception e)
            {
                Log.WriteErr(e);
            }
        }

        private void WillDeleteInIt()
        {
            List<string> list;
            int i;
            string path;
            lock (Queue.mLockDeleteFile)
            {
                try
                {
                    list = new List<string>();
                    if (File.Exists(mWillDelete))
                    {
                        // If the file holds something other than a List<string>, list is null, so
                        // list.Count throws into the outer catch and the file is left unchanged.
                        list = Function.DeserializeObjectFromFile(mWillDelete) as List<string>;
                        // The loop walks backwards so that RemoveAt(i) never shifts entries still
                        // to be visited. A path that fails to delete is logged and kept, so only
                        // failures are retried at the next start. A path that is neither a file
                        // nor a directory counts as done.
                        for (i = list.Count - 1; i >= 0; i--)
                        {
                            try
                            {
                                path = list[i];
                                if (File.Exists(path))
                                    File.Delete(path);
                                else if (Directory.Exists(path))
                                    Directory.Delete(path, true);
                                Log.Write("WillDeleteInIt==>>[" + path + "]");
                                list.RemoveAt(i);
                            }
                            catch (System.Exception e)
                            {
                                Log.WriteErr(e);
                            }
                        }
                        Function.SerializeObjectToFile(list, mWillDelete);
                    }
                }
                catch (System.Exception e)
                {
                    Log.WriteErr(e);
                }
            }
        }

        private void Do()
        {
            Task pTask;
            // mLock is held for the whole conversion, but mLockQueu is held only to peek. That way
            // Push, View and Remove are not blocked by a long conversion.
            lock (Queue.mLock)
            {
                lock (Queue.mLockQueu)
                {
                    if (mQueue.Count == 0)
                        return;
                    // The head is read, not removed. It leaves Storage.Ser only when Pop runs, so
                    // if the process dies mid-conversion, the task is reloaded and retried on the
                    // next start.
                    pTask = mQueue[0];
                }
                // The finally block runs cleanup and removal even when ConverFile throws, so a
                // failing task cannot hold the head. The exception still propagates to
                // TimerElapsed, which logs it.
                try
                {
                    this.ConverFile(pTask);
                }
                finally
                {
                    this.ClearTempFile(pTask);
                    // Pop gets the name rather than the index, because Remove may already have
                    // taken this task out while it was being converted.
                    this.Pop(pTask.Name);
                }
            }
        }

        /// <summary>
        /// Records the outcome on pTask: State 2 with a reason on any failure, and State 1 only
        /// after the manifest List.txt is written. The stages are source to PDF, optional text
        /// extraction, then either image or SWF export depending on FileFormat. Stage results are
        /// checked through the files they should produce as well as through return values.
        /// </summary>
        private void ConverFile(Task pTask)
        {
            pTask.StartTime = DateTime.Now;
            if (!File.Exists(pTask.FullPath))
            {
                pTask.State = 2;
                pTask.Remark = "源文件不存在";
            }
            else
            {
                pTask.State = 0;
                pTask.Remark = "开始文件转换";
                if (pTask.Extension != ".pdf")
                {
                    pTask.Remark = "开始输出PDF文件";
                    bool isConvert = false;

                    // The first converter is tried only when CheckSetting.OReady is set. An
                    // extension that matches none of the four type checks leaves isConvert false.
                    if (CheckSetting.OReady)
                    {
                        if (CheckSetting.IsPPT(pTask.Extension))
                        {
                            isConvert = PDFHandle.O2PDF.Ppt2PDF(pTask.FullPath, pTask.PDFPath);
                            PDFHandle.O2PDF.Ppt2XML(pTask.FullPath, pTask.SavePath + @"\Index.xml");
                        }
                        else if (CheckSetting.IsDoc(pTask.Extension))
                        {
                            isConvert = PDFHandle.O2PDF.Doc2PDF(pTask.FullPath, pTask.PDFPath);
                        }
                        else if (CheckSetting.IsVSD(pTask.Extension))
                        {
                            isConvert = PDFHandle.O2PDF.Vsd2PDF(pTask.FullPath, pTask.PDFPath);
                        }
                        else if (CheckSetting.IsXLS(pTask.Extension))
                        {
                            isConvert = PDFHandle.O2PDF.Xls2PDF(pTask.FullPath, pTask.PDFPath);
                        }
                    }

                    // This falls back to OO2PDF when the first path was unavailable or failed. Its
                    // return value is ignored, so success is judged below by whether PDFPath
                    // exists.
                    if (!isConvert && CheckSetting.OOReady)
                    {
                        // The remark reports a failure of the first path only when that path was
                        // available.
                        if (CheckSetting.OReady && !isConvert)
                            pTask.Remark = "Office方案输出PDF失败，开始尝试使用Open Office输出";
                        PDFHandle.OO2PDF.File2PDF(pTask.FullPath, pTask.PDFPath);
                    }
                }
                else
                {
                    // A PDF source serves as its own PDF, which is why ClearTempFile deletes
                    // PDFPath only for other extensions.
                    pTask.PDFPath = pTask.FullPath;
                }
                if (File.Exists(pTask.PDFPath))
                {
                    bool extTextSuccess = false;
                    // Text extraction is optional. When it is unavailable or fails, only the
                    // PDFText line is left out of List.txt, and State is not set to 2.
                    if (Function.AcrobatInstalled())
                    {
                        pTask.Remark = "开始提取文本";
                        extTextSuccess = PDFHandle.PDF2Text.Export(pTask.PDFPath, pTask.SavePath + @"\Index.txt", new int[0]);
                        extTextSuccess = extTextSuccess && File.Exists(pTask.SavePath + @"\Index.txt");
                        pTask.Remark = extTextSuccess ? "提取文本成功" : "提取文本失败";
                    }
                    if (pTask.FileFormat == FileFormat.Pic)
                    {
                        pTask.Remark = "开始导出图片";
                        string index = "";
                        string[] definitions = mResolution.Split('|');

                        // Both a PNG set and a JPG set are exported into PICPath. The && skips the
                        // JPG export when the PNG export fails, and either failure sets State 2.
                        if (PDFHandle.PDF2Pic.Export(pTask.PDFPath, pTask.PICPath, mTimeOutForPIC, 300, PDFHandle.PDF2Pic.ImgType.Png24) && PDFHandle.PDF2Pic.Export(pTask.PDFPath, pTask.PICPath, mTimeOutForPIC, 300, PDFHandle.PDF2Pic.ImgType.Jpg))
                        {
                            // A task's own resolutions override the defaults. For example, an
                            // empty pTask.Resolution with mResolution "800|1024" gives
                            // selDefinitions {"800","1024"} and the manifest line "Resolution:
                            // 800|1024".
                            string[] selDefinitions = !string.IsNullOrEmpty(pTask.Resolution) ? pTask.Resolution.Split('|') : definitions;

                            // Handle fills index through ref, and that text becomes the FileIndex
                            // line.
                            if (PDFHandle.FormatImages.Handle(pTask.PICPath, pTask.SavePath, selDefinitions, ref index))
                            {
                                // The manifest has one "Key: value" line per entry, joined by
                                // \r\n. For example, a.ppt yields "SourceFiles: a.ppt" and
                                // "SourceType: .ppt", plus "PPTIndex: Index.xml" only if the XML
                                // file exists.
                                string list = "";
                                list += "SourceFiles: " + pTask.Name;
                                list += "\r\nSourceType: " + pTask.Extension;

                                if (CheckSetting.IsPPT(pTask.Extension) && File.Exists(pTask.SavePath + @"\Index.xml"))
                                    list += "\r\nPPTIndex: Index.xml";

                                if (extTextSuccess)
                                    list += "\r\nPDFText: Index.txt";

                                list += "\r\nResolution: " + (string.IsNullOrEmpty(pTask.Resolution) ? mResolution : pTask.Resolution);
                                list += "\r\nFileIndex: " + index;

                                File.WriteAllText(pTask.SavePath + @"\List.txt", list);
                                // This blocks the worker, still holding mLock, for three seconds
                                // before the task is marked successful.
                                System.Threading.Thread.Sleep(3 * 1000);
                                pTask.State = 1;
                                pTask.Remark = "转换成功";
                            }
                            else
                            {
                                pTask.State = 2;
                                pTask.Remark = "导出图片失败";
                            }
                        }
                        else
                        {
                            pTask.State = 2;
                            pTask.Remark = "导出图片失败";
                        }
                    }
                    else
                    {
                        pTask.Remark = "开始导出SWF";
                        // Every FileFormat other than Pic goes through this SWF branch, and the
                        // format is passed on to the exporter.
                        if (PDFHandle.PDF2Swf.Export(pTask.PDFPath, pTask.SavePath, mTimeOutForPIC, pTask.FileFormat))
                        {
                            string list = "";
                            list += "SourceFiles: " + pTask.Name;
                            list += "\r\nSourceType: " + pTask.Extension;
                            if (CheckSetting.IsPPT(pTask.Extension) && File.Exists(pTask.SavePath + @"\Index.xml"))
                                list += "\r\nPPTIndex: Index.xml";
                            if (extTextSuccess)
                                list += "\r\nPDFText: Index.txt";
                            // Here the index comes from GetIndex reading SavePath, not from a
                            // value returned by the export call.
                            list += "\r\nFileIndex: " + PDFHandle.PDF2Swf.GetIndex(pTask.SavePath);
                            File.WriteAllText(pTask.SavePath + @"\List.txt", list);
                            pTask.State = 1;
                            pTask.Remark = "转换成功";
                        }
                        else
                        {
                            pTask.State = 2;
                            pTask.Remark = "导出SWF失败";
                        }
                    }
                }
                else
                {
                    pTask.State = 2;
                    pTask.Remark = "文件转换为PDF失败";
                }
            }
        }

        /// <summary>
        /// The timer is disabled while Do runs, so ticks never overlap. If Do throws, the catch
        /// logs it, and the timer is enabled again either way.
        /// </summary>
        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                mTimer.Enabled = false;
                this.Do();
            }
            catch (System.Exception exception)
            {
                Log.WriteErr(exception);
            }
            finally
            {
                mTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Runs after every task. It deletes the generated PDF and the picture folder. On State 2
        /// it also deletes the output folder and copies the source into ErrorFile.
        /// </summary>
        private void ClearTempFile(Task pInPut)
        {
            try
            {
                if ((pInPut.Extension != ".pdf") && File.Exists(pInPut.PDFPath))
                    File.Delete(pInPut.PDFPath);
                if (Directory.Exists(pInPut.PICPath))
                    Directory.Delete(pInPut.PICPath, true);
                if (pInPut.State == 2)
                {
                    if (Directory.Exists(pInPut.SavePath))
                        Directory.Delete(pInPut.SavePath, true);
                    if (!Directory.Exists(mErrDir))
                        Directory.CreateDirectory(mErrDir);
                    // The GenerateId prefix keeps repeated failures of one name apart. For
                    // example, a failed report.doc becomes ErrorFile\<id>_report.doc.
                    File.Copy(pInPut.FullPath, mErrDir + @"\" + Function.GenerateId() + "_" + pInPut.Name, true);
                }
            }
            catch (System.Exception e)
            {
                // If any cleanup step throws, whichever of these paths still exist are appended to
                // WillDelete.Ser, so WillDeleteInIt removes them at the next start.
                List<string> list = File.Exists(mWillDelete) ? (Function.DeserializeObjectFromFile(mWillDelete) as List<string>) : new List<string>();

                if (File.Exists(pInPut.PDFPath))
                    list.Add(pInPut.PDFPath);
                if (Directory.Exists(pInPut.PICPath))
                    list.Add(pInPut.PICPath);
                if ((pInPut.State == 2) && Directory.Exists(pInPut.SavePath))
                    list.Add(pInPut.SavePath);
                Function.SerializeObjectToFile(list, mWillDelete);
                Log.WriteErr(e);
            }
        }

        /// <summary>
        /// Removes the head only when its name matches without regard to case, so "Report.DOC"
        /// matches "report.doc". Otherwise the list is left unchanged, but it is still written
        /// back.
        /// </summary>
        private void Pop(string pFileName)
        {
            lock (Queue.mLockQueu)
            {
                if ((mQueue.Count > 0) && (mQueue[0].Name.ToLower() == pFileName.ToLower()))
                    mQueue.RemoveAt(0);
                try
                {
                    Function.SerializeObjectToFile(mQueue, mQueueFile);
                }
                catch (System.Exception e)
                {
                    Log.WriteErr(e);
                }
            }
        }

        /// <summary>
        /// Appends at the tail and saves right away. Duplicate names are accepted. If the save
        /// fails, it is only logged, and the task stays queued in memory only.
        /// </summary>
        public void Push(Task pInPut)
        {

            lock (Queue.mLockQueu)
            {
                try
                {
                    mQueue.Add(pInPut);
                    Function.SerializeObjectToFile(mQueue, mQueueFile);
                }
                catch (System.Exception e)
                {
                    Log.WriteErr(e);
                }
            }
        }


        public string View()
        {
            string str = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Root>";
            lock (Queue.mLockQueu)
            {
                int i = 0;
                while (i < mQueue.Count)
                {
                    // At most 30 entries are listed. For example, with 45 tasks queued, entries 0
                    // to 29 are written, followed by <More>15</More>.
                    if (i >= 30)
                    {
                        str = str + "<More>" + (mQueue.Count - i) + "</More>";
                        break;
                    }
                    str = str + "<File>";
                    str = str + "<No>" + i + "</No>";
                    // Text fields pass through XmlEscape. State and FileFormat are written as they
                    // format by default.
                    str = str + "<Name>" + Function.XmlEscape(mQueue[i].Name) + "</Name>";
                    str = str + "<FullPath>" + Function.XmlEscape(mQueue[i].FullPath) + "</FullPath>";
                    str = str + "<State>" + mQueue[i].State + "</State>";
                    str = str + "<FileFormat>" + mQueue[i].FileFormat + "</FileFormat>";
                    str = str + "<Remark>" + Function.XmlEscape(mQueue[i].Remark) + "</Remark>";
                    str = str + "<CallBackUrl>" + Function.XmlEscape(mQueue[i].CallBackUrl) + "</CallBackUrl>";
                    str = str + "<CreateTime>" + mQueue[i].CreateTime.ToString("yyyy-MM-dd HH:mm:ss") + "</CreateTime>";
                    // An unset StartTime equals DateTime.MinValue and is written as an empty
                    // element.
                    str = str + "<StartTime>" + ((mQueue[i].StartTime > DateTime.MinValue) ? mQueue[i].StartTime.ToString("yyyy-MM-dd HH:mm:ss") : "") + "</StartTime>";
                    str = str + "</File>";
                    i++;
                }
            }

            str = str + "</Root>";
            return str;
        }

        /// <summary>
        /// Matches names without regard to case and lists every match, each with its queue position
        /// in No. When nothing matches, the result is an empty Root.
        /// </summary>
        public string View(string pFileName)
        {
            string str = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Root>";
            lock (Queue.mLockQueu)
            {
                for (int i = 0; i < mQueue.Count; i++)
                {
                    if (mQueue[i].Name.ToLower() == pFileName.ToLower())
                    {
                        str = str + "<File>";
                        str = str + "<No>" + i + "</No>";
                        str = str + "<Name>" + Function.XmlEscape(mQueue[i].Name) + "</Name>";
                        str = str + "<FullPath>" + Function.XmlEscape(mQueue[i].FullPath) + "</FullPath>";
                        str = str + "<State>" + mQueue[i].State + "</State>";
                        str = str + "<FileFormat>" + mQueue[i].FileFormat + "</FileFormat>";
                        str = str + "<Remark>" + Function.XmlEscape(mQueue[i].Remark) + "</Remark>";
                        str = str + "<CallBackUrl>" + Function.XmlEscape(mQueue[i].CallBackUrl) + "</CallBackUrl>";
                        str = str + "<CreateTime>" + mQueue[i].CreateTime.ToString("yyyy-MM-dd HH:mm:ss") + "</CreateTime>";
                        str = str + "<StartTime>" + ((mQueue[i].StartTime > DateTime.MinValue) ? mQueue[i].StartTime.ToString("yyyy-MM-dd HH:mm:ss") : "") + "</StartTime>";
                        str = str + "</File>";
                    }
                }
            }
           
            str = str + "</Root>";
            return str;
        }

        /// <summary>
        /// Drops every task with this name, without regard to case, scanning backwards so that
        /// removals never shift unvisited indices. The rewritten Storage.Ser no longer contains
        /// these tasks.
        /// </summary>
        public void Remove(string pFileName)
        {
            bool removeIsFist;
            int i;
            lock (Queue.mLockQueu)
            {
                removeIsFist = false;
                for (i = mQueue.Count - 1; i >= 0; i--)
                {
                    if (mQueue[i].Name.ToLower() == pFileName.ToLower())
                    {
                        mQueue.RemoveAt(i);
                        if (i == 0)
                            removeIsFist = true;
                    }
                }
                try
                {
                    Function.SerializeObjectToFile(mQueue, mQueueFile);
                }
                catch (System.Exception e)
                {
                    Log.WriteErr(e);
                }
                // This runs only when index 0 matched, which is the task Do is converting or will
                // take next. The batch file runs while mLockQueu is still held.
                if (removeIsFist)
                {
                    //重启当前进程
                    Function.DoBat(mWorkRoot + @"Bat\ReStart.bat");
                }
            }
        }
    }
}
