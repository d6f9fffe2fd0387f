/*
 * A manager an agent creates from its config; it takes the providers built for it by name.
 */
namespace Microsoft.AzurePercept.Agents.Core.Managers
{
    using System.Collections.Generic;
    using Microsoft.AzurePercept.Agents.Core.Providers;

    public interface IManager
    {
        void Init(ManagerConfig config, Dictionary<string, IProvider> providers);

        void Poll();

        void Reconcil();
    }
}
