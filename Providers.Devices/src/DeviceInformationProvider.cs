/*
 * Reads the device the agent runs on: maker and model from DMI or the device tree, processor,
 * OS and kernel from the system, and memory (MB, from /proc/meminfo) and storage (MB, of the root
 * file system). A field the machine cannot tell stays null, or 0 for the figures.
 */
using Microsoft.AzurePercept.Agents.Core.Models;
using Microsoft.AzurePercept.Agents.Core.Providers;
using Microsoft.AzurePercept.Agents.Core.Providers.Devices;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Providers.Devices
{
    public class DeviceInformationProvider : IProvider, IDeviceInformationProvider
    {
        private const double BytesPerMegabyte = 1024 * 1024;

        public void Init(ProviderConfig config) { }

        public DeviceInformation GetDeviceInformation()
        {
            var compatible = ReadText("/proc/device-tree/compatible");
            var root = new DriveInfo("/");
            return new DeviceInformation()
            {
                Manufacturer = ReadText("/sys/class/dmi/id/sys_vendor") ?? compatible?.Split(',')[0],
                Model = ReadText("/sys/class/dmi/id/product_name") ?? ReadText("/proc/device-tree/model"),
                ProcessorArchitecture = RuntimeInformation.OSArchitecture.ToString(),
                ProcessorManufacturer = ReadField("/proc/cpuinfo", "vendor_id"),
                OsName = ReadField("/etc/os-release", "PRETTY_NAME")?.Trim('"') ?? RuntimeInformation.OSDescription,
                FirmwareVersion = ReadText("/proc/sys/kernel/osrelease"),
                AgentVersion = typeof(DeviceInformationProvider).Assembly.GetName().Version?.ToString(),
                TotalMemory = ReadKilobytes("MemTotal") / 1024,
                FreeMemory = ReadKilobytes("MemAvailable") / 1024,
                TotalStorage = root.TotalSize / BytesPerMegabyte,
                FreeStorage = root.AvailableFreeSpace / BytesPerMegabyte
            };
        }

        private static string ReadText(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path).Trim('\0', '\n', ' ') : null;
        }

        /// <summary>
        /// The value of the first "name: value" or "name=value" line of the file, or null.
        /// </summary>
        private static string ReadField(string path, string name)
        {
            return ReadText(path)?.Split('\n')
                .Select(line => line.Split(new[] { ':', '=' }, 2))
                .Where(parts => parts.Length == 2 && parts[0].Trim() == name)
                .Select(parts => parts[1].Trim())
                .FirstOrDefault();
        }

        private static double ReadKilobytes(string name)
        {
            var value = ReadField("/proc/meminfo", name);
            return value == null ? 0 : double.Parse(value.Split(' ')[0]);
        }
    }
}
