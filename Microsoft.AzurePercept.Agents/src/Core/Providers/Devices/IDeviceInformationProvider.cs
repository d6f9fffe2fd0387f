/*
 * Reads the hardware, software and resource figures of the device the agent runs on.
 */
namespace Microsoft.AzurePercept.Agents.Core.Providers.Devices
{
    using Microsoft.AzurePercept.Agents.Core.Models;

    public interface IDeviceInformationProvider
    {
        DeviceInformation GetDeviceInformation();
    }
}
