/*
 * An agent the start creates from its config and whose endpoints it serves.
 */
namespace Microsoft.AzurePercept.Agents.Core.Agents
{
    using System.Collections.Generic;
    using Microsoft.AzurePercept.Agents.Core.Models;
    using Microsoft.AzurePercept.Agents.Core.Observability;
    using Microsoft.AzurePercept.Agents.Core.Providers;

    public interface IAgent
    {
        Endpoint[] GetEndpoints();

        AgentInfo GetInfo();

        bool HasLoop();

        void RunLoop(uint interval);

        void Init(AgentConfig config, Dictionary<string, Dictionary<string, IProvider>> providers, Observer observer);
    }
}
