/*
 * Resolves the provider a manager depends on in two steps. The manager's Properties map a Lexicon
 * key to a provider name, and the providers dictionary maps that name to an instance. A missing
 * property and a missing name throw NotAcceptable with different messages. A provider of the wrong
 * type comes back as null.
 */
using Microsoft.AzurePercept.Agents.Common;
using Microsoft.AzurePercept.Agents.Core.Models;
using Microsoft.AzurePercept.Agents.Core.Providers;
using Microsoft.AzurePercept.Agents.Core.Providers.Devices;
using System.Collections.Generic;
using Core.Providers.Devices;


namespace Microsoft.AzurePercept.Agents.Core.Managers
{
    public class ManagerBase
    {
        protected IOnvifCameraProvider GetOnvifCameraProvider(ManagerConfig config, Dictionary<string, IProvider> providers)
        {
            // The config must name the provider under the Lexicon key; an entry under any other
            // key is not found.
            if (config.Properties.ContainsKey(Lexicon.ProviderOnvifCamera))
            {
                if (providers.ContainsKey(config.Properties[Lexicon.ProviderOnvifCamera]))
                {
                    // The "as" cast gives null instead of throwing when the registered provider
                    // has another interface.
                    return providers[config.Properties[Lexicon.ProviderOnvifCamera]] as IOnvifCameraProvider;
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
            // Same two-step lookup as the camera provider, but under the device-information
            // Lexicon key.
            if (config.Properties.ContainsKey(Lexicon.ProviderDeviceInformation))
            {
                if (providers.ContainsKey(config.Properties[Lexicon.ProviderDeviceInformation]))
                {
                    return providers[config.Properties[Lexicon.ProviderDeviceInformation]] as IDeviceInformationProvider;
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
