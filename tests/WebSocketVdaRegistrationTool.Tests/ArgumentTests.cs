/*
 * The tests run the built tool as a separate process through ToolProcess and judge it by its exit
 * code, its printed output and what it left in its registry folder. GoodArguments gives a complete
 * valid argument set, which the tests here spoil by text replacement and RegistrationTests reuse
 * with the running service's url.
 */
using System.Linq;
using Xunit;

namespace Obrotro.WebSocketVdaRegistrationTool.Tests
{
    public class ArgumentTests
    {
        /// <summary>
        /// These three values are the ones RegistrationServiceFixture passes to the service, so
        /// only arguments carrying them are accepted.
        /// </summary>
        public const string Token = "token-1", CustomerId = "customer-1", UserId = "user-1";
        /// <summary>
        /// RegistrationTests expects the stored VirtualSid to be derived from this id.
        /// </summary>
        public const string MachineId = "6b1f2a4e-3c5d-4e7f-8a9b-0c1d2e3f4a5b";

        public static string[] GoodArguments(string registrationUrl = "https://localhost:1/register")
        {
            return new[]
            {
                "-RegistrationUrl:" + registrationUrl, "-RegistrationToken:" + Token, "-MachineId:" + MachineId,
                "-MachineName:cpc-001", "-AzureRegionName:westeurope", "-UserId:" + UserId, "-CustomerId:" + CustomerId,
                "-SiteAddress:wss://site.example", "-VirtualSiteId:site-1"
            };
        }

        [Fact]
        public void HelpPrintsUsageAndExitsSuccess()
        {
            var tool = new ToolProcess();
            Assert.Equal((int)ExitCodes.Success, tool.Run("-help"));
            Assert.Contains("Usage: WebSocketVdaRegistrationTool.exe -RegistrationUrl:<url>", tool.Output);
        }

        [Theory]
        [InlineData("-UserId:user-1", "-CustomerId:customer-1")]
        [InlineData("-MachineName:cpc-001", "-MachineName:cpc/001")]
        public void MissingOrMalformedArgumentExitsInvalidArgument(string goodArgument, string replacement)
        {
            // The tool must exit before it contacts any service, so no fixture is needed.
            var tool = new ToolProcess();
            // Status 4 (Running) makes the broker agent service exist, so the spoiled argument is
            // the only fault left.
            tool.SetValue(ToolProcess.BrokerAgentKey, "Status", 4);
            // The first case drops the UserId argument and repeats CustomerId instead; the second
            // puts a slash into the machine name.
            Assert.Equal((int)ExitCodes.InvalidArgument, tool.Run(GoodArguments().Select(a => a.Replace(goodArgument, replacement)).ToArray()));
            Assert.Contains("Error parsing arguments", tool.Output);
        }

        [Fact]
        public void WithoutBrokerAgentServiceExitsBrokerAgentNotFound()
        {
            var tool = new ToolProcess();
            // No registry key is created here, so no BrokerAgent service key exists.
            Assert.Equal((int)ExitCodes.BrokerAgentNotFound, tool.Run(GoodArguments()));
            // A missing PublicKey shows the tool stored nothing before giving up.
            Assert.Null(tool.GetValue(ToolProcess.WebSocketKey, "PublicKey"));
        }
    }
}
