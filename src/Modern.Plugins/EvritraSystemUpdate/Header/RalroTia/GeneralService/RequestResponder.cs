using System;
using System.Threading.Tasks;

using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Plugins.SystemUpdatePlugin.Properties;
using Evritra.Modern.Plugins.SystemUpdatePlugin.AppData;
using Evritra.Modern.Plugins.SystemUpdatePlugin.Managers.ComponentManager;
using Evritra.Modern.Plugins.SystemUpdatePlugin.Managers.EventsManager;
using Evritra.Modern.Plugins.SystemUpdatePlugin.Common.Logging;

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
