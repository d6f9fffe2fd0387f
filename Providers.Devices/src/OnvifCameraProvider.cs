/*
 * Serves the ONVIF camera endpoints by turning each JSON request into camera calls and the result
 * back into a JSON response with State.Ok. Every public handler reads the request body, calls one
 * private async helper, and blocks on its task. Each helper waits on the static _mutex semaphore,
 * then runs its camera work inside a Polly retry policy, blocking on each ONVIF call. Apart from
 * discovery, every attempt builds a new CameraManager from the address and credentials in the
 * request, so nothing about a camera is kept between requests. Failures inside a handler's try
 * block are rethrown as AgentException with a 5xx State, which the host turns into the HTTP
 * status.
 */
using Microsoft.AzurePercept.Agents.Common;
using Microsoft.AzurePercept.Agents.Core.Models;
using Microsoft.AzurePercept.Agents.Core.Observability;
using Microsoft.AzurePercept.Agents.Core.Providers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Polly;
using Polly.Contrib.WaitAndRetry;
using OnvifCamera;
using Core.Models;
using Core.Providers.Devices;
using Microsoft.AzurePercept.Agents.Core.Helpers;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;
using System.IO;

namespace Providers.Devices
{    
    public class OnvifCameraProvider : IProvider, IOnvifCameraProvider
    {
        // One semaphore for every call, so the limit holds across concurrent requests.
        private static SemaphoreSlim _mutex;

        /// <summary>
        /// Keeps no configuration; every camera address and credential arrives with each request.
        /// </summary>
        public void Init(ProviderConfig config){ }

        public AgentResponse OnDiscoverCameras(AgentRequest agentRequest)
        {
            AppLogging.LogInformation<OnvifCameraProvider>($"Camera/discovery was called");
            uint discoverDuration = 5000;
            int foundCameraCount = 0;

            // Default instance with duration 0, kept when the request is null or its body is
            // empty.
            TimeoutDuration durationBody = new TimeoutDuration();
            if (agentRequest != null && agentRequest.Body.Length != 0) 
            {   
                // The body is JSON with a duration field in milliseconds; invalid JSON throws
                // here, before the try, and the host answers it with 500.
                durationBody = JsonSerializer.Deserialize<TimeoutDuration>(Encoding.ASCII.GetString(agentRequest.Body));
            }

            // Fallback body reporting zero cameras, replaced below when discovery returns a
            // non-null array.
            string responseBody = $"{{\"Discovered cameras\":\"{foundCameraCount}\"}}";            
            // e.g. {"duration":3000} listens for three seconds; {"duration":0} or no body listens
            // for the 5000 ms default.
            discoverDuration = durationBody.duration != 0 ? durationBody.duration : discoverDuration;

            // Indented output, and null properties are left out, so a camera without a name or
            // location scope has no such keys.
            var jsonOption = new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };

            try
            {
                AppLogging.LogInformation<OnvifCameraProvider>($"ONVIF discovery operation was called.");
                // WhenAll over a single task yields an array holding its one result; reading
                // Result below blocks this thread until discovery ends, so the call lasts at least
                // the listening window.
                var discoveryTasks = Task.WhenAll(this.DiscoverCameraAsync(discoverDuration));
                AppLogging.LogInformation<OnvifCameraProvider>($"ONVIF discovery operation finished");
                // Result.First() is the DiscoveryResponse array itself, serialised as a JSON array
                // of cameras, e.g. [] when none answered.
                if (discoveryTasks.Result.First() != null)
                {
                    responseBody = JsonSerializer.Serialize(discoveryTasks.Result.First(), jsonOption);
                }
                AppLogging.LogInformation<OnvifCameraProvider>("Camera/discovery finished");

            }
            catch (Exception e)
            {    
                AppLogging.LogError<OnvifCameraProvider>($"Camera/discovery throws an {e.Message}.");
                // Every failure, including the AggregateException from the blocking wait, becomes
                // a 500 carrying the full exception text.
                throw new AgentException(State.InternalServerError, $"failed to discover ONVIF cameras:{e}");
            }
            // responseBody is parsed again here, so it has to be valid JSON on every path that
            // reaches this line.
            return RequestHelper.CreateAgentResponse(State.Ok, JsonSerializer.Deserialize<JsonElement>(responseBody));
        }

        /// <summary>
        /// Discovery holds the same semaphore as the camera calls, so a long listening window
        /// delays every other camera request.
        /// </summary>
        private async Task<DiscoveryResponse[]> DiscoverCameraAsync(uint duration)
        {
            // These limits are local; whichever helper runs first creates the shared semaphore,
            // and all later calls keep its limits.
            int maxConcurrency = 1;
            int retryCount = 3;
            int delayMS = 50;
            int maxQueueCount = 3;
            // SemaphoreSlim(1, 3) starts with one free slot, so one helper holds it at a time
            // while the rest wait in WaitAsync; 3 is the highest the count may reach.
            // EnsureInitialized stores a single instance even when requests race here.
            var mutex = LazyInitializer.EnsureInitialized(ref _mutex, () => new SemaphoreSlim(maxConcurrency, maxQueueCount));

            // A new policy per call: up to 3 retries after the first attempt, with jittered waits
            // whose median starts near 50 ms.
            var retryPolicy = this.CreateRetryPolicy(delayMS, retryCount);
            List <DiscoveryResponse> result = new List<DiscoveryResponse>();
            // Set by the closure below; the last attempt that completes decides the returned
            // array.
            DiscoveryResponse[] discoveryResults = result.ToArray();

            Action DiscoverCameraAction = () =>
            {
                // Blocks on the discovery task inside the synchronous policy; a failure surfaces
                // as AggregateException, which the policy retries like any other exception.
                discoveryResults = DiscoveryClient.FindTaskAsync(duration).Result;

                return;
            };

            // The semaphore is taken before the policy runs, so every attempt and every retry wait
            // happens while holding it.
            await mutex.WaitAsync().ConfigureAwait(false);
            try
            {
                // Execute sleeps between attempts on this thread and rethrows the last exception
                // once the retries are spent.
                retryPolicy.Execute(DiscoverCameraAction);
                AppLogging.LogInformation<OnvifCameraProvider>($"Discovered result:" + JsonSerializer.Serialize(discoveryResults)+".");
            }
            finally
            {
                // Released in finally so a failed call still frees the slot for the next request.
                mutex.Release();
            }

            return discoveryResults;
        }

        /// <summary>
        /// Reads the media profiles of the camera whose device address and credentials are in the
        /// body.
        /// </summary>
        public AgentResponse OnGetMediaProfiles(AgentRequest request)
        {
            AppLogging.LogInformation<OnvifCameraProvider>($"camera/mediaprofiles was called");
            // Only a null body is rejected, with ArgumentNullException, which the host answers
            // with 500.
            if (request.Body == null) { 
                throw new ArgumentNullException(nameof(request));
            }
            string responseBody = "{{\"Can't find the requested media profiles}}";

            RequestPayload requestPayload = new RequestPayload();
            // An empty body leaves every payload field null, so the Uri constructor fails inside
            // the retried action and the request ends as a 500 after all attempts.
            if (request.Body.Length != 0)
            {
                // Body fields: uri (the camera's device address), username and password.
                requestPayload = JsonSerializer.Deserialize<RequestPayload>(Encoding.UTF8.GetString(request.Body));
            }
            
            var jsonOption = new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };

            try
            {
                AppLogging.LogInformation<OnvifCameraProvider>($"ONVIF GetProfiles operation was called");
                // The helper's task is wrapped in WhenAll and its result read synchronously, as in
                // the other handlers.
                var getMediaProfilesTask = Task.WhenAll(this.GetMediaProfilesAsync(requestPayload));
                AppLogging.LogInformation<OnvifCameraProvider>($"ONVIF GetProfiles operation finished");
                
                // First() unwraps WhenAll's one-element array, so the body is the profiles array
                // with name, token, encoder settings and video source per profile.
                responseBody = JsonSerializer.Serialize(getMediaProfilesTask.Result.First(), jsonOption);
                AppLogging.LogInformation<OnvifCameraProvider>("camera/mediaprofiles finished");
            }
            catch (Exception e)
            {
                AppLogging.LogError<OnvifCameraProvider>($"Camera/mediaprofiles throws an {e.Message}.");

                // The message holds the whole exception, so e.g. an OnvifException's SOAP fault
                // text appears nested in it.
                throw new AgentException(State.InternalServerError, $"failed to get mediaprofiles:{e}");
            }
            return RequestHelper.CreateAgentResponse(State.Ok, JsonSerializer.Deserialize<JsonElement>(responseBody));
        }

        /// <summary>
        /// Builds a camera session from the payload and reads its profiles, with the whole sequence
        /// retried as one unit.
        /// </summary>
        private async Task<ProfileInfo[]> GetMediaProfilesAsync(RequestPayload requestPayload)
        {
            int maxConcurrency = 1;
            int retryCount = 3;
            int delayMS = 50;
            int maxQueueCount = 3;
            var mutex = LazyInitializer.EnsureInitialized(ref _mutex, () => new SemaphoreSlim(maxConcurrency, maxQueueCount));
            ProfileInfo[] mediaProfileInfos = null;
            var retryPolicy = this.CreateRetryPolicy(delayMS, retryCount);

            Action GetMediaProfilesAction = () =>
            {
                // Each attempt rebuilds the manager, so a retry repeats the GetCapabilities round
                // trip as well as GetProfiles.
                CameraManager c = CameraManager.CreateCameraManager(new Uri(requestPayload.uri), requestPayload.username, requestPayload.password).Result;
                MediaClientController mediaController = c.CreateMediaController();

                mediaProfileInfos = mediaController.GetCameraProfilesAsync().Result;
                return;
            };

            await mutex.WaitAsync().ConfigureAwait(false);
            try
            {
                retryPolicy.Execute(GetMediaProfilesAction);
                AppLogging.LogInformation<OnvifCameraProvider>($"media profiles:" + JsonSerializer.Serialize(mediaProfileInfos)+".");
            }
            finally
            {
                mutex.Release();
            }

            return mediaProfileInfos;
        }
        /// <summary>
        /// Returns the RTSP address of one media profile of the camera named in the body.
        /// </summary>
        public AgentResponse OnGetRTSPStreamUri(AgentRequest request)
        {
            AppLogging.LogInformation<OnvifCameraProvider>("Camera/rtspstreamuri was called.");

            // A missing or empty body answers 400 before anything is parsed.
            if (request.Body == null || request.Body.Length == 0)
            {
                throw new AgentException(State.BadRequest, "empty request body");
            }

            string responseBody = "{{\"Can't find the requested rtsp stream uri.\"}}";

            
            // Body fields: uri, username, password and mediaprofiletoken, the token of a profile
            // from the media profiles call.
            MediaProfilePayload mediaProfilePayload = JsonSerializer.Deserialize<MediaProfilePayload>(Encoding.UTF8.GetString(request.Body));
            var jsonOption = new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };

            try
            {
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF GetStreamUri operation was called.");
                // An address the Uri constructor rejects throws inside the try and is reported as
                // State.Unknown, so this endpoint answers 502 where the others answer 500.
                Uri iPAddressUri = new Uri(mediaProfilePayload.uri);
                var getRTSPStreamUriTask = Task.WhenAll(this.GetStreamUriAsync(iPAddressUri, mediaProfilePayload.username, mediaProfilePayload.password, mediaProfilePayload.mediaprofiletoken));
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF GetStreamUri operation finished");


                // The stream address is serialised as a JSON string, so the body is a quoted URI.
                responseBody = JsonSerializer.Serialize(getRTSPStreamUriTask.Result.First(), jsonOption);
                AppLogging.LogInformation<OnvifCameraProvider>("Camera/rtspstreamuri finished");
            }
            catch (Exception e)
            {
                AppLogging.LogError<OnvifCameraProvider>($"camera/rtspstreamuri throws an {e.Message}.");
                throw new AgentException(State.Unknown, $"failed to get RTSP Uri information:{e}");
            }

            return RequestHelper.CreateAgentResponse(State.Ok, JsonSerializer.Deserialize<JsonElement>(responseBody));          
        }

        /// <summary>
        /// Resolves the stream address for one profile token under the shared semaphore and retry
        /// policy.
        /// </summary>
        private async Task<string> GetStreamUriAsync(Uri uri, string username, string password, string mediaprofiletoken)
        {
            int maxConcurrency = 1;
            int retryCount = 3;
            int delayMS = 50;
            int maxQueueCount = 3;
            var mutex = LazyInitializer.EnsureInitialized(ref _mutex, () => new SemaphoreSlim(maxConcurrency, maxQueueCount));
            string streamUri = string.Empty;
            var retryPolicy = this.CreateRetryPolicy(delayMS, retryCount);


            Action GetStreamUriAction = () =>
            {
                CameraManager c = CameraManager.CreateCameraManager(uri, username, password).Result;
                MediaClientController mediaController = c.CreateMediaController();
                var mediaProfiles = mediaController.GetCameraProfilesAsync().Result;
                // The stream setup is fixed to unicast over RTSP whatever the request holds.
                streamUri = mediaController.GetStreamUriAsync(mediaprofiletoken, StreamType.RTPUnicast, TransportProtocol.RTSP).Result;
                
                return;
            };

            await mutex.WaitAsync().ConfigureAwait(false);
            try
            {
                retryPolicy.Execute(GetStreamUriAction);
                // The logged address has any user:password part removed by WithoutUserInfo; the
                // returned address is unchanged.
                AppLogging.LogInformation<OnvifCameraProvider>($"RTSP stream uri:"+ WithoutUserInfo(streamUri));
            }
            finally
            {
                mutex.Release();
            }

            return streamUri;
        }

        /// <summary>
        /// Reads the DNS settings of the camera named in the body.
        /// </summary>
        public AgentResponse OnGetDNS(AgentRequest request)
        {
            AppLogging.LogInformation<OnvifCameraProvider>("cramera/dnsinfo was called");

            if (request.Body == null || request.Body.Length == 0)
            {
                throw new AgentException(State.BadRequest, "empty request body");
            }

            string responseBody = "{{\"Can't find the requested DNS information.\"}}";

            // Body fields: uri, username and password; the device address serves both
            // GetCapabilities and GetDNS.
            RequestPayload requestPayload = JsonSerializer.Deserialize<RequestPayload>(Encoding.UTF8.GetString(request.Body));
            var jsonOption = new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };

            try
            {
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF GetDNS operation was called");
                // An invalid address throws here, inside the try, and answers 500.
                Uri iPAddressUri = new Uri(requestPayload.uri);
                string userName = requestPayload.username;
                string password = requestPayload.password;
                var getDNSInfoTask = Task.WhenAll(this.GetDNSInfoAsync(iPAddressUri, userName, password));
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF GetDNS operation finished");

                // Keys keep the C# property names, e.g. FromDHCP and DNSManual, because these
                // options set no naming policy.
                responseBody = JsonSerializer.Serialize(getDNSInfoTask.Result.First(), jsonOption);
                AppLogging.LogInformation<OnvifCameraProvider>("cramera/dnsinfo finished");
            }
            catch (Exception e)
            {
                AppLogging.LogError<OnvifCameraProvider>($"cramera/dnsinfo throws an {e.Message}");
                throw new AgentException(State.InternalServerError, $"failed to get the requested DNS information:{e}");
            }
            return RequestHelper.CreateAgentResponse(State.Ok, JsonSerializer.Deserialize<JsonElement>(responseBody));
        }

        /// <summary>
        /// Builds a camera session and reads its DNS settings, retried as one unit.
        /// </summary>
        private async Task<DNSInfo> GetDNSInfoAsync(Uri uri, string userName, string password)
        {
            int maxConcurrency = 1;
            int retryCount = 3;
            int delayMS = 50;
            int maxQueueCount = 3;
            DNSInfo info;
            var mutex = LazyInitializer.EnsureInitialized(ref _mutex, () => new SemaphoreSlim(maxConcurrency, maxQueueCount));


            var retryPolicy = this.CreateRetryPolicy(delayMS, retryCount);
            info = new DNSInfo();

            Action GetDnsInfoAction = () =>
            {
                CameraManager c = CameraManager.CreateCameraManager(uri, userName, password).Result;
                // Two camera round trips per attempt: GetCapabilities inside CreateCameraManager,
                // then GetDNS on the device address.
                info = c.GetDNS().Result;

                return;
            };

            await mutex.WaitAsync().ConfigureAwait(false);
            try
            {
                retryPolicy.Execute(GetDnsInfoAction);
                AppLogging.LogInformation<OnvifCameraProvider>($"DNS Info:{info}");
            }
            finally
            {
                mutex.Release();
            }

            return info;
        }

        /// <summary>
        /// Reads the manufacturer, model and firmware version of the camera named in the body.
        /// </summary>
        public AgentResponse OnGetDeviceInfo(AgentRequest request)
        {
            AppLogging.LogInformation<OnvifCameraProvider>("cramera/deviceinfo was called");

            if (request.Body == null || request.Body.Length == 0)
            {
                throw new AgentException(State.BadRequest, "empty request body");
            }
            string responseBody = "{{\"Can't get the basic information from the device.\"}}";

            // Parsed before the try, so an invalid body or address throws straight to the host,
            // which answers 500 without the message prefix used below.
            RequestPayload requestPayload = JsonSerializer.Deserialize<RequestPayload>(Encoding.UTF8.GetString(request.Body));
            Uri iPAddressUri = new Uri(requestPayload.uri);
            string userName = requestPayload.username;
            string password = requestPayload.password;

            var jsonOption = new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };

            try
            {
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF GetDeviceInfo operation was called");
                var getDeviceInfoTask = Task.WhenAll(this.GetDeviceInfoAsync(iPAddressUri, userName, password));
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF GetDeviceInfo operation finished");

                if(!string.IsNullOrEmpty(getDeviceInfoTask.Result.ToString()))
                    {   
                       // Only Manufacturer, Model and FirmwareVersion come from the camera; null
                       // properties are dropped by the options.
                       responseBody = JsonSerializer.Serialize(getDeviceInfoTask.Result.First(), jsonOption);
                    }
                AppLogging.LogInformation<OnvifCameraProvider>("cramera/deviceinfo finished");
            }
            catch (Exception e)
            {
                AppLogging.LogError<OnvifCameraProvider>($"cramera/deviceinfo throws an {e.Message}");
                throw new AgentException(State.InternalServerError, $"failed to get the requested DNS information:{e}");
            }
            return RequestHelper.CreateAgentResponse(State.Ok, JsonSerializer.Deserialize<JsonElement>(responseBody));
        }

        /// <summary>
        /// Builds a camera session and reads its identity; the empty placeholder is replaced once
        /// an attempt succeeds.
        /// </summary>
        private async Task<DeviceInformation> GetDeviceInfoAsync(Uri uri, string userName, string password)
        {
            int maxConcurrency = 1;
            int retryCount = 3;
            int delayMS = 50;
            int maxQueueCount = 3;
            DeviceInformation deviceInformation;

            var mutex = LazyInitializer.EnsureInitialized(ref _mutex, () => new SemaphoreSlim(maxConcurrency, maxQueueCount));


            var retryPolicy = this.CreateRetryPolicy(delayMS, retryCount);
            deviceInformation = new DeviceInformation();

            Action GetDeviceInfoAction = () =>
            {
                CameraManager c = CameraManager.CreateCameraManager(uri, userName, password).Result;
                // Two round trips per attempt: GetCapabilities, then GetDeviceInformation on the
                // device address.
                deviceInformation = c.GetCameraInfo().Result;

                return;
            };

            await mutex.WaitAsync().ConfigureAwait(false);
            try
            {
                retryPolicy.Execute(GetDeviceInfoAction);
                AppLogging.LogInformation<OnvifCameraProvider>($"Device info:{deviceInformation}");
            }
            finally
            {
                mutex.Release();
            }

            return deviceInformation;
        }

        /// <summary>
        /// Lists all video source configurations of the camera named in the body.
        /// </summary>
        public AgentResponse OnGetVideoSourceConfigs(AgentRequest request)
        {
            AppLogging.LogInformation<OnvifCameraProvider>("cramera/videosourceconfigs was called");

            if (request.Body == null || request.Body.Length == 0)
            {
                throw new AgentException(State.BadRequest, "empty request body");
            }

            string responseBody = "{{\"Can't get the video source configuration from the device.\"}}";

            // Body fields: uri, username and password; parse and address errors are thrown before
            // the try.
            RequestPayload requestPayload = JsonSerializer.Deserialize<RequestPayload>(Encoding.UTF8.GetString(request.Body));
            Uri iPAddressUri = new Uri(requestPayload.uri);
            string userName = requestPayload.username;
            string password = requestPayload.password;

            var jsonOption = new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };

            try
            {
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF GetVideoSourceConfigurations operation was called");
                var getVideoSourceConfigsTask = Task.WhenAll(this.GetVideoSourceConfigurations(iPAddressUri, userName, password));
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF GetVideoSourceConfigurations operation finished");

                if (!string.IsNullOrEmpty(getVideoSourceConfigsTask.Result.ToString()))
                {
                    // The body is the array of source configurations, each with token, name, use
                    // count, source token and bounds.
                    responseBody = JsonSerializer.Serialize(getVideoSourceConfigsTask.Result.First(), jsonOption);
                }
                AppLogging.LogInformation<OnvifCameraProvider>("cramera/videosourceconfigs finished");
            }
            catch (Exception e)
            {
                AppLogging.LogError<OnvifCameraProvider>($"cramera/videosourceconfigs throws an {e.Message}");

                throw new AgentException(State.InternalServerError, $"failed to get the video source configurations from the device:{e}");
            }
            return RequestHelper.CreateAgentResponse(State.Ok, JsonSerializer.Deserialize<JsonElement>(responseBody));
        }

        /// <summary>
        /// Builds a camera session and lists its video source configurations, retried as one unit.
        /// </summary>
        private async Task<SourceConfig[]> GetVideoSourceConfigurations(Uri uri, string userName, string password)
        {
            int maxConcurrency = 1;
            int retryCount = 3;
            int delayMS = 50;
            int maxQueueCount = 3;

            var mutex = LazyInitializer.EnsureInitialized(ref _mutex, () => new SemaphoreSlim(maxConcurrency, maxQueueCount));
            var retryPolicy = this.CreateRetryPolicy(delayMS, retryCount);
            SourceConfig[] videoSourceConfigs = null;

            Action GetVideoSourceConfigsAction = () =>
            {
                // Each attempt makes two calls: GetCapabilities, then GetVideoSourceConfigurations
                // on the media address.
                CameraManager c = CameraManager.CreateCameraManager(uri, userName, password).Result;
                MediaClientController mediaController = c.CreateMediaController();
                
                // GetVideoSourceConfigs
                videoSourceConfigs = mediaController.GetSourceConfigsAsync().Result;

                return;
            };

            await mutex.WaitAsync().ConfigureAwait(false);
            try
            {
                retryPolicy.Execute(GetVideoSourceConfigsAction);
                AppLogging.LogInformation<OnvifCameraProvider>($"VideoSource Configs:{videoSourceConfigs}");
            }
            finally
            {
                mutex.Release();
            }

            return videoSourceConfigs;
        }

        /// <summary>
        /// Reads one video source configuration, chosen by the token in the body.
        /// </summary>
        public AgentResponse OnGetVideoSourceConfig(AgentRequest request)
        {
            AppLogging.LogInformation<OnvifCameraProvider>("cramera/videosourceconfig was called");

            if (request.Body == null || request.Body.Length == 0)
            {
                throw new AgentException(State.BadRequest, "empty request body");
            }

            string responseBody = "{{\"Can't get the video source configuration from the device.\"}}";

            // Body fields: uri, username, password and videosourcetoken, e.g. a token from the
            // videosourceconfigs endpoint.
            VideoConfigRequestPayload videoConfigRequestPayload = JsonSerializer.Deserialize<VideoConfigRequestPayload>(Encoding.UTF8.GetString(request.Body));
            Uri iPAddressUri = new Uri(videoConfigRequestPayload.uri);
            string userName = videoConfigRequestPayload.username;
            string password = videoConfigRequestPayload.password;
            string videoSourceToken = videoConfigRequestPayload.videosourcetoken;

            var jsonOption = new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };

            try
            {
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF GetVideoSourceConfiguration operation was called");
                var getVideoSourceConfigTask = Task.WhenAll(this.GetVideoSourceConfiguration(iPAddressUri, userName, password, videoSourceToken));
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF GetVideoSourceConfiguration operation finished");

                if (!string.IsNullOrEmpty(getVideoSourceConfigTask.Result.ToString()))
                {
                    responseBody = JsonSerializer.Serialize(getVideoSourceConfigTask.Result.First(), jsonOption);
                }
                AppLogging.LogInformation<OnvifCameraProvider>("cramera/videosourceconfig finished");
            }
            catch (Exception e)
            {
                AppLogging.LogError<OnvifCameraProvider>($"cramera/videosourceconfig throws an {e.Message}");

                throw new AgentException(State.InternalServerError, $"failed to get the video source configuration from the device:{e}");
            }
            return RequestHelper.CreateAgentResponse(State.Ok, JsonSerializer.Deserialize<JsonElement>(responseBody));
        }

        /// <summary>
        /// Builds a camera session and reads one configuration by token, retried as one unit.
        /// </summary>
        private async Task<SourceConfig> GetVideoSourceConfiguration(Uri uri, string userName, string password, string videoSourceToken)
        {
            int maxConcurrency = 1;
            int retryCount = 3;
            int delayMS = 50;
            int maxQueueCount = 3;
            SourceConfig videoSourceConfig;

            var mutex = LazyInitializer.EnsureInitialized(ref _mutex, () => new SemaphoreSlim(maxConcurrency, maxQueueCount));
            var retryPolicy = this.CreateRetryPolicy(delayMS, retryCount);
            videoSourceConfig = new SourceConfig();

            Action GetVideoSourceConfigAction = () =>
            {
                // A configuration missing UseCount or a bounds attribute throws in
                // ReadSourceConfig and is retried like a network failure.
                CameraManager c = CameraManager.CreateCameraManager(uri, userName, password).Result;
                MediaClientController mediaController = c.CreateMediaController();

                // GetVideoSourceConfig
                videoSourceConfig = mediaController.GetSourceConfigAsync(videoSourceToken).Result;

                return;
            };

            await mutex.WaitAsync().ConfigureAwait(false);
            try
            {
                retryPolicy.Execute(GetVideoSourceConfigAction);
                AppLogging.LogInformation<OnvifCameraProvider>($"VideoSource Configs:{videoSourceConfig}");
            }
            finally
            {
                mutex.Release();
            }

            return videoSourceConfig;
        }

        /// <summary>
        /// Returns a reduced JPEG snapshot of one media profile, base64-encoded.
        /// </summary>
        public AgentResponse OnGetSnapShot(AgentRequest request)
        {
            AppLogging.LogInformation<OnvifCameraProvider>("cramera/snapshot was called");

            if (request.Body == null || request.Body.Length == 0)
            {
                throw new AgentException(State.BadRequest, "empty request body");
            }

            string responseBody = "{{\"Can't get the request snapshot.\"}}";


            // Same body shape as the stream request: uri, username, password and
            // mediaprofiletoken.
            MediaProfilePayload mediaProfilePayload = JsonSerializer.Deserialize<MediaProfilePayload>(Encoding.UTF8.GetString(request.Body));
            Uri iPAddressUri = new Uri(mediaProfilePayload.uri);
            string userName = mediaProfilePayload.username;
            string password = mediaProfilePayload.password;
            string mediaProfileToken = mediaProfilePayload.mediaprofiletoken;
            var jsonOption = new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };

            try
            {
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF GetSnapshotUri operation was called");
                var getSnapshotTask = Task.WhenAll(this.GetSnapshotBase64StringAsync(iPAddressUri, userName, password, mediaProfileToken));
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF GetSnapshotUri operation finished");
               
                if (!string.IsNullOrEmpty(getSnapshotTask.Result.ToString()))
                {
                    // The snapshot is serialised as a JSON string of base64 JPEG data, so the body
                    // is one quoted string.
                    responseBody = JsonSerializer.Serialize(getSnapshotTask.Result.First(), jsonOption);
                    AppLogging.LogInformation<OnvifCameraProvider>("ONVIF responseBody:" + responseBody);
                }
                AppLogging.LogInformation<OnvifCameraProvider>("cramera/snapshot finished.");
            }
            catch (Exception e)
            {
                AppLogging.LogError<OnvifCameraProvider>($"cramera/snapshot throws an {e.Message}");
                throw new AgentException(State.InternalServerError, $"failed to get the video source configuration from the device:{e}");
            }
            return RequestHelper.CreateAgentResponse(State.Ok, JsonSerializer.Deserialize<JsonElement>(responseBody));
        }

        /// <summary>
        /// Fetches the snapshot, shrinks it and base64-encodes it, all inside one retried action.
        /// </summary>
        private async Task<string> GetSnapshotBase64StringAsync(Uri uri, string userName, string password,string mediaProfileToken)
        {
            int maxConcurrency = 1;
            int retryCount = 3;
            int delayMS = 50;
            int maxQueueCount = 3;
            string resizedBase64String = string.Empty;

            var mutex = LazyInitializer.EnsureInitialized(ref _mutex, () => new SemaphoreSlim(maxConcurrency, maxQueueCount));
            var retryPolicy = this.CreateRetryPolicy(delayMS, retryCount);

            Action GetSnapshotUriAction = () =>
            {
                CameraManager c = CameraManager.CreateCameraManager(uri, userName, password).Result;
                MediaClientController mediaController = c.CreateMediaController();

                // Three round trips per attempt: capabilities, the snapshot address, then the
                // image download.
                byte[] data = mediaController.GetSnapshotAsync(mediaProfileToken).Result;
                
                MemoryStream inStream = new MemoryStream(data); 
                MemoryStream outStream = new MemoryStream();

                // Image.Load detects the format from the bytes, and data it cannot decode throws
                // and is retried; the resize stretches to exactly 308 by 178 pixels whatever the
                // source's aspect ratio.
                using (Image image = Image.Load(inStream))
                {
                    // Resize image
                    image.Mutate(x => x.Resize(308, 178,KnownResamplers.Bicubic));
                    // Re-encoded as JPEG at quality 75 whatever format the camera sent, then
                    // base64 without line breaks so it fits in a JSON string.
                    image.SaveAsJpeg(outStream, new JpegEncoder { Quality = 75 });
                    resizedBase64String = Convert.ToBase64String(outStream.ToArray(), Base64FormattingOptions.None);
                }

                return;
            };

            await mutex.WaitAsync().ConfigureAwait(false);
            try
            {
                retryPolicy.Execute(GetSnapshotUriAction);
                AppLogging.LogInformation<OnvifCameraProvider>($"VideoSource Configs:"+ resizedBase64String);
            }
            finally
            {
                mutex.Release();
            }

            return resizedBase64String;
        }

        /// <summary>
        /// Removes the user:password part of an absolute URI before logging, e.g. a URI with user
        /// info u:p keeps everything but "u:p@"; text that is not an absolute URI, or has no user
        /// info, comes back unchanged.
        /// </summary>
        private static string WithoutUserInfo(string uriString)
        {
            if (Uri.TryCreate(uriString, UriKind.Absolute, out Uri parsed) && !string.IsNullOrEmpty(parsed.UserInfo))
            {
                // AbsoluteUri with the UserInfo flag cleared keeps the scheme, host, port, path,
                // query and fragment.
                return parsed.GetComponents(UriComponents.AbsoluteUri & ~UriComponents.UserInfo, UriFormat.UriEscaped);
            }

            return uriString;
        }

        /// <summary>
        /// Builds the policy every helper runs its camera work under.
        /// </summary>
        private Polly.Retry.RetryPolicy CreateRetryPolicy(int delayMS, int retryCount)
        {
            // Create a exponential delay reconnect policy for media client creation
            var delay = Backoff.DecorrelatedJitterBackoffV2(TimeSpan.FromMilliseconds(delayMS), retryCount);
            // Handle<Exception> retries every failure, so input errors such as an unknown token or
            // a bad address are tried retryCount more times, each after one of the jittered waits,
            // before they surface.
            var retry = Policy.Handle<Exception>().WaitAndRetry(delay);

            return retry;
        }       
    }    
}
