/*
 * The serializer options every response body is written with.
 */
namespace Microsoft.AzurePercept.Agents.Core.Helpers
{
    using System.Text.Json;

    public static class JsonConfig
    {
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
    }
}
