/*
 * Reads the IoT Edge provisioning settings from the runtime's config file on Linux.
 * GetIoTEdgeConfig chooses between the YAML layout, for minor version 1 or lower, and the TOML
 * layout, for higher versions. Each parser returns a fresh instance whose Provisioning holds the
 * source, connection string, DPS endpoint and scope, and attestation details. Both parsers return
 * null when the file is missing, and both throw when expected keys are absent or have unexpected
 * node types. Other operating systems get a logged error and a PlatformNotSupportedException.
 */
using Microsoft.AzurePercept.Agents.Core.Models;
using Microsoft.AzurePercept.Agents.Core.Observability;
using System;
using System.IO;
using System.Runtime.InteropServices;
using Tomlyn;
using Tomlyn.Model;
using YamlDotNet.RepresentationModel;

namespace Microsoft.AzurePercept.Agents.Core.Managers
{
    public class AzureIoTEdgeConfigManager : ManagerBase
    {
        /// <summary>
        /// Filled only on the instances that the parse methods return; the instance that calls
        /// GetIoTEdgeConfig is left unchanged.
        /// </summary>
        public IoTEdgeProvisionConfig Provisioning;

        public AzureIoTEdgeConfigManager()
        {
        }

        public AzureIoTEdgeConfigManager GetIoTEdgeConfig()
        {
            var iotEdgeVersion = CheckIoTEdgeVersion();
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                string config;
                // CheckIoTEdgeVersion returns 1.2.0, so Minor is 2, and the TOML path under
                // /etc/aziot is the one taken.
                if (iotEdgeVersion.Minor <= 1)
                {
                    config = "/etc/iotedge/config.yaml";
                    return ParseYamlConfig(config);
                }
                else
                {
                    config = "/etc/aziot/config.toml";
                    return ParseTomlConfig(config);
                }
            }
            else
            {
                AppLogging.LogError<AzureIoTEdgeConfigManager>("IoTEdge does not support " + RuntimeInformation.OSDescription);
                throw new PlatformNotSupportedException("IoTEdge does not support " + RuntimeInformation.OSDescription);
            }
        }

        private static Version CheckIoTEdgeVersion()
        {
            // A fixed version, not read from the installed runtime.
            var ioTEdgeVersion = new System.Version(1, 2, 0);
            return ioTEdgeVersion;
        }

        /// <summary>
        /// Returns null when the file does not exist, so callers must check for null before they
        /// read Provisioning.
        /// </summary>
        public AzureIoTEdgeConfigManager ParseYamlConfig(string yamlPath)
        {
            if (File.Exists(yamlPath))
            {
                AzureIoTEdgeConfigManager config = new AzureIoTEdgeConfigManager();
                config.Provisioning = new IoTEdgeProvisionConfig();

                using (StreamReader streamReader = new StreamReader(yamlPath))
                {
                    var input = new YamlStream();
                    input.Load(streamReader);
                    // Takes the first YAML document, whose root must be a mapping that contains a
                    // "provisioning" mapping; any other shape fails with a cast or lookup
                    // exception.
                    foreach (var setting in ((YamlMappingNode)((YamlMappingNode)input.Documents[0].RootNode).Children[new YamlScalarNode("provisioning")]).Children)
                    {
                        // Unlike the TOML parser, this one does not check the source value; it
                        // copies each known key as it finds it.
                        switch ((string)setting.Key)
                        {
                            case "source":
                                config.Provisioning.Source = (string)setting.Value;
                                break;
                            case "device_connection_string":
                                config.Provisioning.ConnectionString = (string)setting.Value;
                                break;
                            case "global_endpoint":
                                config.Provisioning.GlobalEndpoint = (string)setting.Value;
                                break;
                            // The YAML key scope_id fills the same IdScope property that id_scope
                            // fills in TOML.
                            case "scope_id":
                                config.Provisioning.IdScope = (string)setting.Value;
                                break;
                            case "attestation":
                                // The method, registration_id and symmetric_key keys are each
                                // looked up directly, so an attestation block must contain all
                                // three.
                                var attestation = (YamlMappingNode)setting.Value;
                                config.Provisioning.Method = (string)attestation["method"];
                                config.Provisioning.RegistrationId = (string)attestation["registration_id"];
                                config.Provisioning.SymmetricKey = (string)attestation["symmetric_key"];
                                break;
                            default:
                                // Unknown keys are logged at debug level and skipped, not
                                // rejected.
                                AppLogging.LogDebug<AzureIoTEdgeConfigManager>("Unrecognized Key: " + (string)setting.Key);
                                break;
                        }
                    }
                }
                
                return config;
            }
            else
            {
                return null;
            }
        }

        public AzureIoTEdgeConfigManager ParseTomlConfig(string tomlPath)
        {
            if (File.Exists(tomlPath))
            {
                AzureIoTEdgeConfigManager config = new AzureIoTEdgeConfigManager();
                config.Provisioning = new IoTEdgeProvisionConfig();

                using (FileStream fileStream = new FileStream(tomlPath, FileMode.Open, FileAccess.Read))
                {
                    // The whole file is read into memory and parsed as one TOML document.
                    var bytes = new byte[fileStream.Length];
                    fileStream.Read(bytes, 0, bytes.Length);
                    // The provisioning table and its source key must both exist, or the lookup
                    // throws.
                    var settings = (TomlTable)Toml.ToModel(Toml.Parse(bytes))["provisioning"];
                    var source = (string)settings["source"];
                    switch (source)
                    {
                        case "manual":
                            config.Provisioning.Source = source;
                            // Manual provisioning reads connection_string, where the YAML layout
                            // uses device_connection_string.
                            config.Provisioning.ConnectionString = (string)settings["connection_string"];
                            break;
                        case "dps":
                            config.Provisioning.Source = source;
                            config.Provisioning.GlobalEndpoint = (string)settings["global_endpoint"];
                            config.Provisioning.IdScope = (string)settings["id_scope"];
                            config.Provisioning.Method = (string)((TomlTable)settings["attestation"])["method"];
                            config.Provisioning.RegistrationId = (string)((TomlTable)settings["attestation"])["registration_id"];
                            // In TOML, the symmetric key is a nested table, and its secret sits
                            // under "value".
                            config.Provisioning.SymmetricKey = (string)((TomlTable)((TomlTable)settings["attestation"])["symmetric_key"])["value"];
                            break;
                        default:
                            AppLogging.LogError<AzureIoTEdgeConfigManager>("Unrecognized source type: " + source);
                            // Any source other than manual or dps is logged and rejected, so no
                            // partly filled config is returned.
                            throw new NotImplementedException("Unrecognized source type: " + source);
                    }
                }

                return config;
            }
            else
            {
                return null;
            }
        }
    }
}
