/*
 * Builds one incremental backup of a site folder into a timestamped folder under the backup root,
 * then zips it. The constructor does all the work: it parses the exclusion lists, picks an unused
 * output name, copies the data folder into it and calls Do. Do lists the site files and compares
 * them with an encrypted sign file of relative-path and MD5 pairs kept in the site root. Changed
 * and new files are copied under www, deletions go into a batch script, and the sign file is
 * rewritten only when extraction succeeds. With no sign file, or one that cannot be read, every
 * listed file is copied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Community;

namespace WebAutoBack
{
    /// <summary>
    /// Created by BackUp.Do only for its side effects; no method is called on the instance
    /// afterwards.
    /// </summary>
    public class CheckFile
    {
        #region  定义变量

        /// <summary>
        /// Lowercased exclusion lists: folders and files as root-relative paths that start with the
        /// separator, suffixes as extensions with their dot, and file names as bare names matched
        /// at any depth.
        /// </summary>
        private  List<string> mIgnoreFolder ;
        private  List<string> mIgnoreFile ;
        private  List<string> mIgnoreSuffix ;
        private  List<string> mIgnoreFileName ;
        private string mSignFile;

        /// <summary>
        /// Full paths, in their original case, of every site file that is not excluded; filled by
        /// AddFile.
        /// </summary>
        private List<string> mFileList = new List<string>();
        private string mRoot;
        /// <summary>
        /// Starts as the backup root and becomes the timestamped output folder; the zip is this
        /// path plus .zip.
        /// </summary>
        private string mDiff;
        private string mDataPath;
        private string mZipKey;
        /// <summary>
        /// Key handed to Des when the sign file is encrypted and decrypted; shared by all
        /// instances.
        /// </summary>
        private static string mDesKey = "KEY_HERE";
        #endregion

        #region 初始

		/// <summary>
        /// 初始检查文件
		/// </summary>
        public CheckFile(string pPath, string pOutPutPath, string pIgnoreFolder, string pIgnoreFile, string pIgnoreSuffix, string pIgnoreFileName, string pDataPath,string pSignFile,string pZipKey)
        {
            this.mRoot = pPath;
            this.mRoot = new System.Text.RegularExpressions.Regex("\\\\+$").Replace(this.mRoot, "");
            this.mDiff = pOutPutPath;
            this.mDataPath = pDataPath;
            this.mSignFile = pSignFile;

            // Entries written with / are turned into the platform separator so they compare equal
            // to AddFile's relative paths; the sign file is appended to the file list as /name, so
            // only the copy in the site root is excluded.
            this.mIgnoreFolder = pIgnoreFolder.ToLower().Replace('/', Path.DirectorySeparatorChar).Split('|').ToList<string>();
            //添加标识文件为忽略文件
            this.mIgnoreFile = (pIgnoreFile + "|/" + this.mSignFile).ToLower().Replace('/', Path.DirectorySeparatorChar).Split('|').ToList<string>();
            // Suffix and name lists get no separator conversion; suffixes must include the dot,
            // because they are compared with FileInfo.Extension.
            this.mIgnoreSuffix = pIgnoreSuffix.ToLower().Split('|').ToList<string>();
            this.mIgnoreFileName = pIgnoreFileName.ToLower().Split('|').ToList<string>();
            this.mZipKey = pZipKey;

            try
            {
                //判断压缩包是否重名
                int ltCount = 0;
                // The output name is the current time to the minute. If that folder or its zip
                // already exists, (1), (2) and so on are tried; for example, if X and X.zip exist
                // but X(1) and X(1).zip do not, ltCount ends at 1 and the name becomes X(1).
                mDiff = mDiff + "\\" + String.Format("{0:yyyy_MM_dd_HH_mm}", System.DateTime.Now);
                while (System.IO.Directory.Exists(mDiff + (ltCount == 0 ? "" : "(" + ltCount.ToString() + ")")) ||
                    System.IO.File.Exists(mDiff + (ltCount == 0 ? ".zip" : "(" + ltCount.ToString() + ").zip")))
                {
                    ltCount++;
                }
                if (ltCount > 0) mDiff = mDiff + "(" + ltCount + ")";

                // The data folder is copied in full into data on every run; only the site files
                // are incremental.
                if (!System.IO.Directory.Exists(mDiff))
                    System.IO.Directory.CreateDirectory(mDiff);
                //提取数据
                if (System.IO.Directory.Exists(mDataPath))
                    Function.CopyDirectory(mDataPath, mDiff + "\\data");
                // Runs only once the output folder exists; any exception from here on is logged
                // and the backup is abandoned.
                this.Do();
            }
            catch (System.Exception exp)
            {
                Community.Log.WriteErr(exp);
            }
        }
        #endregion

        #region 方法

		/// <summary>
        /// 执行
		/// </summary>
        private void Do()
        {
            Community.Log.Write("开始加载站点文件:" + mRoot);
            // Fills mFileList first, because both branches below work from that list.
            this.AddFile(this.mRoot);

            // A sign file is present, so only the differences from the previous signature are
            // extracted.
            if (System.IO.File.Exists(this.mRoot + "\\" + this.mSignFile))
                this.CheckSign();
            else
            {
                // First run or reset: sign the current files, then extract every listed file as
                // added, with no modified or deleted entries.
                this.MakeSign();
                //提取失败时删除签名，下次提取全部文件
                if (!this.GetDiffFile(new List<string>(), this.mFileList, new Dictionary<string, string>()))
                    System.IO.File.Delete(this.mRoot + "\\" + this.mSignFile);
            }
        }

		/// <summary>
        /// 添加文件
		/// </summary>
		/// <param name="pFolderPath">文件夹路径</param>
        private void AddFile(string pFolderPath)
        {
            try
            {
                // Missing folders are skipped silently; an exception part-way through logs and
                // stops this folder, but files already added stay in the list.
                if (!System.IO.Directory.Exists(pFolderPath)) return;
                DirectoryInfo ltDirInfo = new DirectoryInfo(pFolderPath);
                FileInfo[] ltFiles = ltDirInfo.GetFiles();
                for (int i = 0; i < ltFiles.Length; i++)
                {
                    FileInfo ltFile = ltFiles[i];
                    // The relative path is the lowercased full path with the lowercased root
                    // removed: root D:\www and file D:\WWW\Img\A.png give \img\a.png, the form the
                    // ignore lists hold.
                    string ltFileName = ltFile.FullName.ToLower().Replace(mRoot.ToLower(), "");
                    if (mIgnoreFile.IndexOf(ltFileName, 0) > -1) continue;
                    if (mIgnoreSuffix.IndexOf(ltFile.Extension.ToLower(), 0) > -1) continue;
                    // The bare name is checked at every depth, unlike mIgnoreFile, which needs the
                    // full relative path.
                    if (mIgnoreFileName.IndexOf(ltFile.Name.ToLower(), 0) > -1) continue;
                    this.mFileList.Add(ltFile.FullName);
                }

                DirectoryInfo[] ltFolders = ltDirInfo.GetDirectories();
                for (int i = 0; i < ltFolders.Length; i++)
                {
                    DirectoryInfo ltFolder = ltFolders[i];
                    string ltFolderName = ltFolder.FullName.ToLower().Replace(mRoot.ToLower(), "");
                    // An ignored folder excludes its whole subtree, because the recursion stops
                    // here.
                    if (this.mIgnoreFolder.IndexOf(ltFolderName, 0) > -1) continue;
                    this.AddFile(ltFolder.FullName);
                }
            }
            catch (System.Exception exp)
            {
                Community.Log.WriteErr(exp);
            }
        }

		/// <summary>
        /// 生成文件签名
		/// </summary>
        private void MakeSign()
        {
            try
            {
                Community.Log.Write("开始生成签名");
                // Any old sign file is removed first so the new one starts empty.
                System.IO.File.Delete(this.mRoot + "\\" + this.mSignFile);
                Community.FileLog ltFile = new Community.FileLog(this.mRoot, this.mSignFile, 10 * 1024 * 1024);
                // Line one is a fresh GUID and line two is the header from WriteLineLog; CheckSign
                // skips these two rows.
                ltFile.WriteLine("GUID{" + Guid.NewGuid().ToString() + "}");
                ltFile.WriteLineLog("开始校验[" + this.mRoot + "]");
                foreach (string ltFile_Path in this.mFileList)
                {
                    //判断文件是否存在，可能会误删
                    if (!System.IO.File.Exists(ltFile_Path)) continue;
                    // Takes as many trailing characters of the real path as the relative path has,
                    // then lowercases them: D:\WWW\Img\A.png with root D:\www gives length 10 and
                    // \img\a.png.
                    int ltCutLength = ltFile_Path.ToLower().Replace(mRoot.ToLower(), "").Length;
                    string ltShortFile_Path = ltFile_Path.Substring(ltFile_Path.Length - ltCutLength, ltCutLength).ToLower();
                    // Each row is the relative path, " || ", then the file's MD5, the format that
                    // CheckSign splits on.
                    ltFile.WriteLine(ltShortFile_Path + " || " + Community.Md5.GetKey(ltFile_Path));
                }
                // Once all rows are written, the whole file is encrypted in place.
                EnCodeSignFile();
            }
            catch (System.Exception exp)
            {
                Community.Log.WriteErr(exp);
                //不留下未加密的部分签名
                System.IO.File.Delete(this.mRoot + "\\" + this.mSignFile);
            }
        }

		/// <summary>
        /// 校验签名
		/// </summary>
        private void CheckSign()
        {
            Community.Log.Write("开始校验签名");
            List<string> ltModify = new List<string>();
            List<string> ltAdded = new List<string>();
            Dictionary<string, string> ltDic = new Dictionary<string, string>();
            try
            {
                // Decrypts the sign file in place; afterwards MakeSign rewrites it encrypted or it
                // is deleted, depending on what GetDiffFile returns.
                DeCodeSignFile();
                string[] ltRows = System.IO.File.ReadAllLines(this.mRoot + "\\" + this.mSignFile);
                for (int i = 2; i < ltRows.Length; i++)//第一行是GUID,第二行是文件头
                {
                    string[] ltItems = ltRows[i].Split(new string[] { " || " }, StringSplitOptions.RemoveEmptyEntries);
                    // A row without " || " or a repeated path throws here, which sends the run to
                    // the catch below and a full extraction.
                    ltDic.Add(ltItems[0], ltItems[1]);
                }
                foreach (string ltFile_Path in this.mFileList)
                {
                    //判断文件是否存在，可能会误删
                    if (!System.IO.File.Exists(ltFile_Path)) continue;
                    string ltMd5 = Md5.GetKey(ltFile_Path);
                    int ltCutLength = ltFile_Path.ToLower().Replace(mRoot.ToLower(), "").Length;
                    string ltShortFile_Path = ltFile_Path.Substring(ltFile_Path.Length - ltCutLength, ltCutLength).ToLower();
                    // Found with the same hash means unchanged and not copied; found with another
                    // hash means modified; not found means added.
                    if (ltDic.ContainsKey(ltShortFile_Path))
                    {
                        if (ltDic[ltShortFile_Path] != ltMd5)
                        {
                            ltModify.Add(ltFile_Path);
                        }
                        ltDic.Remove(ltShortFile_Path);//删除以及存在的，剩余的都是被删除
                    }
                    else
                    {
                        ltAdded.Add(ltFile_Path);
                    }
                }
            }
            catch (System.Exception exp)
            {
                Community.Log.WriteErr(exp);
                //签名无法读取时提取全部文件
                ltModify.Clear();
                // ltAdded now refers to mFileList itself, which GetDiffFile only reads.
                ltAdded = this.mFileList;
                ltDic.Clear();
            }

            // Only a successful extraction earns a new signature; otherwise the sign file is
            // deleted, so the next run starts over with a full copy.
            if (this.GetDiffFile(ltModify, ltAdded, ltDic))
                this.MakeSign();
            else
                System.IO.File.Delete(this.mRoot + "\\" + this.mSignFile);
        }

		/// <summary>
        /// 获取差异文件
		/// </summary>
		/// <param name="pModify">修改文件</param>
		/// <param name="pAdded">新加文件</param>
		/// <param name="pDic">删除文件</param>
		/// <returns>差异文件全部提取时为true</returns>
        private bool GetDiffFile(List<string> pModify, List<string> pAdded, Dictionary<string, string> pDic)
        {
            try
            {
                Community.Log.Write("开始提取文件");
                // Site files go under www inside the output folder, beside the data copy.
                string ltOutPath = mDiff + "\\www";
                if (!System.IO.Directory.Exists(ltOutPath))
                    System.IO.Directory.CreateDirectory(ltOutPath);
                StringBuilder ltBu = new StringBuilder(System.DateTime.Now.ToString());
                ltBu.AppendLine();
                ltBu.AppendLine("提取差异文件:");
                ltBu.AppendLine("===============================修改===============================");
                foreach (string ltItem in pModify)
                {
                    // Unlike in the sign file, the relative path keeps its original case here, so
                    // copied folders keep their names. For example, \Img\A.png splits at index 4
                    // into folder ltOutPath\Img and file A.png, while a root file \a.png gives
                    // index 0 and lands directly in ltOutPath.
                    int ltCutLength = ltItem.ToLower().Replace(mRoot.ToLower(), "").Length;
                    string ltShortFile_Path = ltItem.Substring(ltItem.Length - ltCutLength, ltCutLength);
                    int ltIndex = ltShortFile_Path.LastIndexOf(Path.DirectorySeparatorChar);
                    string ltFileName = ltShortFile_Path.Substring(ltIndex + 1, ltShortFile_Path.Length - ltIndex - 1);
                    string ltFolderName = ltOutPath + ltShortFile_Path.Substring(0, ltIndex);
                    ltBu.AppendLine(ltShortFile_Path);
                    if (!System.IO.Directory.Exists(ltFolderName)) System.IO.Directory.CreateDirectory(ltFolderName);
                    // Overwrite is on, so copying the same path twice only replaces the earlier
                    // copy.
                    System.IO.File.Copy(ltItem, ltFolderName + "\\" + ltFileName, true);
                }
                if (pModify.Count == 0) ltBu.AppendLine("无");
                ltBu.AppendLine("===============================新增===============================");
                foreach (string ltItem in pAdded)
                {
                    // Added files go through the same path splitting and copying as modified ones.
                    int ltCutLength = ltItem.ToLower().Replace(mRoot.ToLower(), "").Length;
                    string ltShortFile_Path = ltItem.Substring(ltItem.Length - ltCutLength, ltCutLength);
                    int ltIndex = ltShortFile_Path.LastIndexOf(Path.DirectorySeparatorChar);
                    string ltFileName = ltShortFile_Path.Substring(ltIndex + 1, ltShortFile_Path.Length - ltIndex - 1);
                    string ltFolderName = ltOutPath + ltShortFile_Path.Substring(0, ltIndex);
                    ltBu.AppendLine(ltShortFile_Path);
                    if (!System.IO.Directory.Exists(ltFolderName)) System.IO.Directory.CreateDirectory(ltFolderName);
                    System.IO.File.Copy(ltItem, ltFolderName + "\\" + ltFileName, true);
                }
                if (pAdded.Count == 0) ltBu.AppendLine("无");
                ltBu.AppendLine("===============================删除===============================");
                // Deleted files cannot be carried by copying, so they are written as a batch
                // script meant to be run from the www folder.
                string ltBatStr = "";
                foreach (string ltShortFile_Path in pDic.Keys)
                {
                    // The first line moves to the script's own folder, so %CD% plus each lowercase
                    // relative path from the sign file names the file to remove; output and errors
                    // are discarded.
                    if (ltBatStr == "") ltBatStr = "cd /d %~dp0";
                    ltBatStr = ltBatStr + "\r\ndel /f/s/q \"%CD%" + ltShortFile_Path + "\" 2>nul>nul";
                    ltBu.AppendLine(ltShortFile_Path);
                }
                if (pDic.Count == 0) ltBu.AppendLine("无");

                // The log is recreated on each run and lists the modified, added and deleted
                // paths, with 无 for an empty section.
                string ltLogFile = "ab_this.log";
                if (System.IO.File.Exists(ltOutPath + "\\" + ltLogFile))
                    System.IO.File.Delete(ltOutPath + "\\" + ltLogFile);
                System.IO.File.AppendAllText(ltOutPath + "\\" + ltLogFile, ltBu.ToString(), Encoding.UTF8);
                // The script's last line deletes the script itself; it is written in the system
                // default encoding, unlike the UTF-8 log.
                if (ltBatStr != "")
                    System.IO.File.AppendAllText(ltOutPath + "\\ab_deletefile.bat", ltBatStr + "\r\ndel /f/s/q \"%CD%\\ab_deletefile.bat\" 2>nul>nul", Encoding.Default);
                //压缩差异文件
                Community.Log.Write("开始压缩备份文件");
                // The output folder is removed only when zipping succeeds; a failed zip keeps the
                // folder and still returns true, so the new signature is written.
                if (ZipClass.Zip(mDiff, mDiff + ".zip", mZipKey))
                {
                    System.IO.Directory.Delete(this.mDiff, true);//删除中间文件
                    Community.Log.Write("压缩备份文件成功");
                }
                else
                    Community.Log.Write("压缩备份文件失败");
                return true;
            }
            catch (System.Exception exp)
            {
                Community.Log.WriteErr(exp);
                return false;
            }
        }

		/// <summary>
        /// 加密标识文件
		/// </summary>
        private void EnCodeSignFile()
        {
            // Reads the whole sign file, encrypts it with mDesKey and overwrites it;
            // DeCodeSignFile is the inverse and must run before the file is read as text.
            string ltPath = this.mRoot + "\\" + this.mSignFile;
            byte[] ltCode = System.IO.File.ReadAllBytes(ltPath);
            byte[] ltNewCode = Des.DESEncrypt(ltCode, mDesKey);
            System.IO.File.WriteAllBytes(ltPath, ltNewCode);
        }
		/// <summary>
        /// 解密文件签名
		/// </summary>
        private void DeCodeSignFile()
        {
            // Replaces the encrypted sign file with its plaintext on disk, which stays there until
            // MakeSign rewrites it or CheckSign deletes it.
            string ltPath = this.mRoot + "\\" + this.mSignFile;
            byte[] ltCode = System.IO.File.ReadAllBytes(ltPath);
            byte[] ltNewCode = Des.DESDecrypt(ltCode, mDesKey);
            System.IO.File.WriteAllBytes(ltPath, ltNewCode);
        }
        #endregion
    }

}
