/*
 * Polls LibreHardwareMonitor and the local drives on a timer and publishes each new SystemInfoData
 * snapshot through DataUpdated. The singleton reads the shared settings file once in its
 * constructor and then opens a Computer that covers CPU, GPU, memory, motherboard, storage and
 * network. StartDataUpdates runs UpdateDataCallback on the thread pool, and that callback builds a
 * fresh snapshot through GetRealHardwareData. That method fills drive usage first. Then, under
 * _hardwareLock, it walks every top-level hardware item and routes each one by HardwareType to a
 * Process* method that writes into the same snapshot, so a later item can overwrite an earlier
 * one's values. The sensor and adapter choices in _appSettings narrow which sensors are read,
 * empty choices fall back to name-based defaults, and any failure produces a default or zeroed
 * snapshot instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.IO;
using System.Windows;
using System.Threading;
using System.Management;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows.Threading;
using N90.Client.Models;
using N90.Shared;
using LibreHardwareMonitor.Hardware;

namespace N90.Client.Services
{
    /// <summary>
    /// 系统信息数据服务
    /// 负责收集和提供系统硬件监控数据，包括CPU、GPU、内存、磁盘使用率等信息
    /// </summary>
    public partial class SystemInfoDataService
    {
        /// <summary>
        /// The single shared instance, created the first time Instance is read and guarded during
        /// creation by _lock.
        /// </summary>
        private static SystemInfoDataService? _instance;
        private static readonly object _lock = new object();
        /// <summary>
        /// The latest published snapshot. Each tick replaces it with a new object instead of
        /// changing it, and GetCurrentData hands out a clone of it.
        /// </summary>
        private SystemInfoData _currentData;
        /// <summary>
        /// A System.Threading.Timer, so callbacks run on thread-pool threads, and a slow tick can
        /// overlap the next one.
        /// </summary>
        private Timer? _updateTimer;
        /// <summary>
        /// Stops StartDataUpdates from creating a second timer; StopDataUpdates clears it so that a
        /// later start works again.
        /// </summary>
        private bool _isRunning = false;

        // LibreHardwareMonitor: CPU hardware monitoring
        private Computer? _computer;
        /// <summary>
        /// Filled by LoadConfiguration in the constructor. It can be null when the file holds a
        /// JSON null, which is why every reader uses ?. with an empty-string fallback, and that
        /// case then behaves like having no selection.
        /// </summary>
        private AppSettings _appSettings;

        // 事件定义
        public event Action<SystemInfoData>? DataUpdated;

        /// <summary>
        /// Set by DiscoverAllSensors only after a full pass succeeds, so a discovery that throws is
        /// tried again on the next tick.
        /// </summary>
        private bool _sensorsDiscovered = false;
        /// <summary>
        /// Serialises use of _computer between overlapping timer ticks and manual refreshes, since
        /// both reach GetRealHardwareData.
        /// </summary>
        private readonly object _hardwareLock = new object();
        /// <summary>
        /// Sensor map built by DiscoverAllSensors, keyed as hardwareName_sensorType_sensorName;
        /// ExtractSensorNameFromKey takes keys of this shape apart.
        /// </summary>
        private Dictionary<string, ISensor> _availableSensors = new Dictionary<string, ISensor>();
        
        /// <summary>
        /// 私有构造函数，实现单例模式
        /// 初始化默认数据对象
        /// </summary>
        private SystemInfoDataService()
        {
            // Starts from default data so that GetCurrentData has something to clone before the
            // first tick has run.
            _currentData = SystemInfoData.CreateDefaultData();
            
            // 加载配置文件
            LoadConfiguration();
            
            // 初始化LibreHardwareMonitor
            InitializeHardwareMonitor();
        }
        
        /// <summary>
        /// 单例实例属性
        /// 提供全局唯一的系统信息数据服务实例
        /// </summary>
        public static SystemInfoDataService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        // Double-checked creation: the outer null test skips the lock once the
                        // instance exists, and ??= inside the lock stops two threads that both saw
                        // null from each building an instance, each with its own opened Computer.
                        _instance ??= new SystemInfoDataService();
                    }
                }
                return _instance;
            }
        }
        
        /// <summary>
        /// 获取当前系统信息数据
        /// </summary>
        /// <returns>当前系统信息数据的克隆副本</returns>
        public SystemInfoData GetCurrentData()
        {
            // Returns a copy, so callers cannot change the snapshot the service holds.
            return _currentData.Clone();
        }
        
        /// <summary>
        /// 初始化LibreHardwareMonitor硬件监控器
        /// 配置并启动硬件监控功能
        /// </summary>
        private void InitializeHardwareMonitor()
        {
            try
            {
                // Enables every hardware group that GetHardwareMonitorData routes on; a disabled
                // group would never appear in Hardware.
                _computer = new Computer
                {
                    IsCpuEnabled = true,
                    IsGpuEnabled = true,
                    IsMemoryEnabled = true,
                    IsMotherboardEnabled = true,
                    IsStorageEnabled = true,
                    IsNetworkEnabled = true
                };

                _computer.Open();
            }
            catch (Exception)
            {
                // With _computer null, GetRealHardwareData skips sensor reading and zeroes the
                // hardware fields on every tick, while drive usage is still read.
                _computer = null;
            }
        }
        
        /// <summary>
        /// 启动数据更新定时器
        /// </summary>
        /// <param name="updateIntervalMs">更新间隔(毫秒)，默认1000ms</param>
        public void StartDataUpdates(int updateIntervalMs = 1000)
        {
            // Repeated calls while running are ignored, so the first interval stays in force until
            // StopDataUpdates is called.
            if (_isRunning)
                return;
            
            _isRunning = true;
            // A due time of 0 fires the first update at once and then every updateIntervalMs.
            // Under Timer's rules a period of 0 fires only once, and negative values other than
            // Timeout.Infinite throw.
            _updateTimer = new Timer(UpdateDataCallback, null, 0, updateIntervalMs);
        }
        
        /// <summary>
        /// 停止数据更新定时器
        /// </summary>
        public void StopDataUpdates()
        {
            _isRunning = false;
            // Disposing the timer stops future ticks, but a callback already running on the pool
            // still finishes and can raise DataUpdated one more time.
            _updateTimer?.Dispose();
            _updateTimer = null;
        }
        
        /// <summary>
        /// 数据更新回调方法
        /// 获取最新系统数据并触发更新事件
        /// </summary>
        /// <param name="state">定时器状态参数</param>
        private void UpdateDataCallback(object? state)
        {
            // Runs on a pool thread (from the timer or from RefreshDataAsync), so DataUpdated
            // handlers are not on the WPF UI thread and must marshal any UI work themselves.
            var snapshotTaken = false;
            try
            {
                var newData = GetRealHardwareData();
                snapshotTaken = true;
                if (newData != null)
                {
                    // On success the new object becomes the current data and is passed on as is,
                    // so subscribers receive the same instance the service holds, not a clone.
                    _currentData = newData;
                    DataUpdated?.Invoke(newData);
                }
                else
                {
                    // A null result means GetRealHardwareData caught an exception; subscribers
                    // still receive a snapshot on this tick, here a clone of the defaults.
                    _currentData = SystemInfoData.CreateDefaultData();
                    DataUpdated?.Invoke(_currentData.Clone());
                }
            }
            catch (Exception)
            {
                // Also reached when a DataUpdated subscriber throws during the invocation above;
                // the snapshot already taken then stays current and subscribers are not invoked a
                // second time. Otherwise defaults replace it.
                if (snapshotTaken) return;
                _currentData = SystemInfoData.CreateDefaultData();
                DataUpdated?.Invoke(_currentData.Clone());
            }
        }

        /// <summary>
        /// 获取真实硬件数据
        /// 整合系统信息、硬件监控等多种数据源
        /// </summary>
        /// <returns>系统信息数据对象</returns>
        private SystemInfoData? GetRealHardwareData()
        {
            try
            {
                // A new object on every tick, so fields that no Process* method touches keep
                // SystemInfoData's initial values, and additive fields such as the network speeds
                // start over each time.
                var data = new SystemInfoData();
                
                // 获取基础系统信息
                GetMemoryInfo(data);
                // Drive usage comes from the file system rather than LibreHardwareMonitor, so it
                // is filled even when _computer is null.
                GetDiskUsage(data);

                // 使用LibreHardwareMonitor获取温度、风扇和功耗数据
                if (_computer != null)
                {
                    // 使用锁确保硬件访问的线程安全
                    lock (_hardwareLock)
                    {
                        // Discovery also runs inside this lock, so two overlapping first ticks
                        // cannot both rebuild _availableSensors at the same time.
                        GetHardwareMonitorData(data);
                    }
                }
                else
                {
                    // 如果硬件监控器不可用，将硬件数据设置为0
                    SetMinimumHardwareValues(data);
                }
                
                data.LastUpdated = DateTime.Now;
                
                return data;
            }
            catch (Exception)
            {
                return null; // 返回null让上层使用默认数据
            }
        }

        /// <summary>
        /// 获取磁盘使用情况
        /// </summary>
        /// <param name="data">系统数据对象</param>
        private void GetDiskUsage(SystemInfoData data)
        {
            // All three drives share one try block, so an exception on any drive reaches the
            // catch, which zeroes all three, including drives already measured.
            try
            {
                // 获取C盘使用情况
                if (Directory.Exists("C:\\"))
                {
                    // Directory.Exists skips drive letters that are absent, and IsReady skips
                    // drives such as an empty optical drive; a skipped drive's field keeps its
                    // initial value.
                    var cDrive = new DriveInfo("C");
                    if (cDrive.IsReady)
                    {
                        var totalSpace = cDrive.TotalSize;
                        var freeSpace = cDrive.AvailableFreeSpace;
                        var usedSpace = totalSpace - freeSpace;
                        // Used space is the total minus the space available to the current user,
                        // divided by the total: 500 GB total with 125 GB available gives 375 / 500
                        // * 100 = 75.
                        data.CDriveUsage = (double)usedSpace / totalSpace * 100;
                    }
                }

                // 获取D盘使用情况（如果存在）
                if (Directory.Exists("D:\\"))
                {
                    // D and E follow the same steps, each in its own if, so a missing D does not
                    // stop E from being read.
                    var dDrive = new DriveInfo("D");
                    if (dDrive.IsReady)
                    {
                        var totalSpace = dDrive.TotalSize;
                        var freeSpace = dDrive.AvailableFreeSpace;
                        var usedSpace = totalSpace - freeSpace;
                        data.DDriveUsage = (double)usedSpace / totalSpace * 100;
                    }
                }

                // 获取E盘使用情况（如果存在）
                if (Directory.Exists("E:\\"))
                {
                    var eDrive = new DriveInfo("E");
                    if (eDrive.IsReady)
                    {
                        var totalSpace = eDrive.TotalSize;
                        var freeSpace = eDrive.AvailableFreeSpace;
                        var usedSpace = totalSpace - freeSpace;
                        data.EDriveUsage = (double)usedSpace / totalSpace * 100;
                    }
                }
            }
            catch
            {
                // 如果获取失败，设置为默认值
                data.CDriveUsage = 0;
                data.DDriveUsage = 0;
                data.EDriveUsage = 0;
            }
        }

        /// <summary>
        /// 获取LibreHardwareMonitor硬件监控数据
        /// </summary>
        /// <param name="data">系统信息数据对象，用于存储获取到的硬件数据</param>
        private void GetHardwareMonitorData(SystemInfoData data)
        {
            try
            {
                // 首先进行一次传感器发现，以便在配置中显示
                if (!_sensorsDiscovered)
                {
                    // Discovery fills _availableSensors from every hardware and sub-hardware item;
                    // it does not change which readings this method writes.
                    DiscoverAllSensors();
                }

                // 获取系统硬件信息
                foreach (var hardware in _computer?.Hardware ?? Array.Empty<IHardware>())
                {
                    // Refreshes this item's sensor values. Only top-level items are updated here,
                    // so sub-hardware is refreshed only where a Process* method updates it itself,
                    // as ProcessMotherboardHardware does.
                    hardware.Update();

                    // Hardware types without a case are updated but otherwise ignored. Items are
                    // handled in the library's enumeration order, and that order decides which
                    // item writes a shared field last.
                    switch (hardware.HardwareType)
                    {
                        case HardwareType.Cpu:
                            ProcessCPUHardware(hardware, data);
                            break;
                        
                        // All three GPU vendors share one handler; when several GPUs exist,
                        // ProcessGPUHardware decides which one is used.
                        case HardwareType.GpuNvidia:
                        case HardwareType.GpuAmd:
                        case HardwareType.GpuIntel:
                            ProcessGPUHardware(hardware, data);
                            break;
                            

                        // ProcessCPUHardware, ProcessMotherboardHardware and
                        // ProcessSuperIOHardware all write CPUFanSpeed, so whichever matching item
                        // comes last in enumeration order sets the final value.
                        case HardwareType.Motherboard:
                            ProcessMotherboardHardware(hardware, data);
                            break;
                        
                        case HardwareType.SuperIO:
                            ProcessSuperIOHardware(hardware, data);
                            break;
                        
                        case HardwareType.Network:
                            ProcessNetworkHardware(hardware, data);
                            break;
                            
                        case HardwareType.Memory:
                            ProcessMemoryHardware(hardware, data);
                            break;
                            
                        case HardwareType.Storage:
                            ProcessStorageHardware(hardware, data);
                            break;
                    }
                }
            }
            catch (Exception)
            {
                // Zeroes the fields that SetMinimumHardwareValues lists, even those already read
                // on this tick before the exception; drive usage and other fields filled so far
                // are kept.
                SetMinimumHardwareValues(data);
            }
        }
        
        /// <summary>
        /// 处理CPU硬件信息
        /// 根据用户配置过滤传感器
        /// </summary>
        /// <param name="hardware">CPU硬件对象</param>
        /// <param name="data">系统信息数据对象</param>
        private void ProcessCPUHardware(IHardware hardware, SystemInfoData data)
        {
            // 使用已加载的配置进行传感器过滤
            string selectedTempSensor = _appSettings?.SelectedCpuTempSensor ?? string.Empty;
            string selectedVoltageSensor = _appSettings?.SelectedCpuVoltageSensor ?? string.Empty;
            string selectedFanSensor = _appSettings?.SelectedCpuFanSensor ?? string.Empty;
            
            // Counts only the fans actually used. With no fan selected, the first fan sensor is
            // taken and fanCount becomes 1, so ShouldUseCpuFanSensor rejects the rest; with a
            // selection, the count is never consulted.
            int fanCount = 0;
            foreach (var sensor in hardware.Sensors)
            {
                switch (sensor.SensorType)
                {
                    case SensorType.Load:
                        // Takes the sensor whose name contains Total and ignores per-core load
                        // sensors. A sensor with no value writes 0.
                        if (sensor.Name.Contains("Total"))
                            data.CPUUsage = sensor.Value ?? 0;
                        break;
                    // With no selection, sensors named with Package or Tctl qualify. If several
                    // match, each one overwrites the last, so the final one in sensor order is
                    // kept.
                    case SensorType.Temperature:
                        // 如果用户配置了特定的温度传感器，只使用该传感器
                        if (ShouldUseCpuTemperatureSensor(sensor, selectedTempSensor))
                            data.CPUTemperature = sensor.Value ?? 0;
                        break;
                    case SensorType.Clock:
                        // Only the first core's clock qualifies, under either name; the names are
                        // compared whole, so Core #10 to Core #19 do not match.
                        if (sensor.Name == "CPU Core #1" || sensor.Name == "Core #1")
                            data.CPUClock = sensor.Value ?? 0;
                        break;
                    case SensorType.Fan:
                        // 如果用户配置了特定的风扇传感器，只使用该传感器
                        if (ShouldUseCpuFanSensor(sensor, selectedFanSensor, fanCount))
                        {
                            data.CPUFanSpeed = sensor.Value ?? 0;
                            fanCount++;
                        }
                        break;
                    // The power sensor goes through the CPU voltage-sensor check, which applies
                    // SelectedCpuVoltageSensor only to sensors of its own type; otherwise a power
                    // sensor whose name contains Package is used.
                    case SensorType.Power:
                        // 如果用户配置了特定的CPU功耗传感器，只使用该传感器
                        if (ShouldUseCpuVoltageSensor(sensor, selectedVoltageSensor))
                            data.CPUPower = sensor.Value ?? 0;
                        break;
                    case SensorType.Voltage:
                        // No setting applies here: every voltage sensor whose name contains CPU or
                        // VCore is taken, and the last match wins.
                        if (sensor.Name.Contains("CPU") || sensor.Name.Contains("VCore"))
                            data.CPUVoltage = sensor.Value ?? 0;
                        break;
                }
            }
        }
        
        /// <summary>
        /// 处理GPU硬件信息
        /// 根据用户配置过滤传感器
        /// </summary>
        /// <param name="hardware">GPU硬件对象</param>
        /// <param name="data">系统信息数据对象</param>
        private void ProcessGPUHardware(IHardware hardware, SystemInfoData data)
        {
            // 首先检查是否应该使用这个GPU传感器
            // 使用已加载的配置进行传感器过滤
            string selectedGpuSensor = _appSettings?.SelectedGpuSensor ?? string.Empty;
            // A configured value is compared with the GPU's hardware name as a case-insensitive
            // substring, so every GPU whose name contains it is read, and a later one overwrites
            // an earlier one.
            bool shouldUseGpuSensors = false;
            
            // 如果没有配置GPU传感器，使用第一个发现的GPU（默认行为）
            if (string.IsNullOrEmpty(selectedGpuSensor))
            {
                // 只有在GPU温度尚未设置时才使用该GPU，其他GPU不覆盖
                shouldUseGpuSensors = (data.GPUTemperature == 0);
            }
            else
            {
                // 检查当前GPU是否匹配配置的传感器
                shouldUseGpuSensors = hardware.Name.Contains(selectedGpuSensor, StringComparison.OrdinalIgnoreCase);
            }
            // Example with no selection: the first GPU processed sets GPUTemperature to, say, 45,
            // so a second GPU sees a non-zero temperature and is skipped. If the first GPU
            // reported no temperature, the second is read as well and overwrites its fields.
            if (!shouldUseGpuSensors)
            {
                return;
            }
            
            foreach (var sensor in hardware.Sensors)
            {
                switch (sensor.SensorType)
                {
                    case SensorType.Load:
                        if (sensor.Name.Contains("GPU Core"))
                            data.GPUUsage = sensor.Value ?? 0;
                        break;
                        
                    // Every temperature sensor overwrites the previous one, so the value comes
                    // from the last temperature sensor in this GPU's list.
                    case SensorType.Temperature:
                        data.GPUTemperature = sensor.Value ?? 0;
                        break;
                        
                    case SensorType.Clock:
                        if (sensor.Name.Contains("GPU Core") || sensor.Name.Contains("Graphics"))
                            data.GPUClock = sensor.Value ?? 0;
                        break;
                        
                    case SensorType.Fan:
                        // Fan and voltage keep the first reading instead: a later sensor writes
                        // only while the field is still 0, so a zero reading lets the next sensor
                        // replace it.
                        if (data.GPUFanSpeed == 0)
                            data.GPUFanSpeed = sensor.Value ?? 0;
                        break;
                        
                    case SensorType.Power:
                        // As with temperature, the last power sensor in the list wins.
                        data.GPUPower = sensor.Value ?? 0;
                        break;
                    case SensorType.Voltage:
                        if (data.GPUVoltage == 0)
                            data.GPUVoltage = sensor.Value ?? 0;
                        break;
                }
            }
        }
        
        /// <summary>
        /// 处理网络硬件信息
        /// 根据用户配置过滤传感器
        /// </summary>
        /// <param name="hardware">网络硬件对象</param>
        /// <param name="data">系统信息数据对象</param>
        private void ProcessNetworkHardware(IHardware hardware, SystemInfoData data)
        {
            // 使用已加载的配置进行传感器过滤
            string selectedNetworkInterface = _appSettings?.SelectedNetworkInterface ?? string.Empty;
            // With an adapter selected, only hardware whose name contains it (ignoring case) is
            // read, and ProcessNetworkThroughputSensor then replaces values instead of summing
            // them; with none selected, every adapter is read and the speeds add up.
            bool shouldUseNetworkSensors = false;
            
            // 如果用户配置了网卡接口，只获取该接口的数据
            if (string.IsNullOrEmpty(selectedNetworkInterface))
            {
                // 对于网络，当没有配置时才使用所有网卡
                shouldUseNetworkSensors = true;
            }
            else
            {
                // 检查当前网卡是否匹配
                shouldUseNetworkSensors = hardware.Name.Contains(selectedNetworkInterface, StringComparison.OrdinalIgnoreCase);
            }
            
            if (!shouldUseNetworkSensors)
            {
                return;
            }
            
            foreach (var sensor in hardware.Sensors)
            {
                switch (sensor.SensorType)
                {
                    // Only throughput sensors feed the speed fields; other sensor types on the
                    // adapter are skipped.
                    case SensorType.Throughput:
                        ProcessNetworkThroughputSensor(sensor, data);
                        break;
                }
            }
        }

        /// <summary>
        /// 设置最小硬件数据值
        /// 当无法获取真实硬件数据时使用
        /// </summary>
        /// <param name="data">系统信息数据对象</param>
        private void SetMinimumHardwareValues(SystemInfoData data)
        {
            // 设置数据为0，让用户知道无法获取真实的硬件数据
            data.CPUTemperature = 0;
            // Only the fields listed here are zeroed; CPUUsage, GPUUsage, GPUVoltage and drive
            // usage keep whatever they held.
            data.CPUClock = 0;
            data.CPUFanSpeed = 0;
            data.CPUPower = 0;
            data.CPUVoltage = 0;
            data.GPUTemperature = 0;
            data.GPUClock = 0;
            data.GPUFanSpeed = 0;
            data.GPUPower = 0;
            data.UploadSpeed = 0;
            data.DownloadSpeed = 0;
        }
        
        /// <summary>
        /// 手动刷新数据
        /// </summary>
        public async Task RefreshDataAsync()
        {
            // Takes the same path as a timer tick on a pool thread, so it can overlap a tick;
            // _hardwareLock serialises the hardware part, and whichever run finishes last becomes
            // _currentData.
            await Task.Run(() => UpdateDataCallback(null));
        }
        
        /// <summary>
        /// 加载配置文件
        /// </summary>
        private void LoadConfiguration()
        {
            try
            {
                string settingsPath = GetSettingsFilePath();
                // A missing file gives AppSettings defaults, whose empty selections every filter
                // treats as no choice.
                if (File.Exists(settingsPath))
                {
                    string jsonContent = File.ReadAllText(settingsPath);
                    // CamelCase matches the names AppSettings.Save writes, so keys such as
                    // selectedCpuFanSensor map back to their properties.
                    var options = new JsonSerializerOptions
                    {
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    };
                    _appSettings = JsonSerializer.Deserialize<AppSettings>(jsonContent, options);
                }
                else
                {
                    _appSettings = new AppSettings();
                }
            }
            catch (Exception)
            {
                // An unreadable file or malformed JSON is treated like a missing file.
                _appSettings = new AppSettings();
            }
        }
        
        /// <summary>
        /// 获取设置文件路径
        /// </summary>
        private string GetSettingsFilePath()
        {
            string commonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string settingsDir = Path.Combine(commonAppDataPath, "BELVILIX", "N70");
            // Creates the folder as a side effect even when only reading. This is the same
            // CommonApplicationData path that AppSettings uses, which is how choices saved through
            // AppSettings reach this service.
            Directory.CreateDirectory(settingsDir);
            return Path.Combine(settingsDir, "setting.json");
        }
        

        /// <summary>
        /// 发现所有硬件传感器并构建传感器映射表
        /// </summary>
        private void DiscoverAllSensors()
        {
            // The early exit also covers direct calls; GetHardwareMonitorData already checks the
            // same flag before calling.
            if (_sensorsDiscovered)
                return;

            try
            {
                // Cleared so that a retry after a pass that threw starts from an empty map.
                _availableSensors.Clear();

                foreach (var hardware in _computer?.Hardware ?? Array.Empty<IHardware>())
                {
                    hardware.Update();
                    string hardwareName = hardware.Name;

                    // 处理主硬件的传感器
                    ProcessSensors(hardware.Sensors, hardwareName);

                    // 处理子硬件的传感器
                    foreach (var subHardware in hardware.SubHardware)
                    {
                        subHardware.Update();
                        // Sub-hardware keys carry the parent's name as a prefix: sensor Fan #1 of
                        // type Fan on sub-hardware Chip under Board gives Board_Chip_Fan_Fan #1.
                        string subHardwareName = $"{hardwareName}_{subHardware.Name}";
                        ProcessSensors(subHardware.Sensors, subHardwareName);
                    }
                }

                _sensorsDiscovered = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 处理硬件传感器并添加到传感器映射表
        /// </summary>
        /// <param name="sensors">传感器集合</param>
        /// <param name="hardwareName">硬件名称</param>
        private void ProcessSensors(IEnumerable<ISensor> sensors, string hardwareName)
        {
            foreach (var sensor in sensors)
            {
                // 使用硬件名称和传感器名称、类型构建唯一key
                // 格式: 硬件名称_传感器类型_传感器名称
                string sensorKey = $"{hardwareName}_{sensor.SensorType}_{sensor.Name}";
                
                // 避免重复添加相同的传感器
                if (!_availableSensors.ContainsKey(sensorKey))
                {
                    _availableSensors[sensorKey] = sensor;
                }
            }
        }

        /// <summary>
        /// 从传感器key中提取传感器名称
        /// </summary>
        /// <param name="sensorKey">传感器key（格式：硬件名称_传感器类型_传感器名称）</param>
        /// <returns>传感器名称</returns>
        private string ExtractSensorNameFromKey(string sensorKey)
        {
            if (string.IsNullOrEmpty(sensorKey))
                return string.Empty;

            // Splits on every underscore and returns the last piece, so Board_Chip_Fan_Fan #1
            // gives Fan #1; a sensor name that itself contains an underscore comes back as only
            // the text after its last underscore.
            string[] parts = sensorKey.Split('_');
            // A value such as CPU Package has no underscores, splits into one piece and is used
            // whole.
            if (parts.Length >= 3)
            {
                // 新格式：硬件名称_传感器类型_传感器名称
                // 返回传感器名称部分（最后一部分）
                return parts[^1];
            }
            
            // 如果是旧格式或无法解析，直接返回原始key
            return sensorKey;
        }

        /// <summary>
        /// 检查是否应该使用指定的CPU温度传感器
        /// </summary>
        /// <param name="sensor">传感器对象</param>
        /// <param name="selectedSensor">选中的传感器名称</param>
        /// <returns>是否应该使用该传感器</returns>
        private bool ShouldUseCpuTemperatureSensor(ISensor sensor, string selectedSensor)
        {
            // 如果配置了特定传感器，只使用该传感器
            if (!string.IsNullOrEmpty(selectedSensor))
            {
                string selectedSensorName = ExtractSensorNameFromKey(selectedSensor);
                // The match is a case-insensitive substring of the sensor's own name, so a
                // selection ending in Core #1 also accepts Core #10; the hardware and type parts
                // of the key are not compared.
                return sensor.Name.Contains(selectedSensorName, StringComparison.OrdinalIgnoreCase);
            }
            
            // 否则使用默认逻辑
            return sensor.Name.Contains("Package") || sensor.Name.Contains("Tctl");
        }

        /// <summary>
        /// 检查是否应该使用指定的CPU电压传感器
        /// </summary>
        /// <param name="sensor">传感器对象</param>
        /// <param name="selectedSensor">选中的传感器名称</param>
        /// <returns>是否应该使用该传感器</returns>
        private bool ShouldUseCpuVoltageSensor(ISensor sensor, string selectedSensor)
        {
            // 如果配置了特定传感器，只使用该传感器
            if (!string.IsNullOrEmpty(selectedSensor) && selectedSensor.Contains($"_{sensor.SensorType}_"))
            {
                string selectedSensorName = ExtractSensorNameFromKey(selectedSensor);
                // Uses the same matching as the temperature check; ProcessCPUHardware applies it
                // to power sensors, so a selection counts only when its key names a sensor of
                // that type, and a chosen voltage sensor leaves the Package default in force.
                return sensor.Name.Contains(selectedSensorName, StringComparison.OrdinalIgnoreCase);
            }
            
            // 否则使用默认逻辑
            return sensor.Name.Contains("Package");
        }

        /// <summary>
        /// 检查是否应该使用指定的CPU风扇传感器
        /// </summary>
        /// <param name="sensor">传感器对象</param>
        /// <param name="selectedSensor">选中的传感器名称</param>
        /// <param name="fanCount">已处理的风扇数量</param>
        /// <returns>是否应该使用该传感器</returns>
        private bool ShouldUseCpuFanSensor(ISensor sensor, string selectedSensor, int fanCount)
        {
            // 如果配置了特定传感器，只使用该传感器
            if (!string.IsNullOrEmpty(selectedSensor))
            {
                string selectedSensorName = ExtractSensorNameFromKey(selectedSensor);
                // With a selection, every matching fan is accepted and fanCount is ignored, so the
                // last match in order is the one kept.
                return sensor.Name.Contains(selectedSensorName, StringComparison.OrdinalIgnoreCase);
            }
            
            // 否则使用默认逻辑：只取第一个风扇
            return fanCount == 0;
        }
        /// <summary>
        /// 处理主板硬件传感器
        /// </summary>
        /// <param name="hardware">主板硬件对象</param>
        /// <param name="data">系统信息数据对象</param>
        private void ProcessMotherboardHardware(IHardware hardware, SystemInfoData data)
        {
            // 获取配置的CPU风扇传感器名称
            string selectedFanSensor = _appSettings?.SelectedCpuFanSensor ?? string.Empty;
            
            // 更新主板的所有传感器
            hardware.Update();
            
            // 受控制风扇计数
            int fanCount = 0;
            
            // 获取主板的风扇传感器
            foreach (var sensor in hardware.Sensors)
            {
                switch (sensor.SensorType)
                {
                    // Voltage and temperature are listed only to be skipped; they write nothing.
                    case SensorType.Voltage:
                    case SensorType.Temperature:
                        break;
                        
                    case SensorType.Fan:
                        // 使用与SuperIO相同的风扇筛选逻辑
                        if (ShouldUseCpuFanSensor(sensor, selectedFanSensor, fanCount))
                        {
                            data.CPUFanSpeed = sensor.Value ?? 0;
                        }
                        // Unlike ProcessCPUHardware, this raises the count for every fan, used or
                        // not, so with no selection only the very first fan across the board and
                        // its sub-hardware passes.
                        fanCount++;
                        break;
                }
            }
            
            // 同时尝试获取主板子硬件中的风扇传感器
            foreach (var subHardware in hardware.SubHardware)
            {
                // The top-level loop never updates sub-hardware, so it is refreshed here before
                // its sensors are read.
                subHardware.Update();
                
                foreach (var sensor in subHardware.Sensors)
                {
                    switch (sensor.SensorType)
                    {
                        case SensorType.Voltage:
                        case SensorType.Temperature:
                            break;
                            
                        case SensorType.Fan:
                            // 使用相同的风扇筛选逻辑
                            if (ShouldUseCpuFanSensor(sensor, selectedFanSensor, fanCount))
                            {
                                // fanCount carries over from the board's own sensors, so with no
                                // selection a sub-hardware fan is used only if the board itself
                                // listed no fan.
                                data.CPUFanSpeed = sensor.Value ?? 0;
                            }
                            fanCount++;
                            break;
                    }
                }
            }
        }
        /// <summary>
        /// Same fan rule as the motherboard, but with its own count starting at 0, so with no
        /// selection the first SuperIO fan overwrites whatever CPUFanSpeed an earlier item set.
        /// </summary>
        private void ProcessSuperIOHardware(IHardware hardware, SystemInfoData data)
        {
            // 获取配置的CPU风扇传感器名称（SuperIO通常与CPU风扇关联）
            string selectedFanSensor = _appSettings?.SelectedCpuFanSensor ?? string.Empty;
            
            // 受控制风扇计数
            int fanCount = 0;
            
            foreach (var sensor in hardware.Sensors)
            {
                switch (sensor.SensorType)
                {
                    case SensorType.Fan:
                        // 使用与CPU风扇传感器相同的筛选逻辑
                        if (ShouldUseCpuFanSensor(sensor, selectedFanSensor, fanCount))
                        {
                            data.CPUFanSpeed = sensor.Value ?? 0;
                        }
                        fanCount++;
                        break;
                }
            }
        }

        private void ProcessNetworkThroughputSensor(ISensor sensor, SystemInfoData data)
        {
            // Example: a reading of 2,048,000 becomes 2,000. A sensor with no value adds or writes
            // 0.
            double speedValue = (sensor.Value ?? 0) / 1024.0; // 转换为 KB/s
            string selectedNetworkInterface = _appSettings?.SelectedNetworkInterface ?? string.Empty;

            if (sensor.Name.Contains("Upload") || sensor.Name.Contains("Sent") || sensor.Name.Contains("Tx"))
            {
                // With no adapter selected, the speeds of all adapters add up, so 300 and 200 give
                // 500 upload; with one selected, each matching sensor replaces the value.
                if (string.IsNullOrEmpty(selectedNetworkInterface))
                    data.UploadSpeed += speedValue;
                else
                    data.UploadSpeed = speedValue;
            }
            else if (sensor.Name.Contains("Download") || sensor.Name.Contains("Received") || sensor.Name.Contains("Rx"))
            {
                if (string.IsNullOrEmpty(selectedNetworkInterface))
                    data.DownloadSpeed += speedValue;
                else
                    data.DownloadSpeed = speedValue;
            }
            else
            {
                // Fallback for names that show no direction: the first throughput sensor of this
                // hardware counts as download, the second as upload, and any further ones are
                // ignored.
                var throughputSensors = sensor.Hardware.Sensors.Where(s => s.SensorType == SensorType.Throughput).ToList();
                int index = throughputSensors.IndexOf(sensor);
                if (index == 0)
                {
                    if (string.IsNullOrEmpty(selectedNetworkInterface))
                        data.DownloadSpeed += speedValue;
                    else
                        data.DownloadSpeed = speedValue;
                }
                else if (index == 1)
                {
                    if (string.IsNullOrEmpty(selectedNetworkInterface))
                        data.UploadSpeed += speedValue;
                    else
                        data.UploadSpeed = speedValue;
                }
            }
        }

        /// <summary>
        /// 清理资源
        /// </summary>
        public void Dispose()
        {
            // Stops the timer first, then closes the hardware monitor under _hardwareLock, so a
            // tick still reading sensors finishes first. Close errors are swallowed and _computer
            // is cleared either way, so any later update takes the zeroed-values path.
            StopDataUpdates();
            
            lock (_hardwareLock)
            {
                if (_computer != null)
                {
                    try
                    {
                        _computer.Close();
                    }
                    catch (Exception)
                    {
                    }
                    _computer = null;
                }
            }
        }

        private void ProcessMemoryHardware(IHardware hardware, SystemInfoData data)
        {
            // 处理内存硬件传感器
            foreach (var sensor in hardware.Sensors)
            {
                if (sensor.SensorType == SensorType.Data && sensor.Name.Contains("Memory Used"))
                {
                    // 内存使用量数据
                    break;
                }
            }
        }

        private void ProcessStorageHardware(IHardware hardware, SystemInfoData data)
        {
            // 处理存储硬件传感器
            foreach (var sensor in hardware.Sensors)
            {
                switch (sensor.SensorType)
                {
                    case SensorType.Temperature:
                        // 存储设备温度数据
                        break;
                        
                    case SensorType.Data:
                        // 磁盘使用情况数据
                        break;
                }
            }
        }
    }
}
