/*
 * Holds IoT Edge provisioning settings as public fields: a connection string, or a scope,
 * registration id and key.
 */
namespace Microsoft.AzurePercept.Agents.Core.Models
{
    public class IoTEdgeProvisionConfig
    {
        public string ConnectionString;

        public string Source;

        public string GlobalEndpoint;

        public string IdScope;

        public string Method;

        public string RegistrationId;

        public string SymmetricKey;
    }
}
