/*
 * Keeps a separate set of sensor choices and aliases for each user in a JSON file under the
 * roaming ApplicationData folder, apart from the machine-wide file that AppSettings uses. It
 * serialises with default options, so keys keep their PascalCase property names. Both Load and
 * Save swallow every exception, so Load then returns defaults and Save leaves the file as it was.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.IO;

namespace N90.Client.Models
{
    public class MonitorSettings
    {
        /// <summary>
        /// Evaluated once per process.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
            "N70", 
            "monitor_settings.json"
        );

        public List<string> SelectedSensors { get; set; } = new();
        public Dictionary<string, string> SensorAliases { get; set; } = new();
        public bool AutoDiscoverOnStartup { get; set; } = true;
        public string SelectedGpuSensor { get; set; } = string.Empty;
        public string SelectedCpuTempSensor { get; set; } = string.Empty;
        public string SelectedCpuVoltageSensor { get; set; } = string.Empty;
        public string SelectedCpuUsageSensor { get; set; } = string.Empty;
        public string SelectedNetworkInterface { get; set; } = string.Empty;
        public string SelectedCpuFanSensor { get; set; } = string.Empty;
        public string SelectedPumpFanSensor { get; set; } = string.Empty;
        public string SelectedCaseFan1Sensor { get; set; } = string.Empty;
        public string SelectedCaseFan2Sensor { get; set; } = string.Empty;

        public static MonitorSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var json = File.ReadAllText(SettingsPath);
                    // A file holding null yields a fresh default instance.
                    return JsonSerializer.Deserialize<MonitorSettings>(json) ?? new MonitorSettings();
                }
            }
            catch { }
            
            return new MonitorSettings();
        }

        public void Save()
        {
            try
            {
                var directory = Path.GetDirectoryName(SettingsPath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // There is no naming policy, so this file's keys differ in case from the shared
                // settings file even for the same selections.
                var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(SettingsPath, json);
            }
            catch { }
        }
    }
}
