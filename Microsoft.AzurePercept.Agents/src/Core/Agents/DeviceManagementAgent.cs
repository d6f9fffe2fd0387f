/*
 * Device-management agent that builds a device-information manager and an ONVIF camera manager
 * from configuration, then publishes their handlers as nine GET routes under version v1. Init must
 * run before GetEndpoints, because each endpoint binds its handler to a manager field that Init
 * assigns. Each request then goes through the RouteHandler from AgentBase into the manager method
 * and on to that manager's provider.
 */
using Microsoft.AzurePercept.Agents.Common;
using Microsoft.AzurePercept.Agents.Core.Models;
using Microsoft.AzurePercept.Agents.Core.Observability;
using Microsoft.AzurePercept.Agents.Core.Providers;
using Microsoft.AzurePercept.Agents.Core.Providers.Devices;
using System;
using System.Collections.Generic;
using Microsoft.AzurePercept.Agents.Core.Managers;

namespace Microsoft.AzurePercept.Agents.Core.Agents
{
    /// <summary>
    /// Inherits the processors and the manager list from AgentBase; the two typed fields below give
    /// direct access for building endpoints.
    /// </summary>
    public class DeviceManagementAgent : AgentBase, IAgent
    {
        /// <summary>
        /// Assigned only in Init, when a "managers.deviceInformation" entry is present; if the
        /// config has two such entries, the later one replaces this field, but both stay in
        /// myManagers.
        /// </summary>
        DeviceInformationManager deviceInformationManager = null;
        OnvifCameraManager onvifCameraManager = null;

        /// <summary>
        /// Binding a handler to a manager field that is still null throws here. So both manager
        /// types must appear in the config, and Init must have run before endpoints are requested.
        /// </summary>
        public Endpoint[] GetEndpoints()
        {
            // The array size must match the assignments below; adding a route without enlarging
            // the array goes out of bounds, and a larger array leaves null slots.
            var endpoints = new Endpoint[9];

            // GetDeviceInformation
            endpoints[0] = new Endpoint()
            {
                Route = "deviceManagement/deviceInformation",
                Methods = new Method[]{new Method()
                {
                    Name="GET",
                    Description="Get device information of the target device."
                }},
                Version = "v1",
                Handler = this.NewRouteHandler(this.deviceInformationManager.GetDeviceInformation)
            };

            // OnDiscoverCameras
            endpoints[1] = new Endpoint()
            {
                Route = "deviceManagement/sensors/cameras/discovery",
                Methods = new Method[]{new Method()
                {
                    Name="GET",
                    Description="Discover available ONVIF IP cameras, return Id(uuid), Hardware Model, Camera Name(if configured), Location(if configured), Scope Uri and the DeviceService address(Xaddrs). " + 
                    "Optional parameter: Timeout, which is to define the duration of discovery."
                }},
                Version = "v1",
                Handler = this.NewRouteHandler(this.onvifCameraManager.OnDiscoverCameras)
            };

            // OnGetRTSPStreamUri
            endpoints[2] = new Endpoint()
            {
                Route = "deviceManagement/sensors/cameras/rtspstreamuri",
                Methods = new Method[]{new Method()
                {
                    Name="GET",
                    Description="Given a set of ip, username, password and media profile token, return the rtsp stream uri."
                }},
                Version = "v1",
                Handler = this.NewRouteHandler(this.onvifCameraManager.OnGetRTSPStreamUri)
            };
            // The route descriptions imply a call order for clients: this route lists the media
            // profiles, and rtspstreamuri and snapshot each take one of their tokens.
            endpoints[3] = new Endpoint()
            {
                Route = "deviceManagement/sensors/cameras/mediaprofiles",
                Methods = new Method[]{new Method()
                {
                    Name="GET",
                    Description="Given a set of ip, username and password, return the current configured media profiles."
                }},
                Version = "v1", 
                Handler = this.NewRouteHandler(this.onvifCameraManager.OnGetMediaProfiles)
            };


            endpoints[4] = new Endpoint()
            {
                Route = "deviceManagement/sensors/cameras/dnsinfo",
                Methods = new Method[]{new Method()
                {
                    Name="GET",
                    Description="Given a set of ip, username and password, return the dns settings."
                }},
                Version = "v1",
                Handler = this.NewRouteHandler(this.onvifCameraManager.OnGetDNS)
            };
            endpoints[5] = new Endpoint()
            {
                Route = "deviceManagement/sensors/cameras/deviceinfo",
                Methods = new Method[]{new Method()
                {
                    Name="GET",
                    Description="Given a set of ip, username and password, return the current device information."
                }},
                Version = "v1",
                Handler =  this.NewRouteHandler(this.onvifCameraManager.OnGetDeviceInfo)
            };
            endpoints[6] = new Endpoint()
            {
                Route = "deviceManagement/sensors/cameras/videosourceconfigs",
                Methods = new Method[]{new Method()
                {
                    Name="GET",
                    Description="Given a set of ip, username and password, return a list of all existing video source configurations."
                }},
                Version = "v1",
                Handler = this.NewRouteHandler(this.onvifCameraManager.OnGetVideoSourceConfigs)
            };
            // Takes a video source token, such as one taken from the list that videosourceconfigs
            // returns.
            endpoints[7] = new Endpoint()
            {
                Route = "deviceManagement/sensors/cameras/videosourceconfig",
                Methods = new Method[]{new Method()
                {
                    Name="GET",
                    Description="Given a set of ip, username, password and video source token, return the configuration of the given video source."
                }},
                Version = "v1",
                Handler = this.NewRouteHandler(this.onvifCameraManager.OnGetVideoSourceConfig)
            };
            endpoints[8] = new Endpoint()
            {
                Route = "deviceManagement/sensors/cameras/snapshot",
                Methods = new Method[]{new Method()
                {
                    Name="GET",
                    Description="Given a set of ip, username, password and media profile token, return a base64 encoded string which converted from the JPEG snapshot."
                }},



                Version = "v1",
                Handler = this.NewRouteHandler(this.onvifCameraManager.OnGetSnapShot)
            };
            return endpoints;
        }

        public AgentInfo GetInfo()
        {
            throw new NotImplementedException();
        }

        public bool HasLoop()
        {
            throw new NotImplementedException();
        }

        public void RunLoop(uint interval)
        {
            throw new NotImplementedException();
        }

        public override void Init(AgentConfig config, Dictionary<string, Dictionary<string, IProvider>> providers, Observer observer)
        {
            // Runs first so that myManagers exists before managers are added to it.
            base.Init(config, providers, observer);

            // Managers are created in config order and added to myManagers, so GetManager finds
            // the first one of each type.
            foreach (var managerConfig in config.Managers)
            {
                switch (managerConfig.Type)
                {
                    case "managers.deviceInformation":
                        this.deviceInformationManager = new DeviceInformationManager();
                        // The providers dictionary is indexed by the manager's Name; if it has no
                        // entry for that name, the indexer throws before the manager is added.
                        this.deviceInformationManager.Init(managerConfig, providers[managerConfig.Name]);
                        this.myManagers.Add(this.deviceInformationManager);
                        break;
                    case "managers.onvifCamera":
                        this.onvifCameraManager = new OnvifCameraManager();
                        this.onvifCameraManager.Init(managerConfig, providers[managerConfig.Name]);
                        this.myManagers.Add(this.onvifCameraManager);
                        break;
                    // An unknown type throws InternalServerError partway through the loop;
                    // managers created earlier in the loop stay in myManagers.
                    default:

                        throw new AgentException(State.InternalServerError, $"manager type '{managerConfig.Type}' is not recognized");
                }
            }
        }
    }
}
