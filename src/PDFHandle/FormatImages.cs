/*
 * Resizes the numbered page images in a folder into one subfolder per requested size, keeping each
 * aspect ratio, and returns the pages in page order. Handle collects and sorts the files with
 * ComparePage, then calls Scale for every file and size, and only after all of that succeeds does
 * it rewrite pIndex. Any failure, including a file name that isn't a number, is logged and returns
 * false.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Community;

namespace PDFHandle
{
    /// <summary>
    /// 将Ghostscript导出的页面图片按规格缩放
    /// </summary>
    public static class FormatImages
    {
        /// <summary>
        /// 每个规格（"宽,高"或一个数字表示宽高相同）输出到 pSavePath\宽_高\ 下，保持比例缩放到规格之内。
        /// pIndex为按页码排序的页面文件名，以"|"分隔。
        /// </summary>
        public static bool Handle(string pPicPath, string pSavePath, string[] pDefinitions, ref string pIndex)
        {
            try
            {
                List<string> ltFiles = new List<string>();
                // Only the top folder is read, and only .png and .jpg files count.
                foreach (string ltFile in Directory.GetFiles(pPicPath))
                {
                    string ltExt = Path.GetExtension(ltFile).ToLower();
                    if (ltExt == ".png" || ltExt == ".jpg") ltFiles.Add(ltFile);
                }
                // If there are no images, the method returns false and pIndex is left unchanged.
                if (ltFiles.Count == 0) return false;
                ltFiles.Sort(ComparePage);

                foreach (string ltDefinition in pDefinitions)
                {
                    string[] ltSize = ltDefinition.Split(',');
                    int ltWidth = int.Parse(ltSize[0]);
                    // "800,600" gives 800 by 600. With one number such as "500", the first and
                    // last items are the same, so the size is 500 by 500.
                    int ltHeight = int.Parse(ltSize[ltSize.Length - 1]);
                    string ltFolder = pSavePath + "\\" + ltWidth + "_" + ltHeight;
                    if (!Directory.Exists(ltFolder)) Directory.CreateDirectory(ltFolder);
                    foreach (string ltFile in ltFiles)
                        Scale(ltFile, ltFolder + "\\" + Path.GetFileName(ltFile), ltWidth, ltHeight);
                }

                pIndex = "";
                for (int i = 0; i < ltFiles.Count; i++)
                    pIndex += (i == 0 ? "" : "|") + Path.GetFileName(ltFiles[i]);
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteErr(ex);
                return false;
            }
        }

        private static void Scale(string pInPut, string pOutPut, int pWidth, int pHeight)
        {
            // System.Drawing does not map "\" paths, so the images go through streams.
            using (FileStream ltIn = File.OpenRead(pInPut))
            using (Image ltImage = Image.FromStream(ltIn))
            {
                // The smaller ratio fits both sides, and images smaller than the box are enlarged.
                // For example, 1240x1754 into 800,600 gives min(0.645, 0.342) = 0.342 and an
                // output of 424x600.
                double ltScale = Math.Min((double)pWidth / ltImage.Width, (double)pHeight / ltImage.Height);
                // The minimum of 1 keeps a very thin image from rounding to a zero-size Bitmap,
                // which would throw.
                int ltW = Math.Max(1, (int)Math.Round(ltImage.Width * ltScale));
                int ltH = Math.Max(1, (int)Math.Round(ltImage.Height * ltScale));
                using (Bitmap ltBitmap = new Bitmap(ltW, ltH))
                using (Graphics ltGraphics = Graphics.FromImage(ltBitmap))
                using (FileStream ltOut = File.Create(pOutPut))
                {
                    ltGraphics.DrawImage(ltImage, 0, 0, ltW, ltH);
                    ltBitmap.Save(ltOut, Path.GetExtension(pOutPut).ToLower() == ".jpg" ? ImageFormat.Jpeg : ImageFormat.Png);
                }
            }
        }

        private static int ComparePage(string x, string y)
        {
            // 1.png, 2.png ... 10.png: by page number, then by name.
            int a = int.Parse(Path.GetFileNameWithoutExtension(x));
            int b = int.Parse(Path.GetFileNameWithoutExtension(y));
            // Two files with the same page number, such as 1.jpg and 1.png, fall back to an
            // ordinal path comparison, so the order stays fixed.
            return a != b ? a.CompareTo(b) : string.Compare(x, y, StringComparison.Ordinal);
        }
    }
}
