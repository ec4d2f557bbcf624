/*
 * Serializable settings for one site backup job: paths, service names, schedule, sign file name
 * and archive key, read by BackUp and CheckFile.
 */
using System;

namespace WebAutoBack
{
    /// <summary>
    /// Must stay serializable, because BackUp saves a dictionary of these objects to its queue
    /// file.
    /// </summary>
    [Serializable]
    public class WebSite
    {
        private string mBackUpFolder;
        /// <summary>
        /// 0, 1, 2 and 3 reset the sign file yearly, monthly, weekly and daily in BackUp.Do; any
        /// other value never resets it.
        /// </summary>
        private uint mBackMode;
        /// <summary>
        /// Hour and Minute are compared directly with the local clock, so only 0–23 and 0–59 can
        /// ever match.
        /// </summary>
        private int mHour;
        private int mMinute;
        /// <summary>
        /// Lowercased and hashed to form the job's key in BackUp.
        /// </summary>
        private string mWebPath;
        private string mDataPath;
        /// <summary>
        /// A file name inside WebPath, which CheckFile leaves out of the backup.
        /// </summary>
        private string mSignFile;
        private string mWebServerName;
        private string mDataServerName;
        private string mWebName;
        private string mZipKey;

        /// <summary>
        /// 备份路径
        /// </summary>
        public string BackUpFolder { get { return mBackUpFolder; } set { mBackUpFolder = value; } }
        /// <summary>
        /// 备份模式
        /// </summary>
        public uint BackMode { get { return mBackMode; } set { mBackMode = value; } }
        /// <summary>
        /// 备份小时
        /// </summary>
        public int Hour { get { return mHour; } set { mHour = value; } }
        /// <summary>
        /// 备份分钟
        /// </summary>
        public int Minute { get { return mMinute; } set { mMinute = value; } }
        /// <summary>
        /// 站点路径
        /// </summary>
        public string WebPath { get { return mWebPath; } set { mWebPath = value; } }
        /// <summary>
        /// 数据库路径
        /// </summary>
        public string DataPath { get { return mDataPath; } set { mDataPath = value; } }
        /// <summary>
        /// 校验签名文件名
        /// </summary>
        public string SignFile { get { return mSignFile; } set { mSignFile = value; } }
        /// <summary>
        /// 站点系统名称
        /// </summary>
        public string WebServerName { get { return mWebServerName; } set { mWebServerName = value; } }
        /// <summary>
        /// 数据库服务名称
        /// </summary>
        public string DataServerName { get { return mDataServerName; } set { mDataServerName = value; } }
        /// <summary>
        /// 站点名称
        /// </summary>
        public string WebName { get { return mWebName; } set { mWebName = value; } }
        /// <summary>
        /// 压缩密钥
        /// </summary>
        public string ZipKey { get { return mZipKey; } set { mZipKey = value; } }
    }
}
