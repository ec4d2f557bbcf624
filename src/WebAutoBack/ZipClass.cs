/*
 * Packs a folder and all its subfolders into one zip file with SharpZipLib's FastZip. A password
 * is set only if one is given, and any error is logged and returns false.
 */
using System;
using Community;
using ICSharpCode.SharpZipLib.Zip;

namespace WebAutoBack
{
    /// <summary>
    /// 压缩文件夹
    /// </summary>
    public static class ZipClass
    {
        /// <summary>
        /// 压缩文件夹内的全部内容，密码不为空时加密
        /// </summary>
        public static bool Zip(string pFolder, string pZipFile, string pPassword)
        {
            try
            {
                FastZip ltZip = new FastZip();
                if (!string.IsNullOrEmpty(pPassword)) ltZip.Password = pPassword;
                // Recursion is on, and the null filter includes every file.
                ltZip.CreateZip(pZipFile, pFolder, true, null);
                return true;
            }
            catch (Exception exp)
            {
                Log.WriteErr(exp);
                return false;
            }
        }
    }
}
