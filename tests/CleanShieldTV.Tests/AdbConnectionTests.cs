using System;
using System.Net;
using System.Net.Sockets;
using AdbClient;
using Stubs;
using Xunit;

namespace CleanShieldTV.Tests
{
    /// <summary>AdbConnection.RunCommand against the Shield stand-in, one test a branch.</summary>
    public class AdbConnectionTests
    {
        private string storedKey;

        private AdbConnection Connection(int approvalTimeoutMs = 10000) =>
            new AdbConnection(() => storedKey, key => storedKey = key, "tests", approvalTimeoutMs);

        [Fact]
        public void FirstConnectionShowsThePromptAndTheNextSignsWithTheSavedKey()
        {
            using var shield = new ShieldDevice(0, PromptAnswer.Accept);

            Connection().RunCommand("127.0.0.1", shield.Port, "echo first", true, out bool prompted);
            Assert.True(prompted);
            Assert.NotNull(storedKey);
            Connection().RunCommand("127.0.0.1", shield.Port, "echo second", false, out prompted);

            Assert.False(prompted);
            Assert.Equal(1, shield.Prompts);
            Assert.Contains("echo second", shield.Services[1]);
        }

        [Theory]
        [InlineData(PromptAnswer.Accept, false, "NeedsApproval")]
        [InlineData(PromptAnswer.Decline, true, "NotApproved")]
        [InlineData(PromptAnswer.None, true, "NotApproved")]
        public void UnknownKeyWithoutAcceptanceFails(PromptAnswer answer, bool allowPrompt, string failure)
        {
            using var shield = new ShieldDevice(0, answer);

            // The 500 ms timeout lets the unanswered prompt of the None row end quickly as
            // NotApproved. The Accept row forbids the prompt and so fails as NeedsApproval.
            var ex = Assert.Throws<AdbException>(() => Connection(500).RunCommand("127.0.0.1", shield.Port, "echo", allowPrompt, out _));

            Assert.Equal(failure, ex.GetFailure().ToString());
            Assert.Empty(shield.Services);
        }

        [Fact]
        public void ClosedPortIsUnreachable()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            // The port is released, so nothing listens on it and the connection is refused.
            probe.Stop();

            var ex = Assert.Throws<AdbException>(() => Connection().RunCommand("127.0.0.1", port, "echo", true, out _));

            Assert.Equal("Unreachable", ex.GetFailure().ToString());
        }

        [Fact]
        public void StoredKeyThatIsNotBase64FailsBeforeConnecting()
        {
            using var shield = new ShieldDevice(0, PromptAnswer.Accept);
            storedKey = "not a key!";

            Assert.Throws<FormatException>(() => Connection().RunCommand("127.0.0.1", shield.Port, "echo", true, out _));
            // A count of zero shows the stored key is parsed before any socket is opened.
            Assert.Equal(0, shield.Connections);
        }
    }
}
