/*
 * Runs office conversions end to end: LibreOffice builds a two-page source document, QueueIn hands
 * it to the service, and QueueTests.WaitUntilDone waits for the final callback and an empty queue.
 * Each test then checks the callback sequence and the files in the save folder, named after the
 * source file plus "-" and the format.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace IxmeRio.Tests
{
    [Collection("Service")]
    public class OfficeTests
    {
        /// <summary>
        /// Makes an office document with LibreOffice, from HTML (Writer formats) or from a PDF (Impress).
        /// </summary>
        private static string MakeDocument(string pName)
        {
            // The second paragraph is forced onto a new page, so Writer output has exactly two
            // pages.
            string html = Path.Combine(ServiceFixture.Work, Path.GetFileNameWithoutExtension(pName) + ".html");
            File.WriteAllText(html, "<html><body><p>First page words</p><p style=\"page-break-before: always\">Second page words</p></body></html>");
            // Slides come from a two-page PDF opened through Impress's PDF import; .docx uses the
            // Word 2007 filter and any other name gets odt.
            string source = Path.GetExtension(pName) == ".pptx" ? ServiceFixture.MakePdf(Path.GetFileNameWithoutExtension(pName) + ".pdf", "Slide one", "Slide two") : html;
            string filter = Path.GetExtension(pName) == ".pptx" ? "--infilter=impress_pdf_import --convert-to pptx" : Path.GetExtension(pName) == ".docx" ? "--convert-to \"docx:MS Word 2007 XML\"" : "--convert-to odt";
            ServiceFixture.Run("soffice", "--headless " + filter + " --outdir \"" + ServiceFixture.Work + "\" \"" + source + "\"");
            // soffice keeps the source's base name and swaps the extension, so pName must end in
            // .docx, .pptx or .odt for this path to exist.
            return Path.Combine(ServiceFixture.Work, pName);
        }

        private static string Convert(string pSource, string pFormat, CallBack pCallBack)
        {
            // For example, two.docx converted to PageSwf is saved under Work/two.docx-PageSwf.
            string save = Path.Combine(ServiceFixture.Work, Path.GetFileName(pSource) + "-" + pFormat);
            ServiceFixture.Ask("Action", "QueueIn", "FullPath", pSource, "SavePath", save, "FileFormat", pFormat, "CallBackUrl", pCallBack.Url);
            QueueTests.WaitUntilDone(pCallBack);
            return save;
        }

        [Fact]
        public void DocxToPageSwfThroughOpenOffice()
        {
            using (CallBack callBack = new CallBack())
            {
                string save = Convert(MakeDocument("two.docx"), "PageSwf", callBack);
                Assert.Equal("State=1&Remark=转换成功", callBack.Received().Last());
                Assert.Contains("State=0&Remark=开始输出PDF文件", callBack.Received());
                Assert.Equal(new[] { "1.swf", "2.swf", "Index.txt", "List.txt" }, Directory.GetFiles(save).Select(Path.GetFileName).OrderBy(f => f).ToArray());
                // An uncompressed SWF file begins with the bytes FWS.
                Assert.Equal("FWS", new string(File.ReadAllText(Path.Combine(save, "2.swf")).Take(3).ToArray()));
                string text = File.ReadAllText(Path.Combine(save, "Index.txt"));
                // Index.txt opens with the page count, then a marker before each page's text, with
                // CRLF line ends.
                Assert.StartsWith("$COUNT[2]\r\n\r\n$PAGE[1]$\r\n\r\n", text);
                Assert.True(text.IndexOf("First page words") < text.IndexOf("$PAGE[2]$") && text.IndexOf("$PAGE[2]$") < text.IndexOf("Second page words"), text);
                Assert.Equal(new[] { "SourceFiles: two.docx", "SourceType: .docx", "PDFText: Index.txt", "FileIndex: 1.swf|2.swf" }, File.ReadAllLines(Path.Combine(save, "List.txt")));
            }
        }

        [Fact]
        public void OdtToSingleSwf()
        {
            using (CallBack callBack = new CallBack())
            {
                string save = Convert(MakeDocument("single.odt"), "SingleSwf", callBack);
                Assert.Equal("State=1&Remark=转换成功", callBack.Received().Last());
                Assert.True(File.Exists(Path.Combine(save, "index.swf")));
                Assert.Contains("FileIndex: index.swf", File.ReadAllText(Path.Combine(save, "List.txt")));
            }
        }

        [Fact]
        public void PptxToPictures()
        {
            using (CallBack callBack = new CallBack())
            {
                string save = Convert(MakeDocument("slides.pptx"), "Pic", callBack);
                Assert.Equal("State=1&Remark=转换成功", callBack.Received().Last());
                Assert.Contains("FileIndex: 1.jpg|1.png|2.jpg|2.png", File.ReadAllText(Path.Combine(save, "List.txt")));
                // The intermediate PDF made from the slides is not left in the save folder.
                Assert.False(File.Exists(Path.Combine(save, "slides.pdf")));
            }
        }

        [Fact]
        public void UnsupportedExtensionFailsAndIsKept()
        {
            string source = Path.Combine(ServiceFixture.Work, "notes.xyz");
            File.WriteAllText(source, "no converter takes this");
            using (CallBack callBack = new CallBack())
            {
                string save = Convert(source, "Pic", callBack);
                Assert.Equal("State=2&Remark=文件转换为PDF失败", callBack.Received().Last());
                Assert.False(Directory.Exists(save));
                // The fixture empties ErrorFile at start, so exactly one kept copy is expected,
                // its name ending in _notes.xyz.
                Assert.Single(Directory.GetFiles(ServiceFixture.Root + "ErrorFile", "*_notes.xyz"));
            }
        }
    }
}
