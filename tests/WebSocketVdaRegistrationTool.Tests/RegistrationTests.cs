/*
 * Each test gets a fresh registry folder from NewTool, but all tests share one service process and
 * its accumulated output. A test seeds the registry, runs the tool against the service's url, then
 * checks the exit code, the values the tool wrote and the service's log line. Because every run
 * uses its own folder, the values checked can only come from that run.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace Obrotro.WebSocketVdaRegistrationTool.Tests
{
    public class RegistrationTests : IClassFixture<RegistrationServiceFixture>
    {
        private readonly RegistrationServiceFixture service;

        public RegistrationTests(RegistrationServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void RegistersStoresKeysAndSettingsAndRestartsBrokerAgent()
        {
            ToolProcess tool = service.NewTool();

            Assert.Equal((int)ExitCodes.Success, tool.Run(ArgumentTests.GoodArguments(service.Url)));

            // SpinUntil waits because the service's lines are read asynchronously. The newline
            // right after the region shows that no MachineDomainSid was sent, since the service
            // appends it to the same line.
            Assert.True(SpinWait.SpinUntil(() => service.Output.Contains($"Registered machine {ArgumentTests.MachineId} name cpc-001 region westeurope{Environment.NewLine}"), 10000), service.Output);
            using (var rsa = new RSACryptoServiceProvider())
            {
                // Loading the stored private key and exporting its public half proves that the
                // stored PublicKey belongs to the same pair.
                rsa.FromXmlString(tool.GetValue(ToolProcess.WebSocketKey, "PrivateKey"));
                Assert.Equal(rsa.ToXmlString(false), tool.GetValue(ToolProcess.WebSocketKey, "PublicKey"));
            }
            // DateTime.Parse throws, failing the test, if the timestamp is not a readable date.
            DateTime.Parse(tool.GetValue(ToolProcess.WebSocketKey, "PrivateKeyTimeStamp"));
            Assert.Equal(ArgumentTests.CustomerId, tool.GetValue(ToolProcess.WebSocketKey, "CustomerId"));
            Assert.Equal(ArgumentTests.MachineId, tool.GetValue(ToolProcess.WebSocketKey, "VdaHostId"));
            Assert.Equal("wss://site.example", tool.GetValue(ToolProcess.WebSocketKey, "SiteAddress"));
            Assert.Equal("site-1", tool.GetValue(ToolProcess.WebSocketKey, "VirtualSiteId"));
            // This comes from MachineId through ComputerAccountVirtualSid.ToSid. Its bytes 4e 2a
            // 1f 6b give 0x6b1f2a4e, which is 1797204558. The next bytes, 5d 3c 7f 4e, give
            // 0x4e7f3c5d, which is 1316961373.
            Assert.Equal("S-1-12-1-1797204558-1316961373-487365514-1531592494", tool.GetValue(ToolProcess.WebSocketKey, "VirtualSid"));
            Assert.Equal("1", tool.GetValue(ToolProcess.WebSocketKey, "Enabled"));
            // NewTool creates no JoinInfo key, so the join state is NOT_JOINED (0) and the machine
            // counts as not domain joined.
            Assert.Equal("1", tool.GetValue(ToolProcess.WebSocketKey, "NonDomainJoinedMode"));
            Assert.Equal("0", tool.GetValue(ToolProcess.ObrotroControlKey, "AzureADJoinType"));
            // NewTool left Status at 1 (Stopped); 4 (Running) shows the tool started the service
            // again.
            Assert.Equal("4", tool.GetValue(ToolProcess.BrokerAgentKey, "Status"));
        }

        [Fact]
        public void RegistrationViaConnectorStoresEnabledZero()
        {
            ToolProcess tool = service.NewTool();
            // The flag sits under the tool's own key and turns the stored Enabled from 1 to 0.
            tool.SetValue(@"SOFTWARE\Obrotro\WebSocketVdaRegistrationTool", "VdaRegistrationViaConnectorEnabled", 1);

            Assert.Equal((int)ExitCodes.Success, tool.Run(ArgumentTests.GoodArguments(service.Url)));
            Assert.Equal("0", tool.GetValue(ToolProcess.WebSocketKey, "Enabled"));
        }

        [Fact]
        public void InstalledUpgradeAgentIsRestartedToo()
        {
            ToolProcess tool = service.NewTool();
            // A key under Services is all that makes a service installed, so this alone adds the
            // upgrade agent.
            tool.SetValue(@"SYSTEM\CurrentControlSet\Services\ObrotroUpgradeAgent", "Status", 1);

            Assert.Equal((int)ExitCodes.Success, tool.Run(ArgumentTests.GoodArguments(service.Url)));
            Assert.Equal("4", tool.GetValue(@"SYSTEM\CurrentControlSet\Services\ObrotroUpgradeAgent", "Status"));
        }

        [Fact]
        public void HybridJoinedSendsDomainSidAndFailsWhenTheComputerIsNotInTheDirectory()
        {
            const string domainSid = "S-1-5-21-1004336348-1177238915-682003330-1001";
            ToolProcess tool = service.NewTool();
            // A JoinInfo subkey plus a non-empty Tcpip Domain makes GetAzureADJoinedType return
            // HYBRID_AAD_JOINED (2).
            tool.CreateKey(@"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo\5d2a3f1c");
            tool.SetValue(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "Domain", "corp.example");

            // With no entry under ADSupport\Computers, FindThisComputerSid throws, and the test
            // expects InternalError with no key stored.
            Assert.Equal((int)ExitCodes.InternalError, tool.Run(ArgumentTests.GoodArguments(service.Url)));
            Assert.Null(tool.GetValue(ToolProcess.WebSocketKey, "PublicKey"));

            // The second run reuses the same registry folder, now with this computer's SID in the
            // directory.
            tool.SetValue(@"SOFTWARE\Obrotro\ADSupport\Computers", Environment.MachineName, domainSid);
            Assert.Equal((int)ExitCodes.Success, tool.Run(ArgumentTests.GoodArguments(service.Url)));
            Assert.True(SpinWait.SpinUntil(() => service.Output.Contains("MachineDomainSid " + domainSid), 10000), service.Output);
            // In hybrid mode the host id becomes the machine id, a dash, then the domain SID.
            Assert.Equal(ArgumentTests.MachineId + "-" + domainSid, tool.GetValue(ToolProcess.WebSocketKey, "VdaHostId"));
            Assert.Equal("0", tool.GetValue(ToolProcess.WebSocketKey, "NonDomainJoinedMode"));
            Assert.Equal("2", tool.GetValue(ToolProcess.ObrotroControlKey, "AzureADJoinType"));
        }

        [Theory]
        [InlineData(ArgumentTests.Token, "other-token", ExitCodes.TokenInvalid)]
        [InlineData(ArgumentTests.UserId, "other-user", ExitCodes.InvalidArgument)]
        [InlineData("/register", "/unregister", ExitCodes.InternalError)]
        public void RefusedRegistrationStoresNoKey(string goodText, string otherText, ExitCodes expected)
        {
            ToolProcess tool = service.NewTool();
            string[] args = ArgumentTests.GoodArguments(service.Url).Select(a => a.Replace(goodText, otherText)).ToArray();

            Assert.Equal((int)expected, tool.Run(args));
            Assert.Null(tool.GetValue(ToolProcess.WebSocketKey, "PublicKey"));
        }
    }
}
