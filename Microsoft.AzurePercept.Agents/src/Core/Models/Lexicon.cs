/*
 * Shared string constants for provider route names and the HTTP verbs that requests compare
 * against.
 */
namespace Microsoft.AzurePercept.Agents.Core.Models
{
    public class Lexicon
    {
        public const string ProviderDeviceInformation = "providers.devices.deviceInformation";

        public const string ProviderOnvifCamera = "providers.cameras.onvifCamera";

        public const string MethodPut = "PUT";

        public const string MethodGet = "GET";

        public const string MethodPost = "POST";
    }
}
