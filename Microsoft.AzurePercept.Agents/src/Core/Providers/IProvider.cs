/*
 * A provider the start builds from a manager's providers section and initialises with its config.
 */
namespace Microsoft.AzurePercept.Agents.Core.Providers
{
    public interface IProvider
    {
        void Init(ProviderConfig config);
    }
}
