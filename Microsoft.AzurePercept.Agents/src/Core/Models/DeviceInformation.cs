/*
 * Describes the device's hardware, software versions and resource figures, serialized under
 * camelCase JSON names. Hardware and version values are free-form strings. Memory and storage are
 * doubles, so fractional amounts are kept. No unit is fixed here, so producer and consumer must
 * agree on it.
 */
namespace Microsoft.AzurePercept.Agents.Core.Models
{
    using System.Text.Json.Serialization;

    public class DeviceInformation
    {
        [JsonPropertyName("manufacturer")]
        public string Manufacturer { get; set; }

        [JsonPropertyName("model")]
        public string Model { get; set; }

        [JsonPropertyName("processorArchitecture")]
        public string ProcessorArchitecture { get; set; }

        [JsonPropertyName("processorManufacturer")]
        public string ProcessorManufacturer { get; set; }

        [JsonPropertyName("accelerator")]
        public string Accelerator { get; set; }

        [JsonPropertyName("acceleratorManufacturer")]
        public string AcceleratorManufacturer { get; set; }

        [JsonPropertyName("osName")]
        public string OsName { get; set; }

        [JsonPropertyName("firmwareVersion")]
        public string FirmwareVersion { get; set; }

        [JsonPropertyName("edgeVersion")]
        public string EdgeVersion { get; set; }

        [JsonPropertyName("agentVersion")]
        public string AgentVersion { get; set; }

        /// <summary>
        /// Total and free values are set independently; nothing here requires free to stay at or
        /// below total.
        /// </summary>
        [JsonPropertyName("totalMemory")]
        public double TotalMemory { get; set; }

        [JsonPropertyName("freeMemory")]
        public double FreeMemory { get; set; }

        [JsonPropertyName("totalStorage")]
        public double TotalStorage { get; set; }

        [JsonPropertyName("freeStorage")]
        public double FreeStorage { get; set; }
    }
}
