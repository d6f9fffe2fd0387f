using Microsoft.AzurePercept.Agents.Common;
using Microsoft.AzurePercept.Agents.Core.Providers;
using Microsoft.AzurePercept.Agents.Core.Providers.Devices;
using System.Collections.Generic;
using Core.Providers.Devices;


namespace Microsoft.AzurePercept.Agents.Core.Managers
{
    public class ManagerBase
    {
        protected global::Core.Providers.Devices.IOnvifCameraProvider GetOnvifCameraProvider(ManagerConfig config, Dictionary<string, IProvider> providers)
        {
            if (config.Properties.ContainsKey("providers.cameras.onvifCamera"))
            {
                if (providers.ContainsKey(config.Properties["providers.cameras.onvifCamera"]))
                {
                    return providers[config.Properties["providers.cameras.onvifCamera"]] as global::Core.Providers.Devices.IOnvifCameraProvider;
                }
                else
                {
                    throw new AgentException(State.NotAcceptable, "onvif camera provider is not supplied");
                }
            }
            else
            {
                throw new AgentException(State.NotAcceptable, "onvif camera provider is not configured");
            }
        }


        protected IDeviceInformationProvider GetDeviceInformationProvider(ManagerConfig config, Dictionary<string, IProvider> providers)
        {
            if (config.Properties.ContainsKey("providers.devices.deviceInformation"))
            {
                if (providers.ContainsKey(config.Properties["providers.devices.deviceInformation"]))
                {
                    return providers[config.Properties["providers.devices.deviceInformation"]] as IDeviceInformationProvider;
                }
                else
                {
                    throw new AgentException(State.NotAcceptable, "device information provider is not supplied");
                }
            }
            else
            {
                throw new AgentException(State.NotAcceptable, "device information provider is not configured");
            }
        }
    }
}
