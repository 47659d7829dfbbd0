/*
 * Checks, each with a fresh PluginHost, the capability list the plug-in gives for Get-Capability
 * and its answer to a command it does not know.
 */
using System.Linq;
using Evritra.Modern.CoreTypes.Contracts.Capabilities.CapabilityResponse;
using Xunit;

namespace RalroTia.Tests
{
    public class CapabilityTests
    {
        [Fact]
        public void GetCapabilityListsTheSixteenCommands()
        {
            var host = new PluginHost();

            var response = host.Request("Get-Capability");

            Assert.Equal("CapabilityResponse", response.ContractResponse.Response.DataType);
            // The typed overload sends the same command again and deserializes its data; a
            // capability can be listed with the value "false", as Set-Proxy is.
            var capabilities = host.Request<CapabilityResponse>("Get-Capability").CapabilityList;
            Assert.Equal(16, capabilities.Length);
            Assert.Contains(capabilities, c => c.Key == "Get-AvailableUpdates" && c.Keyvalue == "true");
            Assert.Contains(capabilities, c => c.Key == "Set-Proxy" && c.Keyvalue == "false");
            Assert.Contains(capabilities, c => c.Key == "Do-CommonDownloadAndInstall");
        }

        [Fact]
        public void UnknownCommandAnswersAnErrorNamingIt()
        {
            var host = new PluginHost();

            var response = host.Request("Get-Nothing");

            // An unknown command still completes, with Error set in place of a contract response.
            Assert.True(response.IsComplete);
            Assert.Null(response.ContractResponse);
            Assert.Contains("Get-Nothing", response.Error.ResultDescription);
        }
    }
}
