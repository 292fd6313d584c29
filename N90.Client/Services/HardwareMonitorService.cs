/*
 * Discovers the machine's hardware sensors through LibreHardwareMonitorLib and reads the current
 * values of the ones a caller selects. One shared instance opens a Computer with every hardware
 * group enabled, then scans it once into a map from hardware type name to hardware name to a
 * SensorInfo list. GetSelectedValues refreshes all hardware and then looks up the requested keys
 * in that map, so a scan must have run first. Two flags record whether the Computer is open and
 * whether the scan is done, and ResetSensorDiscovery clears only the second.
 */
using LibreHardwareMonitor.Hardware;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace N90.Client.Services
{
    public class HardwareMonitorService
    {
        private static HardwareMonitorService? _instance;
        private static readonly object _lock = new();

        /// <summary>
        /// Opened by InitializeAsync or InitializeHardware; both set the same fields, so either one
        /// satisfies the other's _isInitialized check.
        /// </summary>
        private Computer? computer;
        /// <summary>
        /// Hardware type name, then hardware name, then its sensors; null until the first scan and
        /// again after ResetSensorDiscovery.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<SensorInfo>>>? sensorData;
        private bool _isInitialized = false;
        private bool _sensorsDiscovered = false;

        public static HardwareMonitorService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        _instance ??= new HardwareMonitorService();
                    }
                }
                return _instance;
            }
        }

        private HardwareMonitorService()
        {
        }

        /// <summary>
        /// Opening the Computer runs on the thread pool so the caller's thread is not held while
        /// the hardware is enumerated; later calls return at once.
        /// </summary>
        public async Task InitializeAsync()
        {
            if (_isInitialized)
                return;

            // Do initialization in background
            await Task.Run(() =>
            {
                computer = new Computer
                {
                    IsCpuEnabled = true,
                    IsGpuEnabled = true,
                    IsMemoryEnabled = true,
                    IsMotherboardEnabled = true,
                    IsControllerEnabled = true,
                    IsNetworkEnabled = true,
                    IsStorageEnabled = true
                };
                computer.Open();
                _isInitialized = true;
            });
        }

        /// <summary>
        /// Opens the Computer first when needed, then scans, all on the thread pool; later calls
        /// return at once until ResetSensorDiscovery clears the flag.
        /// </summary>
        public async Task DiscoverSensorsAsync()
        {
            if (_sensorsDiscovered)
                return;

            await Task.Run(() =>
            {
                if (!_isInitialized)
                    InitializeHardware();

                DiscoverAllSensors();
                _sensorsDiscovered = true;
            });
        }

        private void InitializeHardware()
        {
            if (_isInitialized)
                return;

            computer = new Computer
            {
                IsCpuEnabled = true,
                IsGpuEnabled = true,
                IsMemoryEnabled = true,
                IsMotherboardEnabled = true,
                IsControllerEnabled = true,
                IsNetworkEnabled = true,
                IsStorageEnabled = true
            };
            computer.Open();
            _isInitialized = true;
        }

        /// <summary>
        /// Synchronous counterpart of DiscoverSensorsAsync, so a first call blocks the caller for
        /// the open and the scan; returns an empty map rather than null when no data exists.
        /// </summary>
        public Dictionary<string, Dictionary<string, List<SensorInfo>>> GetAllAvailableSensors()
        {
            if (!_sensorsDiscovered)
            {
                if (!_isInitialized)
                    InitializeHardware();

                DiscoverAllSensors();
                _sensorsDiscovered = true;
            }
            return sensorData ?? new Dictionary<string, Dictionary<string, List<SensorInfo>>>();
        }

        /// <summary>
        /// Returns true if the underlying Computer object has been opened.
        /// </summary>
        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Returns true if a full hardware sensor scan (DiscoverAllSensors) has been
        /// completed.
        /// </summary>
        public bool SensorsDiscovered => _sensorsDiscovered;

        /// <summary>
        /// True once the Computer is opened *and* a full hardware scan has been
        /// completed.
        /// </summary>
        public bool IsReady => _isInitialized && _sensorsDiscovered;

        /// <summary>
        /// Marks sensor discovery as pending again and clears the discovered sensors.
        /// </summary>
        public void ResetSensorDiscovery()
        {
            // The Computer stays open, so the next discovery only rescans.
            _sensorsDiscovered = false;
            sensorData = null;
        }

        /// <summary>
        /// Update is called on each hardware before its sensor list is read so the scan sees
        /// current sensors. Two devices with the same type and name share one list, and
        /// sub-hardware is filed in the parent's type group under a combined name.
        /// </summary>
        private void DiscoverAllSensors()
        {
            sensorData = new Dictionary<string, Dictionary<string, List<SensorInfo>>>();

            foreach (var hardware in computer!.Hardware)
            {
                hardware.Update();

                var hardwareTypeName = hardware.HardwareType.ToString();
                if (!sensorData.ContainsKey(hardwareTypeName))
                {
                    sensorData[hardwareTypeName] = new Dictionary<string, List<SensorInfo>>();
                }

                var hardwareName = hardware.Name;
                if (!sensorData[hardwareTypeName].ContainsKey(hardwareName))
                {
                    sensorData[hardwareTypeName][hardwareName] = new List<SensorInfo>();
                }

                ProcessSensors(hardware.Sensors, hardwareName, sensorData[hardwareTypeName][hardwareName]);

                foreach (var subHardware in hardware.SubHardware)
                {
                    subHardware.Update();
                    // E.g. hardware "H" with sub-hardware "S" is listed as "H_S".
                    var subHardwareName = hardwareName + "_" + subHardware.Name;
                    
                    if (!sensorData[hardwareTypeName].ContainsKey(subHardwareName))
                    {
                        sensorData[hardwareTypeName][subHardwareName] = new List<SensorInfo>();
                    }

                    ProcessSensors(subHardware.Sensors, subHardwareName, sensorData[hardwareTypeName][subHardwareName]);
                }
            }
        }

        private void ProcessSensors(IEnumerable<ISensor> sensors, string hardwareName, List<SensorInfo> sensorList)
        {
            foreach (var sensor in sensors)
            {
                // Joins hardware name, sensor type and sensor name, e.g. "H_Temperature_Core";
                // this key is what callers pass to GetSelectedValues.
                string sensorKey = $"{hardwareName}_{sensor.SensorType}_{sensor.Name}";

                var sensorInfo = new SensorInfo
                {
                    Key = sensorKey,
                    Name = sensor.Name,
                    Type = sensor.SensorType.ToString(),
                    HardwareName = hardwareName,
                    Sensor = sensor
                };

                sensorList.Add(sensorInfo);
            }
        }


        /// <summary>
        /// Refreshes every hardware and sub-hardware first so the values read are current, then
        /// walks the whole map. Keys not found and sensors without a value are simply absent from
        /// the result, and a null or empty list returns an empty map without touching the hardware,
        /// as does a call between ResetSensorDiscovery and the next scan.
        /// </summary>
        public Dictionary<string, float> GetSelectedValues(List<string> selectedKeys)
        {
            var result = new Dictionary<string, float>();
            var discoveredSensors = sensorData;
            
            if (selectedKeys == null || selectedKeys.Count == 0 || discoveredSensors == null)
                return result;

            foreach (var hardware in computer!.Hardware)
            {
                hardware.Update();
                foreach (var subHardware in hardware.SubHardware)
                {
                    subHardware.Update();
                }
            }

            foreach (var hwType in discoveredSensors)
            {
                foreach (var hardware in hwType.Value)
                {
                    foreach (var sensor in hardware.Value)
                    {
                        if (selectedKeys.Contains(sensor.Key))
                        {
                            if (sensor.Sensor.Value.HasValue)
                            {
                                result[sensor.Key] = sensor.Sensor.Value.Value;
                            }
                        }
                    }
                }
            }

            return result;
        }

        public void Close()
        {
            computer?.Close();
        }
    }

    public class SensorInfo
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string HardwareName { get; set; }
        public ISensor Sensor { get; set; }

        /// <summary>
        /// Reads the live sensor value, which changes only when its hardware's Update is called, as
        /// GetSelectedValues does.
        /// </summary>
        public float? CurrentValue => Sensor?.Value;
    }
}
