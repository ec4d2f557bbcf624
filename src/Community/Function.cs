/*
 * Holds shared helpers for the service: reporting task state to a callback URL, saving and loading
 * objects with BinaryFormatter, escaping XML, checking COM ProgIds, starting a batch file, killing
 * processes and copying folder trees. Each helper that runs a process or loads a file catches its
 * own exceptions and logs them, and the rest of the program gets on with its work.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Microsoft.VisualBasic;

namespace Community
{
    /// <summary>
    /// 公共方法
    /// </summary>
    public static class Function
    {
        /// <summary>
        /// 将当前目录设为程序所在目录（服务启动时当前目录不是程序目录）
        /// </summary>
        public static void ChangeBinPath()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>
        /// 向回调地址发送任务状态及备注，地址为空时不发送
        /// </summary>
        public static void SendMSG(string pUrl, string pRemark, int pState)
        {
            if (string.IsNullOrEmpty(pUrl)) return;
            string mResult = "";
            // The remark is percent-escaped, so a null remark throws in Uri.EscapeDataString. The
            // reply written into mResult is never read.
            new HttpService().PostData("State=" + pState + "&Remark=" + Uri.EscapeDataString(pRemark), pUrl, "", "", ref mResult);
        }

        public static void SerializeObjectToFile(object pObj, string pPath)
        {
            using (FileStream mStream = new FileStream(pPath, FileMode.Create))
            {
                new BinaryFormatter().Serialize(mStream, pObj);
            }
        }

        /// <summary>
        /// 文件损坏或无法读取时返回null
        /// </summary>
        public static object DeserializeObjectFromFile(string pPath)
        {
            try
            {
                using (FileStream mStream = new FileStream(pPath, FileMode.Open, FileAccess.Read))
                {
                    // Any failure, whether a missing file, a read error or a broken stream, is
                    // logged and returns null, so callers must check for null.
                    return new BinaryFormatter().Deserialize(mStream);
                }
            }
            catch (Exception e)
            {
                Log.WriteErr(e);
                return null;
            }
        }

        public static string XmlEscape(string pStr)
        {
            if (pStr == null) return "";
            // The ampersand is replaced first so that the entities added later are not escaped
            // again. For example, "a<b" becomes "a&lt;b" and not "a&amp;lt;b".
            return pStr.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        /// <summary>
        /// 是否安装了Acrobat
        /// </summary>
        public static bool AcrobatInstalled()
        {
            return CanCreate("AcroExch.PDDoc");
        }

        /// <summary>
        /// 能否创建指定ProgId的COM对象
        /// </summary>
        public static bool CanCreate(string pProgId)
        {
            try
            {
                // An empty server name makes the COM object on the local machine. Any exception,
                // such as an unregistered ProgId, returns false.
                return Interaction.CreateObject(pProgId, "") != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string GenerateId()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// 执行批处理文件，失败只记录日志
        /// </summary>
        public static void DoBat(string pPath)
        {
            try
            {
                Log.Write("DoBat==>>[" + pPath + "]");
                // The batch file is started without a shell or window, and the method returns
                // without waiting for it to finish.
                Process.Start(new ProcessStartInfo(pPath) { UseShellExecute = false, CreateNoWindow = true });
            }
            catch (Exception e)
            {
                Log.WriteErr(e);
            }
        }

        /// <summary>
        /// 结束指定名称的所有进程
        /// </summary>
        public static void KillProcess(string pName)
        {
            foreach (Process mProcess in Process.GetProcessesByName(pName))
            {
                try
                {
                    mProcess.Kill();
                    // The method waits up to 10 seconds for each process. A failure on one process
                    // is logged and the loop goes on to the next.
                    mProcess.WaitForExit(10 * 1000);
                }
                catch (Exception e)
                {
                    Log.WriteErr(e);
                }
            }
        }

        /// <summary>
        /// 复制文件夹及其子文件夹
        /// </summary>
        public static void CopyDirectory(string pSource, string pTarget)
        {
            if (!Directory.Exists(pTarget)) Directory.CreateDirectory(pTarget);
            foreach (string mFile in Directory.GetFiles(pSource))
                File.Copy(mFile, pTarget + "\\" + Path.GetFileName(mFile), true);
            foreach (string mFolder in Directory.GetDirectories(pSource))
                CopyDirectory(mFolder, pTarget + "\\" + Path.GetFileName(mFolder));
        }
    }
}
