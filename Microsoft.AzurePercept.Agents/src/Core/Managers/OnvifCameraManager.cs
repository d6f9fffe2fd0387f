/*
 * ONVIF camera manager that passes each route's request unchanged to the camera provider resolved
 * in Init and returns that provider's response as is. Each handler starts an activity trace named
 * after the request route before it calls the provider. Init must run before any handler, because
 * until then the provider field is null.
 */
using Microsoft.AzurePercept.Agents.Core.Helpers;
using Microsoft.AzurePercept.Agents.Core.Managers;
using Microsoft.AzurePercept.Agents.Core.Models;
using Microsoft.AzurePercept.Agents.Core.Observability;
using Microsoft.AzurePercept.Agents.Core.Providers;
using Core.Providers.Devices;
using System;
using System.Collections.Generic;

namespace Microsoft.AzurePercept.Agents.Core.Managers
{
    public class OnvifCameraManager : ManagerBase, IManager
    {
        /// <summary>
        /// Set from config in Init; null if the named provider does not implement
        /// IOnvifCameraProvider.
        /// </summary>
        private IOnvifCameraProvider onvifCameraProvider;

        public void Init(ManagerConfig config, Dictionary<string, IProvider> providers)
        {
            this.onvifCameraProvider = base.GetOnvifCameraProvider(config, providers);
        }

        public void Poll()
        {
            throw new NotImplementedException();
        }

        public void Reconcil()
        {
            throw new NotImplementedException();
        }

        public AgentResponse OnDiscoverCameras(AgentRequest request)
        {
            // The trace is named after the request's route, so each endpoint's calls can be told
            // apart in observability data.
            AppLogging.StartActivityTrace(request.Route);
            var result = this.onvifCameraProvider.OnDiscoverCameras(request);
            return result;
        }

        public AgentResponse OnGetMediaProfiles(AgentRequest request)
        {
            AppLogging.StartActivityTrace(request.Route);
            var result = this.onvifCameraProvider.OnGetMediaProfiles(request);
            return result;
        }

        public AgentResponse OnGetRTSPStreamUri(AgentRequest request)
        {
            AppLogging.StartActivityTrace(request.Route);
            var result = this.onvifCameraProvider.OnGetRTSPStreamUri(request);
            return result;
        }


        public AgentResponse OnGetDNS(AgentRequest request)
        {
            AppLogging.StartActivityTrace(request.Route);
            var result = this.onvifCameraProvider.OnGetDNS(request);
            return result;
        }

        internal AgentResponse OnGetDeviceInfo( AgentRequest request)
        {
            AppLogging.StartActivityTrace(request.Route);
            var result = this.onvifCameraProvider.OnGetDeviceInfo(request);
            return result;
        }
        internal AgentResponse OnGetVideoSourceConfigs(AgentRequest request)
        {
            AppLogging.StartActivityTrace(request.Route);
            var result = this.onvifCameraProvider.OnGetVideoSourceConfigs(request);
            return result;
        }

        internal AgentResponse OnGetVideoSourceConfig(AgentRequest request)
        {
            AppLogging.StartActivityTrace(request.Route);
            var result = this.onvifCameraProvider.OnGetVideoSourceConfig(request);
            return result;
        }

        internal AgentResponse OnGetSnapShot( AgentRequest request)
        {
            AppLogging.StartActivityTrace(request.Route);
            var result = this.onvifCameraProvider.OnGetSnapShot(request);
            return result;
        }
    }
}
