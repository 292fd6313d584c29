/*
 * Holds the service's saved options and reads them from one JSON file in the machine-wide
 * application data folder. The file path is worked out once, when the class is first used, and
 * that step also creates the folder. Load never throws: a missing file, a null result and any read
 * or parse error are all logged, and a new instance with property defaults is returned. A loaded
 * object without lighting is given a fresh LightingSettings. GetSensorSettings turns the sensor
 * selections into a dictionary keyed by their JSON names, holding only the ones that are set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using N90.Shared;

namespace N90.Service.Models
{
    public class ServiceAppSettings
    {
        /// <summary>
        /// This static initializer runs GetSettingsFilePath once. If creating the folder throws,
        /// the type fails to initialize, and every later use of the class raises
        /// TypeInitializationException.
        /// </summary>
        private static readonly string SettingsPath = GetSettingsFilePath();

        public bool DisableUpdating { get; set; } = false;
        public bool ShowMessageBox { get; set; } = false;
        public bool Fahrenheit { get; set; } = false;
        public bool CompatibilityMode { get; set; } = false;
        public bool DisableEmbeddedOpenRgb { get; set; } = false;
        
        public bool AutoLaunch { get; set; } = true;
        public int DelayedStart { get; set; } = 12;
        public bool AutoDetectCpu { get; set; } = true;
        public bool AutoDetectGpu { get; set; } = true;
        public bool AutoDetectMemory { get; set; } = true;
        public int DisplaySelectionValue { get; set; } = 255;

        /// <summary>
        /// The default instance means a newly built settings object always has lighting settings;
        /// Load also replaces a null that comes from "lighting": null in the file.
        /// </summary>
        public LightingSettings Lighting { get; set; } = new LightingSettings();

        // Sensor selection settings
        [JsonPropertyName("selectedNetworkInterface")]
        public string SelectedNetworkInterface { get; set; } = string.Empty;

        [JsonPropertyName("selectedGpuSensor")]
        public string SelectedGpuSensor { get; set; } = string.Empty;

        [JsonPropertyName("selectedCpuTempSensor")]
        public string SelectedCpuTempSensor { get; set; } = string.Empty;

        [JsonPropertyName("selectedCpuVoltageSensor")]
        public string SelectedCpuVoltageSensor { get; set; } = string.Empty;

        [JsonPropertyName("selectedCpuUsageSensor")]
        public string SelectedCpuUsageSensor { get; set; } = string.Empty;

        [JsonPropertyName("selectedCpuFanSensor")]
        public string SelectedCpuFanSensor { get; set; } = string.Empty;

        [JsonPropertyName("selectedPumpFanSensor")]
        public string SelectedPumpFanSensor { get; set; } = string.Empty;

        [JsonPropertyName("selectedCaseFan1Sensor")]
        public string SelectedCaseFan1Sensor { get; set; } = string.Empty;

        [JsonPropertyName("selectedCaseFan2Sensor")]
        public string SelectedCaseFan2Sensor { get; set; } = string.Empty;

        [JsonPropertyName("selectedHddSensor")]
        public string SelectedHddSensor { get; set; } = string.Empty;
        
        /// <summary>
        /// Set at construction, so when the file has no "lastSaved", the loaded value is the moment
        /// Load built the object.
        /// </summary>
        public DateTime LastSaved { get; set; } = DateTime.Now;

        private static string GetSettingsFilePath()
        {
            // Use ProgramData directory for service settings
            var defaultDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "BELVILIX",
                "N70"
            );
            
            // CreateDirectory does nothing when the folder already exists, so the first use on a
            // machine is the only one that creates it.
            Directory.CreateDirectory(defaultDir);
            return Path.Combine(defaultDir, @"setting.json");
        }

        public static string GetSettingsPath()
        {
            return SettingsPath;
        }

        public static ServiceAppSettings Load()
        {
            try
            {
                N90.Shared.Services.Logger.LogInfo("Loading ServiceAppSettings from: " + SettingsPath);
                N90.Shared.Services.Logger.LogInfo($"File exists: {File.Exists(SettingsPath)}");
                
                if (File.Exists(SettingsPath))
                {
                    var json = File.ReadAllText(SettingsPath);
                    N90.Shared.Services.Logger.LogInfo($"JSON content length: {json.Length}");
                    
                    // Property names are matched case-sensitively by default, so keys in the file
                    // must be camelCase, for example "disableUpdating"; WriteIndented has no
                    // effect when reading.
                    var options = new JsonSerializerOptions
                    {
                        WriteIndented = true,
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    };
                    
                    // Properties missing from the file keep their initializer defaults. A file
                    // whose whole content is the literal null gives a null result and falls
                    // through to the default instance.
                    var settings = JsonSerializer.Deserialize<ServiceAppSettings>(json, options);
                    if (settings != null)
                    {
                        if (settings.Lighting == null)
                        {
                            settings.Lighting = new N90.Shared.LightingSettings();
                        }
                        N90.Shared.Services.Logger.LogInfo($"Successfully loaded settings - GPU: '{settings.SelectedGpuSensor}', CPU Temp: '{settings.SelectedCpuTempSensor}'");
                        return settings;
                    }
                    else
                    {
                        N90.Shared.Services.Logger.LogInfo("Deserialized settings is null");
                    }
                }
                else
                {
                    N90.Shared.Services.Logger.LogInfo("Settings file does not exist, returning default settings");
                }
            }
            catch (Exception ex)
            {
                // This catch covers an unreadable file and malformed JSON; both are logged at info
                // level, and the default instance is then returned.
                N90.Shared.Services.Logger.LogInfo("Error loading app settings: " + ex.Message);
            }
            
            N90.Shared.Services.Logger.LogInfo("Returning new default ServiceAppSettings");
            return new ServiceAppSettings();
        }

        /// <summary>
        /// A new dictionary is built on every call. Null and empty selections are both left out, so
        /// with only SelectedGpuSensor set to "X", the result is {"selectedGpuSensor": "X"}.
        /// </summary>
        public Dictionary<string, string> GetSensorSettings()
        {
            var settings = new Dictionary<string, string>();

            // Only include sensors that have actual values (not empty strings)
            if (!string.IsNullOrEmpty(SelectedNetworkInterface))
                settings["selectedNetworkInterface"] = SelectedNetworkInterface;

            // GPU sensor setting
            if (!string.IsNullOrEmpty(SelectedGpuSensor))
                settings["selectedGpuSensor"] = SelectedGpuSensor;

            // CPU temperature sensor setting
            if (!string.IsNullOrEmpty(SelectedCpuTempSensor))
                settings["selectedCpuTempSensor"] = SelectedCpuTempSensor;

            if (!string.IsNullOrEmpty(SelectedCpuVoltageSensor))
                settings["selectedCpuVoltageSensor"] = SelectedCpuVoltageSensor;

            if (!string.IsNullOrEmpty(SelectedCpuUsageSensor))
                settings["selectedCpuUsageSensor"] = SelectedCpuUsageSensor;

            if (!string.IsNullOrEmpty(SelectedCpuFanSensor))
                settings["selectedCpuFanSensor"] = SelectedCpuFanSensor;

            if (!string.IsNullOrEmpty(SelectedPumpFanSensor))
                settings["selectedPumpFanSensor"] = SelectedPumpFanSensor;

            if (!string.IsNullOrEmpty(SelectedCaseFan1Sensor))
                settings["selectedCaseFan1Sensor"] = SelectedCaseFan1Sensor;

            if (!string.IsNullOrEmpty(SelectedCaseFan2Sensor))
                settings["selectedCaseFan2Sensor"] = SelectedCaseFan2Sensor;

            if (!string.IsNullOrEmpty(SelectedHddSensor))
                settings["selectedHddSensor"] = SelectedHddSensor;

            return settings;
        }

    }
}
