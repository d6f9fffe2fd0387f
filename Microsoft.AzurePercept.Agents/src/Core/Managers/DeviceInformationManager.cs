/*
 * Serves device information by delegating to the device-information provider that its config
 * names. Init must run first to resolve the provider through ManagerBase, and GetDeviceInformation
 * then wraps the provider's result in a JSON Ok response.
 */
using Microsoft.AzurePercept.Agents.Core.Helpers;
using Microsoft.AzurePercept.Agents.Core.Managers;
using Microsoft.AzurePercept.Agents.Core.Models;
using Microsoft.AzurePercept.Agents.Core.Providers;
using Microsoft.AzurePercept.Agents.Core.Providers.Devices;
using System;
using System.Collections.Generic;

namespace Microsoft.AzurePercept.Agents.Core.Managers
{
    public class DeviceInformationManager : ManagerBase, IManager
    {
        IDeviceInformationProvider deviceInfoProvider;

        public void Init(ManagerConfig config, Dictionary<string, IProvider> providers)
        {
          // May store null if the named provider is not an IDeviceInformationProvider, because the
          // base lookup uses "as".
          this.deviceInfoProvider = base.GetDeviceInformationProvider(config, providers);
        }

        public void Poll()
        {
            throw new NotImplementedException();
        }

        public void Reconcil()
        {
            throw new NotImplementedException();
        }

        public AgentResponse GetDeviceInformation(AgentRequest request)
        {

          var deviceInformation = this.deviceInfoProvider.GetDeviceInformation();
          // A null result still gives an Ok response, with the body "null".
          return RequestHelper.CreateAgentResponse(Common.State.Ok, deviceInformation);
        }

    }
}
