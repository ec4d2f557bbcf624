/*
 * Checks over HTTP that the service logged its start and answers with a complete XML root, and
 * that malformed requests get an <Err> answer naming the problem without queuing anything.
 */
using System.IO;
using Xunit;

namespace IxmeRio.Tests
{
    [Collection("Service")]
    public class ServiceTests
    {
        [Fact]
        public void StartOpensTheListener()
        {
            Assert.Contains("服务启动", ServiceFixture.Log());
            string view = ServiceFixture.Ask("Action", "View");
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?><Root>", view);
            Assert.EndsWith("</Root>", view);
        }

        [Fact]
        public void BadRequestsAnswerErr()
        {
            Assert.Contains("<Root><Err>未知的操作[Nothing]</Err></Root>", ServiceFixture.Ask("Action", "Nothing"));
            Assert.Contains("<Root><Err>缺少参数[FullPath]</Err></Root>", ServiceFixture.Ask("Action", "QueueIn", "SavePath", ServiceFixture.Work, "FileFormat", "Pic"));
            Assert.Contains("<Root><Err>参数格式错误[ID]</Err></Root>", ServiceFixture.Ask("Action", "DeleteTimer", "ID", "x", "WebId", "w"));
            // "tomorrow" is not a date in the yyyy-MM-dd HH:mm:ss form, so the answer only has to
            // be an error.
            Assert.Contains("<Root><Err>", ServiceFixture.Ask("Action", "AddTimer", "IsCycle", "0", "CycleType", "0", "Interval", "0", "FirstRunTime", "tomorrow", "URL", "u", "HasReturn", "0", "ReturnValue", "", "ResubmitInterval", "0", "WebId", "w"));
            // None of the rejected requests may have put a task in the queue.
            Assert.DoesNotContain("<Name>", ServiceFixture.Ask("Action", "View"));
        }
    }
}
