/*
 * Declares an empty provider configuration type that holds no settings yet.
 */
using System.Text.Json.Serialization;
using Microsoft.AzurePercept.Agents.Common;

namespace Microsoft.AzurePercept.Agents.Core.Providers
{
    public class ProviderConfig
    {
        public ProviderConfig()
        {
        }
    }
}
