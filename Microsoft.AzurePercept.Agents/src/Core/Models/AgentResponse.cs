/*
 * Carries a handler's result: content type, raw body bytes, the outcome State, and optional string
 * metadata.
 */
namespace Microsoft.AzurePercept.Agents.Core.Models
{
    using System.Collections.Generic;
    using Microsoft.AzurePercept.Agents.Common;

    public class AgentResponse
    {
        public string ContentType { get; set; }

        public byte[] Body { get; set; }

        public State State { get; set; }

        public Dictionary<string, string> Metadata { get; set; }
    }
}
