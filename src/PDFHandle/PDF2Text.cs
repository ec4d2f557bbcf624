/*
 * Extracts text from PDF files through the Acrobat COM objects, created late-bound by ProgID. The
 * string Export opens the document and clamps an optional page range. For each page it selects the
 * words and appends their text after a page marker. The file Export writes that string to disk,
 * and GetPageNumber returns the page count or -1. The COM objects live in static fields that each
 * call reassigns.
 */
using System;
using System.IO;
using Community;
using Microsoft.VisualBasic;
using System.Runtime.InteropServices;
using Acrobat;

namespace PDFHandle
{
    public static class PDF2Text
    {
        /// <summary>
        /// Shared by every method of the class; GetPageNumber and the string Export both overwrite
        /// mPdfDoc and release it with ReleaseComObject when they finish normally.
        /// </summary>
        private static CAcroPDDoc mPdfDoc;
        private static CAcroPDPage mPdfPage;
        private static CAcroHiliteList mCAcroHiliteList;
        private static CAcroPoint mPdfPoint;

        /// <summary>
        /// 将PDF文件转为文本文件
        /// $PAGE[N]$标记页码
        /// </summary>
        /// <param name="pInPut">输入PDF文件名称</param>
        /// <param name="pOutPut">输出文本文件</param>
        /// <param name="pPage">仅转换指定范围页</param>
        /// <returns></returns>
        public static bool Export(string pInPut, string pOutPut, params int[] pPage)
        {
            try
            {
                // The output path must contain a backslash; otherwise Substring throws and the
                // method returns false. File.WriteAllText without an encoding writes UTF-8 with no
                // byte order mark.
                string pth = pOutPut.Substring(0, pOutPut.LastIndexOf("\\"));
                if (!Directory.Exists(pth)) Directory.CreateDirectory(pth);
                string txtOut = Export(pInPut, pPage);
                // Null, from a failed open or an error, and an empty text both count as failure,
                // and no file is written.
                if (string.IsNullOrEmpty(txtOut)) return false;
                File.WriteAllText(pOutPut, txtOut);
                Log.Write("PDF2Text.Export==>>[" + pInPut + "]==>>[" + pOutPut + "]");
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteErr(ex);
                return false;
            }
        }

        /// <summary>
        /// 获取PDF文件的页数
        /// </summary>
        /// <param name="pInPut">输入PDF文件名称</param>
        /// <returns></returns>
        public static int GetPageNumber(string pInPut)
        {
            try
            {
                // A file that Open rejects and any other failure are logged and reported as -1, so
                // -1 is the only error value.
                mPdfDoc = (CAcroPDDoc)Interaction.CreateObject("AcroExch.PDDoc", "");
                //如果打开PDF文档
                if (!mPdfDoc.Open(pInPut))
                {
                    Marshal.ReleaseComObject(mPdfDoc);
                    //抛出异常
                    throw new FileNotFoundException();
                }
                int num = mPdfDoc.GetNumPages();
                mPdfDoc.Close();
                Marshal.ReleaseComObject(mPdfDoc);
                return num;
            }
            catch (Exception ex)
            {
                Log.WriteErr(ex);
                return -1;
            }
        }

        /// <summary>
        /// 将PDF文件转换为文本字符串
        /// </summary>
        /// <param name="pInPut">输入PDF文件名称</param>
        /// <param name="pPage">仅转换指定范围页</param>
        /// <returns></returns>
        public static string Export(string pInPut, params int[] pPage)
        {
            try
            {
                Log.Write("PDF2Text.Export==>>[" + pInPut + "]");
                mPdfDoc = (CAcroPDDoc)Interaction.CreateObject("AcroExch.PDDoc", "");
                //如果打开PDF文档
                if (!mPdfDoc.Open(pInPut))
                {
                    Marshal.ReleaseComObject(mPdfDoc);
                    //抛出异常
                    throw new FileNotFoundException();
                }
                int begin = 0;
                int end = mPdfDoc.GetNumPages();

                // This early return still passes through finally, so the KillProcess call and the
                // pause happen here too.
                if (end == -1) return null;
                // 指定转换范围
                if (pPage.Length == 1)
                {
                    if (pPage[0] < 1) pPage[0] = 1;
                    if (pPage[0] > end) pPage[0] = end;
                    begin = pPage[0] - 1;
                    end = pPage[0];
                }
                else if (pPage.Length == 2)
                {
                    if (pPage[0] < 1) pPage[0] = 1;
                    if (pPage[0] > end) pPage[0] = end;
                    if (pPage[1] < pPage[0]) pPage[1] = pPage[0];
                    if (pPage[1] > end) pPage[1] = end;
                    begin = pPage[0] - 1;
                    end = pPage[1];
                }

                // begin is zero-based and end exclusive. $COUNT[n] is added only before page index
                // 0, so it appears only when the range starts at page 1. Each page then gets
                // $PAGE[n]$ with its one-based number, with two CRLF pairs on each side.
                string pText = "";
                // 逐页转换
                for (int pageIdx = begin; pageIdx < end; pageIdx++)
                {
                    //页码标记
                    pText += (pageIdx == 0 ? "$COUNT[" + mPdfDoc.GetNumPages() + "]" : "") + "\r\n\r\n$PAGE[" + (pageIdx + 1) + "]$\r\n\r\n";
                    mPdfPage = mPdfDoc.AcquirePage(pageIdx) as CAcroPDPage;
                    mPdfPoint = mPdfPage.GetSize() as CAcroPoint;
                    mCAcroHiliteList = (CAcroHiliteList)Interaction.CreateObject("acroexch.hilitelist", "");
                    // The highlight list covers word offsets 0 through 32767 of the page, and
                    // CreatePageHilite turns it into a text selection of those words. Their texts
                    // are appended back to back with nothing added between them.
                    mCAcroHiliteList.Add(0, 32767);
                    CAcroPDTextSelect mPdfTextSelect = mPdfPage.CreatePageHilite(mCAcroHiliteList) as CAcroPDTextSelect;
                    int n = 0;
                    while (n < mPdfTextSelect.GetNumText())
                    {
                        pText += mPdfTextSelect.GetText(n);
                        ++n;
                    }
                    // Each page's objects are released before the next page is acquired.
                    Marshal.ReleaseComObject(mPdfTextSelect);
                    Marshal.ReleaseComObject(mPdfPoint);
                    Marshal.ReleaseComObject(mPdfPage);
                    Marshal.ReleaseComObject(mCAcroHiliteList);
                }
                mPdfDoc.Close();
                Marshal.ReleaseComObject(mPdfDoc);
                return pText;
            }
            catch (Exception ex)
            {
                Log.WriteErr(ex);
                return null;
            }
            finally
            {
                // Runs after every call of this overload, successful or not, so each call takes at
                // least 500 ms.
                Function.KillProcess("acrobat");
                System.Threading.Thread.Sleep(500);
            }
        }
    }
}
