/*
 * Tests the conversion queue of the running service through its QueueIn, View, ViewByName and
 * Cancel actions. A test either queues a generated PDF and waits through WaitUntilDone for its
 * final callback and an empty queue, or holds the head task with HoldHead so further tasks stay
 * queued behind it while the view and cancel answers are checked. A held head is released and
 * drained before its test ends.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace IxmeRio.Tests
{
    [Collection("Service")]
    public class QueueTests
    {
        private static string QueueIn(string pFullPath, string pSavePath, string pFormat, string pCallBackUrl, string pResolution = null)
        {
            // Resolution is sent only when given, so leaving it out lets the service's own setting
            // apply.
            return pResolution == null
                ? ServiceFixture.Ask("Action", "QueueIn", "FullPath", pFullPath, "SavePath", pSavePath, "FileFormat", pFormat, "CallBackUrl", pCallBackUrl)
                : ServiceFixture.Ask("Action", "QueueIn", "FullPath", pFullPath, "SavePath", pSavePath, "FileFormat", pFormat, "CallBackUrl", pCallBackUrl, "Resolution", pResolution);
        }

        /// <summary>
        /// Queues a task whose callback is held, so it stays at the head while the test runs.
        /// </summary>
        internal static CallBack HoldHead(string pName)
        {
            CallBack head = new CallBack();
            // Reset before queueing so the listener keeps the service waiting on its first
            // callback; the caller must Set Hold, and Dispose also does, to let the task finish.
            head.Hold.Reset();
            QueueIn(ServiceFixture.MakePdf(pName, "Head"), Path.Combine(ServiceFixture.Work, pName + "-out"), "Pic", head.Url);
            // Waiting for that first callback shows the task is already at the head before the
            // test queues more.
            ServiceFixture.WaitFor(() => head.Received().Length > 0, 60);
            return head;
        }

        internal static void WaitUntilDone(CallBack pCallBack)
        {
            // A body starting with State=1 or State=2 is the final one; the second wait until View
            // lists no <File> lets the next test start with an empty queue.
            ServiceFixture.WaitFor(() => pCallBack.Received().Any(b => b.StartsWith("State=1") || b.StartsWith("State=2")), 120);
            ServiceFixture.WaitFor(() => !ServiceFixture.Ask("Action", "View").Contains("<File>"), 30);
        }

        private static Size SizeOf(string pImage)
        {
            // The nested usings dispose the image before the stream, since Image.FromStream needs
            // the stream open while the image is in use.
            using (FileStream stream = File.OpenRead(pImage))
            using (Image image = Image.FromStream(stream))
                return image.Size;
        }

        [Fact]
        public void PdfToPicturesWritesListAndCallsBack()
        {
            string save = Path.Combine(ServiceFixture.Work, "pic");
            using (CallBack callBack = new CallBack())
            {
                // "200,200|800" asks for two sizes, a 200 by 200 box and, from the single 800, an
                // 800 by 800 box, each saved in a folder named width_height.
                Assert.Contains("<Result>1</Result>", QueueIn(ServiceFixture.MakePdf("two.pdf", "Page one words", "Page two words"), save, "Pic", callBack.Url, "200,200|800"));
                WaitUntilDone(callBack);

                Assert.Equal(new[] { "State=0&Remark=开始文件转换", "State=0&Remark=开始提取文本", "State=0&Remark=提取文本成功", "State=0&Remark=开始导出图片", "State=1&Remark=转换成功" }, callBack.Received());
                Assert.Equal(new[] { "SourceFiles: two.pdf", "SourceType: .pdf", "PDFText: Index.txt", "Resolution: 200,200|800", "FileIndex: 1.jpg|1.png|2.jpg|2.png" }, File.ReadAllLines(Path.Combine(save, "List.txt")));
                Size small = SizeOf(Path.Combine(save, "200_200", "2.png"));
                // The portrait page fits the 200 box by its height, so its width comes out below
                // 200.
                Assert.True(small.Height == 200 && small.Width < 200, small.ToString());
                Assert.Equal(800, SizeOf(Path.Combine(save, "800_800", "1.jpg")).Height);
                Assert.Contains("$PAGE[2]$", File.ReadAllText(Path.Combine(save, "Index.txt")));
                Assert.False(Directory.Exists(Path.Combine(save, "Pic")));
            }
        }

        [Fact]
        public void WithoutResolutionTheSettingApplies()
        {
            string save = Path.Combine(ServiceFixture.Work, "setting");
            using (CallBack callBack = new CallBack())
            {
                QueueIn(ServiceFixture.MakePdf("one.pdf", "One"), save, "Pic", callBack.Url);
                WaitUntilDone(callBack);
                Assert.Contains("Resolution: 160,160|920,920|1920,1920|3000,3000", File.ReadAllText(Path.Combine(save, "List.txt")));
                Assert.Equal(160, SizeOf(Path.Combine(save, "160_160", "1.png")).Height);
                Assert.True(File.Exists(Path.Combine(save, "3000_3000", "1.jpg")));
            }
        }

        [Fact]
        public void MissingSourceFailsAndLeavesTheQueue()
        {
            using (CallBack callBack = new CallBack())
            {
                QueueIn(Path.Combine(ServiceFixture.Work, "none.pdf"), Path.Combine(ServiceFixture.Work, "none"), "Pic", callBack.Url);
                WaitUntilDone(callBack);
                Assert.Equal("State=2&Remark=源文件不存在", callBack.Received().Last());
                // The failed task must be gone from the queue, so ViewByName no longer mentions
                // it.
                Assert.DoesNotContain("none.pdf", ServiceFixture.Ask("Action", "ViewByName", "Name", "none.pdf"));
            }
        }

        [Fact]
        public void ViewShowsTheQueueAndMorePastThirty()
        {
            using (CallBack head = HoldHead("viewhead.pdf"))
            {
                // 31 tasks for a file that does not exist, with no callback URL, wait behind the
                // held head: 32 entries in all.
                for (int i = 0; i < 31; i++)
                    QueueIn(Path.Combine(ServiceFixture.Work, "many.pdf"), Path.Combine(ServiceFixture.Work, "failed"), "PageSwf", "");
                string view = ServiceFixture.Ask("Action", "View");
                Assert.Contains("<No>0</No><Name>viewhead.pdf</Name>", view);
                Assert.Contains("<State>0</State><FileFormat>Pic</FileFormat><Remark>开始文件转换</Remark>", view);
                // View lists at most 30 entries and reports the rest as More: 32 - 30 = 2.
                Assert.Equal(30, view.Split(new[] { "<File>" }, StringSplitOptions.None).Length - 1);
                Assert.Contains("<More>2</More>", view);
                ServiceFixture.Ask("Action", "Cancel", "Name", "many.pdf");
                head.Hold.Set();
                WaitUntilDone(head);
            }
        }

        [Fact]
        public void ViewByNameIgnoresCase()
        {
            using (CallBack head = HoldHead("namehead.pdf"))
            {
                QueueIn(Path.Combine(ServiceFixture.Work, "Report.PDF"), Path.Combine(ServiceFixture.Work, "failed"), "PageSwf", "");
                string view = ServiceFixture.Ask("Action", "ViewByName", "Name", "report.pdf");
                // The queued task sits at position 1, behind the head at 0, and the lower-case
                // lookup still finds Report.PDF.
                Assert.Contains("<No>1</No><Name>Report.PDF</Name>", view);
                Assert.DoesNotContain("namehead.pdf", view);
                head.Hold.Set();
                WaitUntilDone(head);
            }
        }

        [Fact]
        public void CancelRemovesTasksAndRestartsForTheHead()
        {
            using (CallBack head = HoldHead("cancelhead.pdf"))
            {
                QueueIn(Path.Combine(ServiceFixture.Work, "second.pdf"), Path.Combine(ServiceFixture.Work, "failed"), "PageSwf", "");
                QueueIn(Path.Combine(ServiceFixture.Work, "third.pdf"), Path.Combine(ServiceFixture.Work, "failed"), "PageSwf", "");
                Assert.Contains("<Result>1</Result>", ServiceFixture.Ask("Action", "Cancel", "Name", "SECOND.pdf"));
                string view = ServiceFixture.Ask("Action", "View");
                Assert.DoesNotContain("second.pdf", view);
                Assert.Contains("third.pdf", view);
                // Cancelling a task that is not the head runs no restart batch.
                Assert.DoesNotContain("ReStart.bat", ServiceFixture.Log());

                ServiceFixture.Ask("Action", "Cancel", "Name", "cancelhead.pdf");
                Assert.DoesNotContain("cancelhead.pdf", ServiceFixture.Ask("Action", "View"));
                // Cancelling the running head is expected to log the restart batch under Root's
                // Bat folder, written with a backslash.
                Assert.Contains("DoBat==>>[" + ServiceFixture.Root + "Bat\\ReStart.bat]", ServiceFixture.Log());
                head.Hold.Set();
                // third.pdf has no source file and no callback URL, so only the queue view can
                // show that it is done.
                ServiceFixture.WaitFor(() => !ServiceFixture.Ask("Action", "View").Contains("<File>"), 60);
            }
        }
    }
}
