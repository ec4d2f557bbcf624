/*
 * Renders the pages of a PDF to image files by running Ghostscript as a separate process. Export
 * picks the output device from ImgType and builds a command line with a page-numbered file name in
 * the output folder. It then waits up to the given timeout. It returns true only when the process
 * exits in time with exit code 0.
 */
using System;
using System.IO;
using System.Diagnostics;
using Community;

namespace PDFHandle
{
    public static class PDF2Pic
    {
        /// <summary>
        /// GhostPcript转换工具所在路径
        /// </summary>
        public static string ExePath = AppDomain.CurrentDomain.BaseDirectory + "bin\\gswin32.exe";
        /// <summary>
        /// GS转换格式
        /// </summary>
        public enum ImgType : int { Png24 = 0, PngGray = 1, Png8 = 2, Png4 = 3, PngMono = 4, Jpg = 5 };

        /// <summary>
        /// 将PDF文件转换为图片
        /// </summary>
        /// <param name="pInPut">输入PDF文件名称</param>
        /// <param name="pOutPut">输出文件存放目录</param>
        /// <param name="pTimeout">转换超时时长</param>
        /// <param name="pDpi">像素密度</param>
        /// <param name="pType">输出图片类型</param>
        /// <returns></returns>
        public static bool Export(string pInPut, string pOutPut, int pTimeout, int pDpi, ImgType pType)
        {
            try
            {
                // A missing input returns false without logging. The output folder is created if
                // needed and gets a trailing backslash so the file pattern can be appended.
                if (!File.Exists(pInPut)) return false;
                if (!Directory.Exists(pOutPut)) Directory.CreateDirectory(pOutPut);
                if (pOutPut.Substring(pOutPut.Length - 1, 1) != "\\") pOutPut += "\\";
                string cmd = string.Empty;
                // An ImgType value outside the six cases leaves cmd empty, and Ghostscript is
                // started with no arguments.
                switch (pType)
                {
                    // Ghostscript replaces %d in the -o name with the page number from 1. Example:
                    // pOutPut D:\img, pDpi 150 and Png24 give -sDEVICE=png16m -r150 -o
                    // D:\img\%d.png plus the input, producing 1.png, 2.png and so on.
                    case ImgType.Png24: cmd = "-dNOPAUSE -sDEVICE=png16m -r" + pDpi + " -o \"" + pOutPut + "%d.png\"  \"" + pInPut + "\""; break;
                    case ImgType.PngGray: cmd = "-dNOPAUSE -sDEVICE=pnggray -r" + pDpi + " -o \"" + pOutPut + "%d.png\"  \"" + pInPut + "\""; break;
                    case ImgType.Png8: cmd = "-dNOPAUSE -sDEVICE=png256 -r" + pDpi + " -o \"" + pOutPut + "%d.png\"  \"" + pInPut + "\""; break;
                    case ImgType.Png4: cmd = "-dNOPAUSE -sDEVICE=png16 -r" + pDpi + " -o \"" + pOutPut + "%d.png\"  \"" + pInPut + "\""; break;
                    case ImgType.PngMono: cmd = "-dNOPAUSE -sDEVICE=pngmono -r" + pDpi + " -o \"" + pOutPut + "%d.png\"  \"" + pInPut + "\""; break;
                    case ImgType.Jpg: cmd = "-dNOPAUSE -sDEVICE=jpeg -r" + pDpi + " -o \"" + pOutPut + "%d.jpg\"  \"" + pInPut + "\""; break;
                }
                Log.Write("PDF2Pic.Export==>>[" + cmd + "]");
                Process proc = new Process();
                proc.StartInfo.FileName = ExePath;
                proc.StartInfo.Arguments = cmd;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                proc.Start();
                // Waits at most pTimeout milliseconds, then kills Ghostscript if it is still
                // running. A nonzero exit code is a failed conversion.
                proc.WaitForExit(pTimeout);
                if (!proc.HasExited)
                {
                    Log.Write("PDF2Pic.Export==>>转换超时");
                    proc.Kill();
                    proc.Close();
                    return false;
                }
                // ExitCode is read before Close, because Close frees the process information and
                // the code cannot be read afterwards.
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
    }
}
