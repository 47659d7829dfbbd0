/*
 * Answers a download-and-install contract request by passing its command to a new ContractAgent,
 * forwarding the intermediate callback and the cancellation token. It wraps the agent's contract
 * response in a complete broker result at 100 percent with a one-minute keep-alive.
 */
using System;
using System.Threading.Tasks;

using Evritra.Modern.ImController.ImClient.Models;

namespace Evritra.Modern.Plugins.SystemUpdatePlugin.GeneralService
{
    public class RequestResponder
    {
        public async Task<BrokerResponseTask> DownloadAndInstallApplication(ContractRequest contractRequest, Func<string, bool> intermediateResponseFunction, System.Threading.CancellationToken cancellationToken)
        {
            ContractAgent agent = new ContractAgent();

            ContractResponse contractResponse = await agent.DoDownloadCommonApplication(contractRequest.Command, intermediateResponseFunction, cancellationToken);

            return new BrokerResponseTask()
            {
                KeepAliveMinutes = 1,
                IsComplete = true,
                PercentageComplete = 100,
                ContractResponse = contractResponse
            };
        }
    }
}
