/*
 * Converts a PDF to Flash files by running pdf2swf as a separate process, and lists the files
 * produced. Export writes either one file per page or a single index.swf into the output folder.
 * It succeeds only when the process exits in time with code 0. GetIndex reads that folder and
 * returns the .swf names in page order, joined by a vertical bar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using Community;

namespace PDFHandle
{
    public static class PDF2Swf
    {
        /// <summary>
        /// pdf2swf转换工具所在路径
        /// </summary>
        public static string ExePath = AppDomain.CurrentDomain.BaseDirectory + "bin\\pdf2swf.exe";

        /// <summary>
        /// 将PDF文件转为SWF文件
        /// </summary>
        /// <param name="pInPut">输入PDF文件名称</param>
        /// <param name="pOutPut">输出文件存放目录</param>
        /// <param name="pTimeout">转换超时时长</param>
        /// <param name="pType">转换类型(多页或单页汇总)</param>
        /// <returns></returns>
        public static bool Export(string pInPut, string pOutPut, int pTimeout, FileFormat pType)
        {
            try
            {
                // Same preconditions as PDF2Pic.Export: a missing input returns false, and the
                // folder is created and given a trailing backslash.
                if (!File.Exists(pInPut)) return false;
                if (!Directory.Exists(pOutPut)) Directory.CreateDirectory(pOutPut);
                if (pOutPut.Substring(pOutPut.Length - 1, 1) != "\\") pOutPut += "\\";
                string cmd = string.Empty;
                switch (pType)
                {
                    // pdf2swf replaces % in the output name with the page number, so PageSwf
                    // yields 1.swf, 2.swf and so on, while SingleSwf puts every page into
                    // index.swf. Any other pType leaves cmd empty.
                    case FileFormat.PageSwf: cmd = "\"" + pInPut + "\" -o \"" + pOutPut + "%.swf\" -t -s flashversion=9 -s poly2bitmap"; break;
                    case FileFormat.SingleSwf: cmd = "\"" + pInPut + "\" -o \"" + pOutPut + "index.swf\" -t -s flashversion=9 -s poly2bitmap"; break;
                }
                Log.Write("PDF2Swf.Export==>>[" + cmd + "]");
                Process proc = new Process();
                proc.StartInfo.FileName = ExePath;
                proc.StartInfo.Arguments = cmd;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                proc.Start();
                proc.WaitForExit(pTimeout);
                if (!proc.HasExited)
                {
                    Log.Write("PDF2Swf.Export==>>转换超时");
                    proc.Kill();
                    proc.Close();
                    return false;
                }
                int code = proc.ExitCode;
                proc.Close();
                if (code != 0) return false;
            }
            catch (Exception ex)
            {
                Log.WriteErr(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the lower-cased .swf names in pTraget, sorted by their leading number. Example:
        /// 10.swf, 2.swf and 1.swf give 1.swf|2.swf|10.swf. An empty folder gives an empty string,
        /// and a missing folder throws because there is no catch here.
        /// </summary>
        public static string GetIndex(string pTraget)
        {
            string str = "";
            List<string> fls = new List<string>();
            DirectoryInfo folder = new DirectoryInfo(pTraget);
            foreach (FileInfo file in folder.GetFiles())
            {
                if (file.Extension.ToLower() == ".swf") fls.Add(file.Name.ToLower());
            }
            if (fls.Count > 1) fls.Sort(CompareFileName);
            for (int i = 0; i < fls.Count; i++)
            {
                str += (i == 0 ? "" : "|") + fls[i];
            }
            return str;
        }

        private static int CompareFileName(string x, string y)
        {
            // Page names start with an integer followed by a dot. Example: "10.swf" sorts after
            // "9.swf". A name like index.swf counts as 0 and sorts before the pages.
            int a, b;
            int.TryParse(x.Substring(0, x.IndexOf(".")), out a);
            int.TryParse(y.Substring(0, y.IndexOf(".")), out b);
            // Names with equal numbers compare as equal, such as two non-numeric names that both
            // count as 0; List.Sort is not stable, so their order among themselves is not fixed.
            return (a == b ? 0 : (a > b ? 1 : -1));
        }
    }
}
