// Stand-in for Adobe Acrobat's COM automation objects (AcroExch.PDDoc, AcroExch.HiliteList and the
// page, point and text selection objects they hand out), which exist only where Acrobat is
// installed. The page count and page sizes come from poppler's pdfinfo and the page text from
// pdftotext, split into words as Acrobat's text selections are. ComObjectProxyAttribute makes every
// object a Mono RCW, so that PDF2Text can release them with Marshal.ReleaseComObject.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Acrobat
{
    [ComObjectProxy, ProgId("AcroExch.PDDoc")]
    public class AcroPDDoc : ContextBoundObject, CAcroPDDoc
    {
        private string mPath;
        private int[] mWidth;
        private int[] mHeight;

        public bool Open(string szFullPath)
        {
            mPath = null;
            string path = szFullPath.Replace('\\', '/');
            if (!File.Exists(path)) return false;
            // One pdfinfo run gives the page count and, with a page range, every page's size.
            string info = Poppler.Run("pdfinfo", "-f 1 -l " + int.MaxValue + " " + Poppler.Quote(path));
            Match pages = info == null ? Match.Empty : Regex.Match(info, @"^Pages:\s+(\d+)", RegexOptions.Multiline);
            if (!pages.Success) return false;
            int count = int.Parse(pages.Groups[1].Value);
            mWidth = new int[count];
            mHeight = new int[count];
            foreach (Match m in Regex.Matches(info, @"^Page\s+(\d+) size:\s+([\d.]+) x ([\d.]+)", RegexOptions.Multiline))
            {
                int i = int.Parse(m.Groups[1].Value) - 1;
                mWidth[i] = (int)Math.Round(double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
                mHeight[i] = (int)Math.Round(double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));
            }
            mPath = path;
            return true;
        }

        public bool Close()
        {
            mPath = null;
            return true;
        }

        /// <summary>-1 when no document is open.</summary>
        public int GetNumPages()
        {
            return mPath == null ? -1 : mWidth.Length;
        }

        /// <summary>nPage is zero-based; null for a page the document does not have.</summary>
        public object AcquirePage(int nPage)
        {
            if (mPath == null || nPage < 0 || nPage >= mWidth.Length) return null;
            return new AcroPDPage(mPath, nPage + 1, mWidth[nPage], mHeight[nPage]);
        }
    }

    [ComObjectProxy]
    public class AcroPDPage : ContextBoundObject, CAcroPDPage
    {
        private readonly string mPath;
        private readonly int mNumber;
        private readonly int mWidth;
        private readonly int mHeight;

        public AcroPDPage(string path, int number, int width, int height)
        {
            mPath = path;
            mNumber = number;
            mWidth = width;
            mHeight = height;
        }

        public object GetSize()
        {
            return new AcroPoint(mWidth, mHeight);
        }

        /// <summary>
        /// Selects the page's words whose indexes the highlight list covers. A word keeps the
        /// white space after it (line ends as "\r\n"), so the selected words put together give the
        /// page's text.
        /// </summary>
        public object CreatePageHilite(object iAcroHiliteList)
        {
            AcroHiliteList hilite = (AcroHiliteList)iAcroHiliteList;
            string text = Poppler.Run("pdftotext", "-f " + mNumber + " -l " + mNumber + " -enc UTF-8 " + Poppler.Quote(mPath) + " -");
            if (text == null) throw new IOException("pdftotext could not read page " + mNumber + " of " + mPath);
            text = text.Replace("\f", "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            List<string> words = new List<string>();
            int index = 0;
            foreach (Match word in Regex.Matches(text, @"\S+\s*"))
            {
                if (hilite.Covers(index)) words.Add(word.Value);
                index++;
            }
            return new AcroPDTextSelect(words);
        }
    }

    /// <summary>A page size in points, as GetSize gives it.</summary>
    [ComObjectProxy]
    public class AcroPoint : ContextBoundObject, CAcroPoint
    {
        internal readonly int x;
        internal readonly int y;

        public AcroPoint(int x, int y)
        {
            this.x = x;
            this.y = y;
        }
    }

    [ComObjectProxy, ProgId("AcroExch.HiliteList")]
    public class AcroHiliteList : ContextBoundObject, CAcroHiliteList
    {
        private readonly List<int[]> mRanges = new List<int[]>();

        public bool Add(short nOffset, short nLength)
        {
            mRanges.Add(new int[] { nOffset, nLength });
            return true;
        }

        internal bool Covers(int index)
        {
            foreach (int[] range in mRanges)
                if (index >= range[0] && index < range[0] + range[1]) return true;
            return false;
        }
    }

    [ComObjectProxy]
    public class AcroPDTextSelect : ContextBoundObject, CAcroPDTextSelect
    {
        private readonly List<string> mText;

        public AcroPDTextSelect(List<string> text)
        {
            mText = text;
        }

        public int GetNumText()
        {
            return mText.Count;
        }

        public string GetText(int nTextIndex)
        {
            return mText[nTextIndex];
        }
    }

    internal static class Poppler
    {
        /// <summary>The tool's standard output (UTF-8), or null when it fails.</summary>
        public static string Run(string tool, string arguments)
        {
            Process proc = new Process();
            proc.StartInfo.FileName = tool;
            proc.StartInfo.Arguments = arguments;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.StandardOutputEncoding = Encoding.UTF8;
            proc.Start();
            var err = proc.StandardError.ReadToEndAsync();
            string output = proc.StandardOutput.ReadToEnd();
            err.Wait();
            proc.WaitForExit();
            return proc.ExitCode == 0 ? output : null;
        }

        public static string Quote(string path)
        {
            return "\"" + path + "\"";
        }
    }
}
