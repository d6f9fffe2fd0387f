/*
 * Serves the ONVIF camera requests; each method takes the agent request and answers with the
 * response body for the camera job it names.
 */
namespace Core.Providers.Devices
{
    using Microsoft.AzurePercept.Agents.Core.Models;

    public interface IOnvifCameraProvider
    {
        AgentResponse OnDiscoverCameras(AgentRequest agentRequest);

        AgentResponse OnGetMediaProfiles(AgentRequest request);

        AgentResponse OnGetRTSPStreamUri(AgentRequest request);

        AgentResponse OnGetDNS(AgentRequest request);

        AgentResponse OnGetDeviceInfo(AgentRequest request);

        AgentResponse OnGetVideoSourceConfigs(AgentRequest request);

        AgentResponse OnGetVideoSourceConfig(AgentRequest request);

        AgentResponse OnGetSnapShot(AgentRequest request);
    }
}
