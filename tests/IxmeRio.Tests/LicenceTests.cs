/*
 * Checks the licence answers of the running service over HTTP: the machine code is 32 upper-case
 * hex digits and repeats on a second call, verification without a dongle answers 0 and logs the
 * feature number, and a feature name with no number is logged as an error while the service keeps
 * answering.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace IxmeRio.Tests
{
    [Collection("Service")]
    public class LicenceTests
    {
        [Fact]
        public void MachineCodeIsStable()
        {
            string code = ServiceFixture.Ask("Action", "GetMCode");
            Assert.Matches("<Root><MCode>[0-9A-F]{32}</MCode></Root>$", code);
            Assert.Equal(code, ServiceFixture.Ask("Action", "GetMCode"));
        }

        [Fact]
        public void VerifyWithoutDongleAnswersZero()
        {
            Assert.Contains("<Result>0</Result>", ServiceFixture.Ask("Action", "Verify", "Name", "F12"));
            Assert.Contains("特征值：12", ServiceFixture.Log());
        }

        [Fact]
        public void MalformedFeatureIsLoggedAndRefused()
        {
            Assert.Contains("<Result>0</Result>", ServiceFixture.Ask("Action", "Verify", "Name", "F"));
            Assert.Matches(@"MCodeManager\.Verify.*==>>\[", ServiceFixture.Log());
            Assert.Contains("<Root>", ServiceFixture.Ask("Action", "View"));
        }

        [Fact]
        public void CheckTimerChecksAtStart()
        {
            // Each .* stays within one line, so the start line, the dongle status line and the
            // check result must be consecutive lines in the log.
            Assert.Matches(@"服务启动\r?\n.*status::::DogNotFound  特征值：0\r?\n.*CT\.Check==>>授权检查\[未通过\]", ServiceFixture.Log());
        }
    }
}
