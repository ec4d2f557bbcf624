/*
 * Appends text to a single log file under a given folder and rotates it by size. Every write
 * method takes the same lock and calls Init, which makes sure the folder and file exist and
 * renames the file aside once it grows past the limit. The method then opens the file in append
 * mode, writes and closes it, so no stream stays open between calls.
 */
using System;
using System.IO;

namespace Community
{
    /// <summary>
    /// 本地日志文件操作类
    /// </summary>
    public class FileLog
    {
        /// <summary>
        /// 组合完整日志文件路径
        /// </summary>
        protected string mFilePath = "";
        /// <summary>
        /// 日志存放文件夹
        /// </summary>
        protected string mFolderPath;
        /// <summary>
        /// 日志文件名
        /// </summary>
        protected string mFileName;
        /// <summary>
        /// 日志文件长度
        /// </summary>
        protected long mFileLength;


        /// <summary>
        /// 锁定
        /// </summary>
        private string mLockstr;
        public virtual string FilePath
        {
            get { return mFilePath; }
        }
        /// <summary>
        /// Returns the configured size limit in bytes, not the current file size; GetFileLength
        /// reads the size from disk.
        /// </summary>
        public virtual long FileLength 
        {
          get {return mFileLength; }
        }
        
        
        public FileLog(string pFolderPath, string pFileName, long pFileLength)
        {
            mFolderPath = pFolderPath;
            mFileName = pFileName;
            mFileLength = pFileLength;
            // The path is joined with a backslash, so folder "C:\logs" and name "app.log" give
            // "C:\logs\app.log".
            mFilePath = mFolderPath + "\\" + mFileName;
            // The path string doubles as the lock object that serializes the writes made through
            // this instance.
            mLockstr = mFilePath;
        }
        /// <summary>
        /// 初始化日志文件
        /// </summary>
        public virtual void Init()
        {
            //如果不存在文件夹则创建
            if (!Directory.Exists(mFolderPath))
            { Directory.CreateDirectory(mFolderPath); }
            //如果不存在文件则创建
            if (!File.Exists(mFilePath))
            {
                StreamWriter sw = File.CreateText(mFilePath);
                sw.Close();
            }
            //检查文件是否大于需求时，将文件进行备份，并结束老文件活动。
            
            long length = new System.IO.FileInfo(mFilePath).Length;
            // Rotation happens only when the size is strictly greater than the limit. With a limit
            // of 1000 and a 1001-byte file, the file is renamed to its path plus ".back.", then
            // the current time with '/', '\' and ':' turned into '-', then ".log", and an empty
            // file is created in its place. Because this check runs before each write, the file
            // can exceed the limit by one write.
            if (length>mFileLength)
            {
                System.IO.File.Move(mFilePath, mFilePath + ".back." + System.DateTime.Now.ToString().Replace("/", "-").Replace("\\", "-").Replace(":", "-") + ".log");
                StreamWriter sw = File.CreateText(mFilePath);
                sw.Close();
            }
        }
        /// <summary>
        /// 写入日志
        /// </summary>
        /// <param name="LogString"></param>
        public virtual void WriteLineLog(string LogString)
        {
            lock (mLockstr)
            {
                Init();
                StreamWriter sw = File.AppendText(mFilePath);
                sw.WriteLine ( DateTime.Now.ToString() + "==>>" + LogString);
                sw.Close();
            }
        }
        public virtual void WriteLog(string LogString)
        {
            lock (mLockstr)
            {
                Init();
                StreamWriter sw = File.AppendText(mFilePath);
                sw.Write(DateTime.Now.ToString() + "==>>" + LogString);
                sw.Close();
            }
        }
        public virtual void WriteLine(string LogString)
        {
            lock (mLockstr)
            {
                Init();
                StreamWriter sw = File.AppendText(mFilePath);
                sw.WriteLine(LogString);
                sw.Close();
            }
        }
        public virtual void Write(string LogString)
        {
            lock (mLockstr)
            {
                Init();
                StreamWriter sw = File.AppendText(mFilePath);
                sw.Write(LogString);
                sw.Close();
            }
        }
        public virtual long GetFileLength()
        {
            return new System.IO.FileInfo ( mFilePath).Length;
        }

    }
}
