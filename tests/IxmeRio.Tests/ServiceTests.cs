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
        public void UnknownActionAnswersErr()
        {
            Assert.Contains("<Root><Err>", ServiceFixture.Ask("Action", "Nothing"));
        }
    }
}
