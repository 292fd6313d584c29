/*
 * Reads live values from a LibreHardwareMonitor Computer and copies the chosen ones into a
 * caller-supplied HardwareData record, converting temperatures to Fahrenheit on request. Each
 * ReadHardwareData call refreshes the hardware, builds a one-time catalog of sensors keyed by
 * hardware, sensor type and sensor name, then walks every hardware item and hands it to a routine
 * for its category. All those routines read the same loaded settings: a non-empty selection is
 * matched against sensor or hardware names, while an empty one falls back to a built-in rule such
 * as a name keyword or a fan's position. ReloadConfiguration swaps the settings between reads, and
 * Close releases the Computer.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json.Serialization;
using LibreHardwareMonitor.Hardware;
using N90.Service.Models;
using N90.Service.Utils;
using N90.Shared;
using N90.Shared.Services;

namespace N90.Service;

/// <summary>
/// Owns one Computer for its whole lifetime; construction throws if the hardware cannot be opened,
/// and callers end with Close.
/// </summary>
public class HardwareReader
{
    /// <summary>
    /// The single Computer that both the sensor catalog and every per-read pass walk through its
    /// Hardware collection.
    /// </summary>
    private readonly Computer computer;
    /// <summary>
    /// Passed to Computer.Accept at the start of every read, before any sensor value is copied.
    /// </summary>
    private readonly UpdateVisitor updateVisitor;
    /// <summary>
    /// Incremented once per ReadHardwareData call, after the discovery step.
    /// </summary>
    private int _readCount;
    /// <summary>
    /// Loaded in the constructor and replaced by ReloadConfiguration; the selection checks read its
    /// Selected properties on every pass, so a reload takes effect on the next read.
    /// </summary>
    private ServiceAppSettings _appSettings;

    public HardwareReader()
    {
        computer = new Computer();
        updateVisitor = new UpdateVisitor();
        _appSettings = ServiceAppSettings.Load();
        // The settings must already be loaded here, and because InitializeComputer rethrows, the
        // success message below is logged only when opening worked.
        InitializeComputer();

        Logger.LogInfo("HardwareReader initialized successfully");
    }

    private void InitializeComputer()
    {
        try
        {
            computer.Open();
            // Every category that the dispatch in ReadHardwareData handles is switched on,
            // including network and motherboard, whose SuperIO children feed the fan readings.
            computer.IsCpuEnabled = true;
            computer.IsGpuEnabled = true;
            computer.IsMemoryEnabled = true;
            computer.IsMotherboardEnabled = true;
            computer.IsStorageEnabled = true;
            computer.IsNetworkEnabled = true;
        }
        catch (Exception ex)
        {
            ex.LogExceptionWithCaller("Failed to initialize hardware monitoring");
            // Rethrown after logging so the constructor fails instead of leaving an instance with
            // no working Computer.
            throw;
        }
    }

    /// <summary>
    /// Set true only at the end of a discovery pass that threw nothing, so a failed discovery is
    /// retried on the next read.
    /// </summary>
    private bool _sensorsDiscovered;

    /// <summary>
    /// Fills the given record in place and returns that same instance. Fields that no sensor
    /// matches keep whatever the record held before, and several routines overwrite one another in
    /// hardware order, so the last writer for a field wins. With useFahrenheit set, CPU, GPU and
    /// disk temperatures are converted as they are written.
    /// </summary>
    public HardwareData ReadHardwareData(HardwareData data, bool useFahrenheit = false)
    {
        // Refreshes all hardware before anything below reads sensor values.
        computer.Accept(updateVisitor);

        // Discover all sensors once on first read
        if (!_sensorsDiscovered)
        {
            // Runs on the first read and again on later reads until one discovery pass completes.
            DiscoverAllSensors();
        }

        _readCount++;

        // Read from configured sensors
        ReadConfiguredSensors(data, useFahrenheit);

        // With no interface chosen the adapters' speeds are summed, from zero on each read.
        if (string.IsNullOrEmpty(_appSettings.SelectedNetworkInterface))
        {
            data.UploadSpeed.value = 0;
            data.DownloadSpeed.value = 0;
        }

        // Order matters here: the CPU fan is written by ProcessCPU and then again by any SuperIO
        // item or motherboard child later in the list, so the value from the last matching
        // hardware is what the record keeps.
        foreach (var hardware in computer.Hardware)
        {
            hardware.Update();

            switch (hardware.HardwareType)
            {
                case HardwareType.Cpu:
                    ProcessCPU(hardware, data, useFahrenheit);
                    break;
                // All three GPU vendor types go through one routine; with no GPU selected, only
                // the first GPU that finds the model field empty is read.
                case HardwareType.GpuNvidia:
                case HardwareType.GpuAmd:
                case HardwareType.GpuIntel:
                    ProcessGPU(hardware, data, useFahrenheit);
                    break;
                case HardwareType.Memory:
                    ProcessRAM(hardware, data);
                    break;
                // The motherboard routine reads its SuperIO children first and then its own fan
                // sensors.
                case HardwareType.Motherboard:
                    ProcessMainboard(hardware, data, useFahrenheit);
                    break;
                // Disks are read only when their name equals the selected disk; with no disk
                // selected no disk field is written at all.
                case HardwareType.Storage:
                    // Only process the HDD that matches the configured sensor
                    if (ShouldProcessHDD(hardware))
                    {
                        ProcessHDD(hardware, data, useFahrenheit);
                    }

                    break;
                // SuperIO chips that appear as top-level hardware are handled here; those nested
                // under the motherboard reach the same routine through ProcessSubHardware.
                case HardwareType.SuperIO:
                    ProcessSuperIO(hardware, data);
                    break;
                case HardwareType.Network:
                    ProcessNetwork(hardware, data);
                    break;
            }
        }

        // The returned object is the same instance that was passed in.
        return data;
    }

    /// <summary>
    /// Only SuperIO children are read from the given list; children of any other type are refreshed
    /// and then skipped.
    /// </summary>
    private void ProcessSubHardware(HardwareData data, IHardware[] hardware, bool useFahrenheit = false)
    {
        foreach (var subhardware in hardware)
        {
            subhardware.Update();

            switch (subhardware.HardwareType)
            {
                case HardwareType.SuperIO:
                    ProcessSuperIO(subhardware, data);
                    break;
            }
        }
    }

    /// <summary>
    /// Returns the unit suffix that PrintAllSensorDetails appends straight after the formatted
    /// number, so the leading space is part of the suffix where wanted: a temperature of 45 logs as
    /// "45.0°C" but a fan as "1200 RPM". Temperature is always labelled Celsius because the logged
    /// values are the raw sensor readings. Types without a listed unit get an empty suffix.
    /// </summary>
    private string GetSensorUnit(ISensor sensor)
    {
        string unit;
        switch (sensor.SensorType)
        {
            case SensorType.Voltage:
                unit = " V";
                break;
            case SensorType.Clock:
                unit = " MHz";
                break;
            case SensorType.Temperature:
                unit = "°C";
                break;
            case SensorType.Load:
                unit = "%";
                break;
            case SensorType.Fan:
                unit = " RPM";
                break;
            case SensorType.Flow:
                unit = " L/h";
                break;
            case SensorType.Control:
                unit = "%";
                break;
            case SensorType.Level:
                unit = "%";
                break;
            case SensorType.Factor:
                unit = "";
                break;
            case SensorType.Power:
                unit = " W";
                break;
            case SensorType.Data:
                unit = " GB";
                break;
            case SensorType.SmallData:
                unit = " MB";
                break;
            case SensorType.Throughput:
                unit = " MB/s";
                break;
            case SensorType.Energy:
                unit = " Wh";
                break;
            case SensorType.Current:
                unit = " A";
                break;
            case SensorType.TimeSpan:
                unit = " s";
                break;
            case SensorType.Noise:
                unit = " dB";
                break;
            default:
                unit = "";
                break;
        }

        return unit;
    }

    /// <summary>
    /// Logs one header line and the key values for this item, then recurses into each child item.
    /// Each call has its own try block, so an error in one child is logged and the siblings and
    /// parent are still printed. A null SubHardware makes the null-conditional count compare as
    /// false and skips recursion.
    /// </summary>
    private void PrintHardwareInfo(IHardware hardware)
    {
        try
        {
            Logger.LogInfo($"=== {hardware.Name} ({hardware.HardwareType}) ===");

            // Show key hardware information in consistent format
            var keyData = ExtractKeyHardwareData(hardware);
            foreach (var item in keyData) Logger.LogInfo($"  {item.Key}: {item.Value}");

            // Process sub-hardware
            if (hardware.SubHardware?.Count() > 0)
                foreach (var subHardware in hardware.SubHardware)
                    PrintHardwareInfo(subHardware);
        }
        catch (Exception ex)
        {
            ex.LogExceptionWithCaller($"Error printing hardware info for {hardware.Name}");
        }
    }

    /// <summary>
    /// Picks the number of decimals from the sensor type, for example a voltage of 1.23456 becomes
    /// "1.235" and a fan reading of 1234.6 becomes "1235"; a sensor with no current reading gives
    /// "N/A". The F formats use the current culture's decimal separator.
    /// </summary>
    private string FormatSensorValue(ISensor sensor)
    {
        if (!sensor.Value.HasValue)
            return "N/A";

        var value = sensor.Value.Value;

        string formattedValue;
        switch (sensor.SensorType)
        {
            case SensorType.Temperature:
                formattedValue = $"{value:F1}";
                break;
            case SensorType.Voltage:
                formattedValue = $"{value:F3}";
                break;
            case SensorType.Clock:
                formattedValue = $"{value:F0}";
                break;
            case SensorType.Load:
                formattedValue = $"{value:F1}";
                break;
            case SensorType.Fan:
                formattedValue = $"{value:F0}";
                break;
            case SensorType.Flow:
                formattedValue = $"{value:F2}";
                break;
            case SensorType.Control:
                formattedValue = $"{value:F1}";
                break;
            case SensorType.Level:
                formattedValue = $"{value:F1}";
                break;
            case SensorType.Power:
                formattedValue = $"{value:F2}";
                break;
            case SensorType.Data:
                formattedValue = $"{value:F2}";
                break;
            case SensorType.SmallData:
                formattedValue = $"{value:F1}";
                break;
            case SensorType.Throughput:
                formattedValue = $"{value:F2}";
                break;
            case SensorType.Energy:
                formattedValue = $"{value:F2}";
                break;
            case SensorType.Current:
                formattedValue = $"{value:F3}";
                break;
            case SensorType.TimeSpan:
                formattedValue = $"{value:F0}";
                break;
            case SensorType.Noise:
                formattedValue = $"{value:F1}";
                break;
            case SensorType.Factor:
                formattedValue = $"{value:F4}";
                break;
            default:
                formattedValue = $"{value:F2}";
                break;
        }

        return formattedValue;
    }

    /// <summary>
    /// The model name is written unconditionally, so with several CPUs the last one in the list
    /// wins. Within each sensor type, every sensor that passes its selection check writes the
    /// field, so the last match in sensor order is the one kept. A sensor with no current reading
    /// writes 0 through GetValueOrDefault, which becomes 32 in Fahrenheit.
    /// </summary>
    private void ProcessCPU(IHardware hardware, HardwareData data, bool useFahrenheit)
    {
        data.CPUModel.value = hardware.Name;

        var cpuTempSensor = _appSettings.SelectedCpuTempSensor;
        var cpuUsageSensor = _appSettings.SelectedCpuUsageSensor;
        var cpuVoltageSensor = _appSettings.SelectedCpuVoltageSensor;
        var cpuFanSensor = _appSettings.SelectedCpuFanSensor;

        var fanCount = 0;
        foreach (var sensor in hardware.Sensors)
            switch (sensor.SensorType)
            {
                case SensorType.Temperature:
                    // Fahrenheit uses F = C × 9/5 + 32, so a 50 °C reading is stored as 122.
                    if (ShouldUseCpuTemperatureSensor(sensor, cpuTempSensor))
                    {
                        if (useFahrenheit)
                            data.CPUTemperature.value = sensor.Value.GetValueOrDefault() * 9f / 5f + 32f;
                        else
                            data.CPUTemperature.value = sensor.Value.GetValueOrDefault();
                    }

                    break;

                case SensorType.Load:
                    if (ShouldUseCpuUsageSensor(sensor, cpuUsageSensor))
                    {
                        data.CPUUsage.value = sensor.Value.GetValueOrDefault();
                    }

                    break;
                
                // Power sensors go through the CPU voltage check, which applies a selection only
                // to sensors of its own type; otherwise any Power sensor whose name contains
                // Package is written to CPUPower.
                case SensorType.Power:
                    if (ShouldUseCpuVoltageSensor(sensor, cpuVoltageSensor))
                    {
                        data.CPUPower.value = sensor.Value.GetValueOrDefault();
                    }

                    break;
                
                // As in the SuperIO and motherboard loops, the counter advances for every fan, so
                // with no selection the fan at position 1 is the one chosen.
                case SensorType.Fan:
                    if (ShouldUseCpuFanSensor(sensor, cpuFanSensor, fanCount))
                    {
                        data.CPUFanSpeed.value = sensor.Value.GetValueOrDefault();
                    }

                    fanCount++;

                    break;
            }
    }

    /// <summary>
    /// With a selection, only the sensor-name part of the stored key is compared, as a
    /// case-insensitive substring, so a selected "Core Max" matches any temperature sensor whose
    /// name contains it. The default check for Package is case-sensitive.
    /// </summary>
    private bool ShouldUseCpuTemperatureSensor(ISensor sensor, string selectedSensor)
    {
        if (!string.IsNullOrEmpty(selectedSensor))
        {
            // 从选中的传感器key中提取传感器名称
            // 格式: "硬件名_传感器类型_传感器名称"
            var sensorName = ExtractSensorNameFromKey(selectedSensor);
            return sensor.Name.Contains(sensorName, StringComparison.OrdinalIgnoreCase);
        }

        // 默认使用Package
        return sensor.Name.Contains("Package");
    }

    /// <summary>
    /// The default keyword Total matches names such as "CPU Total" but not per-core loads such as
    /// "CPU Core #1"; the comparison is case-sensitive.
    /// </summary>
    private bool ShouldUseCpuUsageSensor(ISensor sensor, string selectedSensor)
    {
        if (!string.IsNullOrEmpty(selectedSensor))
        {
            var sensorName = ExtractSensorNameFromKey(selectedSensor);
            return sensor.Name.Contains(sensorName, StringComparison.OrdinalIgnoreCase);
        }

        // 默认使用CPU Total
        return sensor.Name.Contains("Total");
    }

    /// <summary>
    /// Called for Power sensors by ProcessCPU. A selection counts only when its key names a
    /// sensor of this sensor's type, so a chosen voltage sensor does not filter power sensors; the
    /// default keeps any sensor whose name contains Package, compared case-sensitively.
    /// </summary>
    private bool ShouldUseCpuVoltageSensor(ISensor sensor, string selectedSensor)
    {
        if (!string.IsNullOrEmpty(selectedSensor) && selectedSensor.Contains($"_{sensor.SensorType}_"))
        {
            var sensorName = ExtractSensorNameFromKey(selectedSensor);
            return sensor.Name.Contains(sensorName, StringComparison.OrdinalIgnoreCase);
        }

        // 默认使用Package
        return sensor.Name.Contains("Package");
    }

    /// <summary>
    /// The position argument is consulted only when no fan is selected; with a selection the name
    /// match alone decides, and every matching fan is accepted.
    /// </summary>
    private bool ShouldUseCpuFanSensor(ISensor sensor, string selectedSensor, int fanCount)
    {
        if (!string.IsNullOrEmpty(selectedSensor))
        {
            var sensorName = ExtractSensorNameFromKey(selectedSensor);
            return sensor.Name.Contains(sensorName, StringComparison.OrdinalIgnoreCase);
        }

        // 默认使用索引为1的风扇
        return fanCount == 1;
    }

    /// <summary>
    /// Keeps only the last underscore-separated part when there are at least three parts, so
    /// "Board_Fan_Fan #2" gives "Fan #2" and a sub-hardware key such as "Board_Chip_Fan_Fan #2"
    /// gives the same. A sensor name that itself contains an underscore is cut to the text after
    /// its last underscore. A value with fewer than three parts, such as a plain "Fan #2", is
    /// returned whole, and null or empty gives an empty string.
    /// </summary>
    private string ExtractSensorNameFromKey(string sensorKey)
    {
        if (string.IsNullOrEmpty(sensorKey))
            return string.Empty;

        // 格式: "硬件名_传感器类型_传感器名称"
        var parts = sensorKey.Split('_');
        if (parts.Length >= 3)
            // 返回最后一部分，即传感器名称
            return parts[parts.Length - 1];

        return sensorKey;
    }


    /// <summary>
    /// The counter advances for every Fan sensor, so default choices are by position: with fans Fan
    /// #1 to Fan #4, position 0 feeds nothing, 1 the CPU fan, 2 case fan 1 and 3 case fan 2. One
    /// sensor may feed several fields. With a selection the match is a substring test, so a
    /// selected "Fan #1" also matches "Fan #10", and the later sensor then overwrites the field.
    /// </summary>
    private void ProcessSuperIO(IHardware hardware, HardwareData data)
    {
        var cpuFanSensor = _appSettings.SelectedCpuFanSensor;
        var caseFan1Sensor = _appSettings.SelectedCaseFan1Sensor;
        var caseFan2Sensor = _appSettings.SelectedCaseFan2Sensor;

        var fanCount = 0;
        foreach (var sensor in hardware.Sensors)
            if (sensor.SensorType == SensorType.Fan)
            {
                if (ShouldUseCpuFanSensor(sensor, cpuFanSensor, fanCount))
                {
                    data.CPUFanSpeed.value = sensor.Value.GetValueOrDefault();
                }

                if (ShouldUseCaseFan1Sensor(sensor, caseFan1Sensor, fanCount))
                {
                    data.CaseFan1Speed.value = sensor.Value.GetValueOrDefault();
                }

                if (ShouldUseCaseFan2Sensor(sensor, caseFan2Sensor, fanCount))
                {
                    data.CaseFan2Speed.value = sensor.Value.GetValueOrDefault();
                }

                fanCount++;
            }
    }

    /// <summary>
    /// The selected interface is compared as a case-insensitive substring of the adapter's name;
    /// with nothing selected every adapter passes and their speeds are added together in
    /// ProcessNetworkThroughputSensor. Only Throughput sensors are read.
    /// </summary>
    private void ProcessNetwork(IHardware hardware, HardwareData data)
    {
        var selectedNetworkInterface = _appSettings.SelectedNetworkInterface;

        // Check if this network interface should be processed
        bool shouldProcess = false;

        if (string.IsNullOrEmpty(selectedNetworkInterface))
        {
            // 如果没有选择特定网卡，处理所有网卡
            shouldProcess = true;
        }
        else if (hardware.Name.Contains(selectedNetworkInterface, StringComparison.OrdinalIgnoreCase))
        {
            // 如果选择了特定网卡，只处理匹配的网卡
            shouldProcess = true;
        }

        if (!shouldProcess) return;

        foreach (var sensor in hardware.Sensors)
            switch (sensor.SensorType)
            {
                case SensorType.Throughput:
                    ProcessNetworkThroughputSensor(sensor, data);
                    break;
            }
    }

    /// <summary>
    /// The raw reading is divided by 1024, so 2048 becomes 2.0. Named sensors are classified first,
    /// with upload keywords checked before download keywords and all checks case-sensitive. With no
    /// interface selected, the value is added to the field, which ReadHardwareData sets to zero
    /// before the adapters are read; with a selection it replaces the field.
    /// </summary>
    private void ProcessNetworkThroughputSensor(ISensor sensor, HardwareData data)
    {
        var throughputKBps = sensor.Value.GetValueOrDefault() / 1024.0;

        // 检查是否有具体的上传/下载传感器
        if (sensor.Name.Contains("Upload") || sensor.Name.Contains("Sent") || sensor.Name.Contains("Tx"))
        {
            // 如果有具体的上传传感器，直接使用
            if (string.IsNullOrEmpty(_appSettings.SelectedNetworkInterface))
                data.UploadSpeed.value = data.UploadSpeed.value + throughputKBps;
            else
                data.UploadSpeed.value = throughputKBps;
        }
        else if (sensor.Name.Contains("Download") || sensor.Name.Contains("Received") || sensor.Name.Contains("Rx"))
        {
            // 如果有具体的下载传感器，直接使用
            if (string.IsNullOrEmpty(_appSettings.SelectedNetworkInterface))
                data.DownloadSpeed.value = data.DownloadSpeed.value + throughputKBps;
            else
                data.DownloadSpeed.value = throughputKBps;
        }
        else
        {
            // 通用吞吐量传感器，需要判断是上传还是下载
            // 根据传感器在硬件中的位置来判断
            var sensors = sensor.Hardware.Sensors.Where(s => s.SensorType == SensorType.Throughput).ToList();
            // Position among this adapter's Throughput sensors in their listed order; the sensor
            // came from that same list, so it is always found. Positions from 2 upwards fall
            // through both branches and are not written.
            var sensorIndex = sensors.IndexOf(sensor);

            // 通常第一个是下载，第二个是上传
            if (sensorIndex == 0)
            {
                // 第一个吞吐量传感器，根据选择决定是否累加
                if (string.IsNullOrEmpty(_appSettings.SelectedNetworkInterface))
                    data.DownloadSpeed.value = data.DownloadSpeed.value + throughputKBps;
                else
                    data.DownloadSpeed.value = throughputKBps;
            }
            else if (sensorIndex == 1)
            {
                // 第二个吞吐量传感器，根据选择决定是否累加
                if (string.IsNullOrEmpty(_appSettings.SelectedNetworkInterface))
                    data.UploadSpeed.value = data.UploadSpeed.value + throughputKBps;
                else
                    data.UploadSpeed.value = throughputKBps;
            }
        }
    }

    /// <summary>
    /// Logs the name of every GPU passed in, including those that are then skipped.
    /// </summary>
    private void ProcessGPU(IHardware hardware, HardwareData data, bool useFahrenheit)
    {
        Logger.LogInfo("ProcessGPU, GPU硬件: " + hardware.Name);

        var selectedGpuSensor = _appSettings.SelectedGpuSensor;

        // Check if we should process this GPU
        bool shouldProcess = false;

        // With no selection, a GPU is read only while the record's model is null, empty or the
        // literal text "null"; once one GPU sets the model, any later GPU in the same record is
        // skipped.
        if (string.IsNullOrEmpty(selectedGpuSensor))
        {
            // 如果没有选择GPU，处理所有GPU（保持默认行为）
            if (data.GPUModel.value == null || string.IsNullOrEmpty(data.GPUModel.value) ||
                data.GPUModel.value == "null")
            {
                shouldProcess = true;
            }
        }
        else
        {
            // 改进的匹配逻辑：支持多种匹配方式
            bool exactMatch = hardware.Name.Equals(selectedGpuSensor, StringComparison.OrdinalIgnoreCase);
            bool containsMatch = hardware.Name.Contains(selectedGpuSensor, StringComparison.OrdinalIgnoreCase);
            bool reverseContains = selectedGpuSensor.Contains(hardware.Name, StringComparison.OrdinalIgnoreCase);

            if (exactMatch || containsMatch || reverseContains)
            {
                shouldProcess = true;
            }
        }

        if (!shouldProcess) return;

        data.GPUModel.value = hardware.Name;

        foreach (var sensor in hardware.Sensors)
            switch (sensor.SensorType)
            {
                // Every temperature sensor of the GPU writes the field, so the last one in sensor
                // order is the value kept.
                case SensorType.Temperature:
                    if (useFahrenheit)
                        data.GPUTemperature.value = sensor.Value.GetValueOrDefault() * 9f / 5f + 32f;
                    else
                        data.GPUTemperature.value = sensor.Value.GetValueOrDefault();
                    break;

                case SensorType.Load:
                    if (sensor.Name.Contains("Memory"))
                        data.GPUMemoryUsage.value = sensor.Value.GetValueOrDefault();
                    break;
                // Every Power sensor writes the field; the last one listed wins.
                case SensorType.Power:
                    data.GPUPower.value = sensor.Value.GetValueOrDefault();
                    break;
            }
    }

    /// <summary>
    /// Every Load sensor writes RAMUsage, last one wins. For Data sensors the two branches together
    /// accept any name containing Available, ignoring case, and again the last match wins.
    /// </summary>
    private void ProcessRAM(IHardware hardware, HardwareData data)
    {
        foreach (var sensor in hardware.Sensors)
            switch (sensor.SensorType)
            {
                case SensorType.Load:
                    data.RAMUsage.value = sensor.Value.GetValueOrDefault();
                    break;
                case SensorType.Data:
                    if (sensor.Name.Equals("Memory Available", StringComparison.OrdinalIgnoreCase))
                        data.AvailableRAM.value = sensor.Value.GetValueOrDefault();
                    else if (sensor.Name.Contains("Available", StringComparison.OrdinalIgnoreCase))
                        data.AvailableRAM.value = sensor.Value.GetValueOrDefault();
                    break;
            }
    }

    private void ProcessMainboard(IHardware hardware, HardwareData data, bool useFahrenheit)
    {
        // Children are read before the board's own fans, so a selected case fan that matches in
        // both places ends up with the board's own value.
        if (hardware.SubHardware?.Any() == true) ProcessSubHardware(data, hardware.SubHardware, useFahrenheit);

        var caseFan1Sensor = _appSettings.SelectedCaseFan1Sensor;
        var caseFan2Sensor = _appSettings.SelectedCaseFan2Sensor;

        // Counts every Fan sensor on the board itself; its numbering is separate from that of the
        // SuperIO children read above.
        var fanCount = 0;
        foreach (var sensor in hardware.Sensors)
            if (sensor.SensorType == SensorType.Fan)
            {
                if (ShouldUseCaseFan1Sensor(sensor, caseFan1Sensor, fanCount))
                {
                    data.CaseFan1Speed.value = sensor.Value.GetValueOrDefault();
                    Logger.LogInfo(
                        $"ProcessMainboard, FAN1风扇选中：{caseFan1Sensor}，值为: {data.CaseFan1Speed.value}");
                }

                if (ShouldUseCaseFan2Sensor(sensor, caseFan2Sensor, fanCount))
                {
                    data.CaseFan2Speed.value = sensor.Value.GetValueOrDefault();
                    Logger.LogInfo(
                        $"ProcessMainboard, FAN2风扇选中：{caseFan2Sensor}，值为: {data.CaseFan2Speed.value}");
                }

                fanCount++;
            }
    }

    /// <summary>
    /// With no selection, the third Fan sensor by position (index 2) is chosen; with a selection,
    /// every fan whose name contains the key's sensor name, ignoring case, is accepted.
    /// </summary>
    private bool ShouldUseCaseFan1Sensor(ISensor sensor, string selectedSensor, int fanCount)
    {
        if (!string.IsNullOrEmpty(selectedSensor))
        {
            var sensorName = ExtractSensorNameFromKey(selectedSensor);
            return sensor.Name.Contains(sensorName, StringComparison.OrdinalIgnoreCase);
        }

        // 默认使用索引为2的风扇作为机箱风扇1
        return fanCount == 2;
    }

    /// <summary>
    /// Same rule as case fan 1, with the default at the fourth Fan sensor (index 3).
    /// </summary>
    private bool ShouldUseCaseFan2Sensor(ISensor sensor, string selectedSensor, int fanCount)
    {
        if (!string.IsNullOrEmpty(selectedSensor))
        {
            var sensorName = ExtractSensorNameFromKey(selectedSensor);
            return sensor.Name.Contains(sensorName, StringComparison.OrdinalIgnoreCase);
        }

        // 默认使用索引为3的风扇作为机箱风扇2
        return fanCount == 3;
    }

    /// <summary>
    /// Requires a whole-name, case-insensitive match with the selected disk; an empty selection, a
    /// mismatch or any exception all give false.
    /// </summary>
    private bool ShouldProcessHDD(IHardware hardware)
    {
        try
        {
            var selectedHddSensor = _appSettings.SelectedHddSensor;

            // 如果没有选择HDD，不处理任何HDD
            if (string.IsNullOrEmpty(selectedHddSensor)) return false;

            // 只处理选中的HDD硬件 - 硬件名称完全匹配
            return hardware.Name.Equals(selectedHddSensor, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Logger.LogError("Error checking HDD selection: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Every temperature sensor writes the field, so the last one listed wins. For the other types,
    /// the default branch's condition groups as "Used Space" or "Usage" or ("Used" and "%"),
    /// because &amp;&amp; binds tighter than ||: a name with "Used" but no "%" is not taken.
    /// </summary>
    private void ProcessHDD(IHardware hardware, HardwareData data, bool useFahrenheit)
    {
        foreach (var sensor in hardware.Sensors)
            switch (sensor.SensorType)
            {
                case SensorType.Temperature:
                    if (useFahrenheit)
                        data.HDDTemperature.value = ConvertToFahrenheit(sensor.Value.GetValueOrDefault());
                    else
                        data.HDDTemperature.value = sensor.Value.GetValueOrDefault();
                    break;
                case SensorType.Load:
                    // 优先读取 Used Space 传感器
                    if (sensor.Name.Equals("Used Space", StringComparison.OrdinalIgnoreCase))
                        data.HDDUsage.value = sensor.Value.GetValueOrDefault();
                    break;
                case SensorType.Data:
                    // 处理Data类型的传感器
                    if (sensor.Name.Equals("Used Space", StringComparison.OrdinalIgnoreCase))
                        data.HDDUsage.value = sensor.Value.GetValueOrDefault();
                    break;
                case SensorType.Level:
                    // 处理Level类型的传感器
                    if (sensor.Name.Equals("Used Space", StringComparison.OrdinalIgnoreCase))
                        data.HDDUsage.value = sensor.Value.GetValueOrDefault();
                    break;
                default:
                    // 对于其他类型的传感器，检查名称中是否包含使用率相关的关键词
                    if (sensor.Name.Contains("Used Space", StringComparison.OrdinalIgnoreCase) ||
                        sensor.Name.Contains("Usage", StringComparison.OrdinalIgnoreCase) ||
                        sensor.Name.Contains("Used", StringComparison.OrdinalIgnoreCase) &&
                        sensor.Name.Contains("%", StringComparison.OrdinalIgnoreCase))
                        data.HDDUsage.value = sensor.Value.GetValueOrDefault();
                    break;
            }
    }

    /// <summary>
    /// A rate counter's first NextValue is a baseline that returns 0, so the second sample after
    /// the one-second wait gives the average load over that second. Being async void, the caller
    /// returns at once and the record's CPUUsage is written about a second later. The counter is
    /// disposed when the method finishes, after the second sample.
    /// </summary>
    public async void GetCpuUsage(HardwareData hardwareData)
    {
        using var pc = new PerformanceCounter("Processor", "% Processor Time", "_Total");
        var cpuUsage = pc.NextValue();
        await Task.Delay(1000);
        cpuUsage = pc.NextValue();
        Console.WriteLine($"任务管理器风格: {cpuUsage}%");
        hardwareData.CPUUsage.value = cpuUsage;
    }

    #region Hardware Summary

    /// <summary>
    /// Counts top-level hardware by type and all sensors recursively, then logs type counts sorted
    /// by name and the ten most common sensor types. Any error is logged and the summary is cut
    /// short.
    /// </summary>
    private void LogHardwareSummary()
    {
        try
        {
            Logger.LogInfo("=== HARDWARE SUMMARY ===");

            var totalSensors = 0;
            var validSensors = 0;
            var hardwareByType = new Dictionary<HardwareType, int>();
            var sensorsByType = new Dictionary<SensorType, int>();

            foreach (var hardware in computer.Hardware)
            {
                // The entry is created at zero first so the increment below always has a key to
                // update.
                if (!hardwareByType.ContainsKey(hardware.HardwareType))
                    hardwareByType[hardware.HardwareType] = 0;
                hardwareByType[hardware.HardwareType]++;

                CountSensorsRecursive(hardware, ref totalSensors, ref validSensors, sensorsByType);
            }

            Logger.LogInfo($"Hardware Components: {computer.Hardware.Count} total");
            foreach (var kvp in hardwareByType.OrderBy(x => x.Key.ToString()))
                Logger.LogInfo($"  {kvp.Key}: {kvp.Value} component(s)");

            Logger.LogInfo($"Sensors: {validSensors}/{totalSensors} valid");
            foreach (var kvp in sensorsByType.OrderByDescending(x => x.Value).Take(10))
                Logger.LogInfo($"  {kvp.Key}: {kvp.Value} sensor(s)");

            Logger.LogInfo("=== END SUMMARY ===");
        }
        catch (Exception ex)
        {
            ex.LogExceptionWithCaller("Error generating hardware summary");
        }
    }

    // Extract key hardware data in consistent format
    private Dictionary<string, string> ExtractKeyHardwareData(IHardware hardware)
    {
        // Only sensors holding a value are considered, and a null sensor list is treated as empty.
        // The routine for the hardware type adds labelled strings; if it adds nothing, one Status
        // line reports the sensor count. An exception adds an Error entry and keeps any entries
        // already made.
        var keyData = new Dictionary<string, string>();

        try
        {
            var sensors = hardware.Sensors?.Where(s => s.Value.HasValue).ToList() ?? new List<ISensor>();

            switch (hardware.HardwareType)
            {
                case HardwareType.Cpu:
                    ExtractCpuKeyData(sensors, keyData);
                    break;
                case HardwareType.GpuNvidia:
                case HardwareType.GpuAmd:
                case HardwareType.GpuIntel:
                    ExtractGpuKeyData(sensors, keyData);
                    break;
                case HardwareType.Memory:
                    ExtractMemoryKeyData(sensors, keyData);
                    break;
                case HardwareType.Motherboard:
                    ExtractMotherboardKeyData(sensors, keyData);
                    break;
                case HardwareType.Storage:
                    ExtractStorageKeyData(sensors, keyData);
                    break;
                case HardwareType.Network:
                    ExtractNetworkKeyData(sensors, keyData);
                    break;
                default:
                    ExtractGenericKeyData(sensors, keyData);
                    break;
            }

            if (keyData.Count == 0)
                keyData["Status"] = $"{sensors.Count} sensors available";
        }
        catch (Exception ex)
        {
            keyData["Error"] = $"Failed to extract data: {ex.Message}";
        }

        return keyData;
    }

    private void ExtractCpuKeyData(List<ISensor> sensors, Dictionary<string, string> keyData)
    {
        // Takes the first matching sensor in listed order; the plain Total test already covers
        // names containing CPU Total.
        var usage = sensors.FirstOrDefault(s =>
            s.SensorType == SensorType.Load && (s.Name.Contains("Total") || s.Name.Contains("CPU Total")));
        if (usage != null) keyData["CPU Usage"] = $"{usage.Value:F1}%";

        // Package or Tctl picks the package temperature; the label always says Celsius because the
        // raw value is used.
        var temp = sensors.FirstOrDefault(s =>
            s.SensorType == SensorType.Temperature && (s.Name.Contains("Package") || s.Name.Contains("Tctl")));
        if (temp != null) keyData["CPU Temperature"] = $"{temp.Value:F1}°C";

        var power = sensors.FirstOrDefault(s =>
            s.SensorType == SensorType.Power && (s.Name.Contains("Package")));
        if (power != null) keyData["CPU Power"] = $"{power.Value:F1}W";

        var bus = sensors.FirstOrDefault(s =>
            s.SensorType == SensorType.Clock && (s.Name.Contains("Bus Speed") || s.Name.Contains("BCLK")));
        if (bus != null) keyData["CPU Base Clock"] = $"{bus.Value:F0} MHz";
    }

    private void ExtractGpuKeyData(List<ISensor> sensors, Dictionary<string, string> keyData)
    {
        // Any Load sensor with GPU in its name qualifies, so the first such sensor listed is used
        // even if it is not the core load.
        var usage = sensors.FirstOrDefault(s =>
            s.SensorType == SensorType.Load && (s.Name.Contains("GPU Core") || s.Name.Contains("GPU")));
        if (usage != null) keyData["GPU Usage"] = $"{usage.Value:F1}%";

        var temp = sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature && s.Name.Contains("GPU"));
        if (temp != null) keyData["GPU Temperature"] = $"{temp.Value:F1}°C";

        // The first Power sensor of the GPU is used, whatever its name.
        var power = sensors.FirstOrDefault(s => s.SensorType == SensorType.Power);
        if (power != null) keyData["GPU Power"] = $"{power.Value:F1}W";

        var memory = sensors.FirstOrDefault(s => s.SensorType == SensorType.Load && s.Name.Contains("Memory"));
        if (memory != null) keyData["GPU Memory"] = $"{memory.Value:F1}%";
    }

    private void ExtractMemoryKeyData(List<ISensor> sensors, Dictionary<string, string> keyData)
    {
        // The first Load sensor is taken as the memory usage.
        var usage = sensors.FirstOrDefault(s => s.SensorType == SensorType.Load);
        if (usage != null) keyData["Memory Usage"] = $"{usage.Value:F1}%";

        var used = sensors.FirstOrDefault(s => s.SensorType == SensorType.Data && s.Name.Contains("Used"));
        if (used != null) keyData["Memory Used"] = $"{used.Value:F1} GB";

        var available = sensors.FirstOrDefault(s => s.SensorType == SensorType.Data && s.Name.Contains("Available"));
        if (available != null) keyData["Memory Available"] = $"{available.Value:F1} GB";
    }

    private void ExtractMotherboardKeyData(List<ISensor> sensors, Dictionary<string, string> keyData)
    {
        // The first temperature and first fan on the board stand for the whole system.
        var temp = sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature);
        if (temp != null) keyData["System Temperature"] = $"{temp.Value:F1}°C";

        var fan = sensors.FirstOrDefault(s => s.SensorType == SensorType.Fan);
        if (fan != null) keyData["System Fan"] = $"{fan.Value:F0} RPM";

        // The first voltage whose name contains CPU or VCore is shown with three decimals.
        var voltage = sensors.FirstOrDefault(s =>
            s.SensorType == SensorType.Voltage && (s.Name.Contains("CPU") || s.Name.Contains("VCore")));
        if (voltage != null) keyData["CPU Voltage"] = $"{voltage.Value:F3}V";
    }

    private void ExtractStorageKeyData(List<ISensor> sensors, Dictionary<string, string> keyData)
    {
        // First temperature, load and throughput sensors of the disk, each taken in listed order.
        var temp = sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature);
        if (temp != null) keyData["Storage Temperature"] = $"{temp.Value:F1}°C";

        var usage = sensors.FirstOrDefault(s => s.SensorType == SensorType.Load);
        if (usage != null) keyData["Storage Usage"] = $"{usage.Value:F1}%";

        var throughput = sensors.FirstOrDefault(s => s.SensorType == SensorType.Throughput);
        if (throughput != null) keyData["Storage Throughput"] = $"{throughput.Value:F1} MB/s";
    }

    private void ExtractNetworkKeyData(List<ISensor> sensors, Dictionary<string, string> keyData)
    {
        // The throughput value is labelled in MB/s as the sensor reports it, without the 1024
        // division used in ProcessNetworkThroughputSensor.
        var throughput = sensors.FirstOrDefault(s => s.SensorType == SensorType.Throughput);
        if (throughput != null) keyData["Network Throughput"] = $"{throughput.Value:F1} MB/s";

        // Data sensors are matched on Upload and Download, case-sensitively.
        var upload = sensors.FirstOrDefault(s => s.SensorType == SensorType.Data && s.Name.Contains("Upload"));
        if (upload != null) keyData["Upload"] = $"{upload.Value:F1} MB";

        var download = sensors.FirstOrDefault(s => s.SensorType == SensorType.Data && s.Name.Contains("Download"));
        if (download != null) keyData["Download"] = $"{download.Value:F1} MB";
    }

    /// <summary>
    /// Used for any hardware type without its own routine, SuperIO included.
    /// </summary>
    private void ExtractGenericKeyData(List<ISensor> sensors, Dictionary<string, string> keyData)
    {
        var temp = sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature);
        if (temp != null) keyData["Temperature"] = $"{temp.Value:F1}°C";

        var load = sensors.FirstOrDefault(s => s.SensorType == SensorType.Load);
        if (load != null) keyData["Load"] = $"{load.Value:F1}%";

        var power = sensors.FirstOrDefault(s => s.SensorType == SensorType.Power);
        if (power != null) keyData["Power"] = $"{power.Value:F1}W";

        // Gives generic hardware its own count line, so the Status fallback in
        // ExtractKeyHardwareData never applies to these types.
        if (keyData.Count == 0)
            keyData["Sensors"] = $"{sensors.Count} available";
    }

    // Print ALL sensors in a hardware component
    private void PrintAllSensorDetails(IHardware hardware)
    {
        // Logs every sensor, valid or not, numbered from 1 and padded to three digits such as
        // "[001]", with its identifier and index. The min and max range is printed only for
        // sensors with a current value. Children are printed after the item's own sensors, each
        // with its own try block.
        try
        {
            Logger.LogInfo($"=== ALL SENSORS FOR {hardware.Name} ===");

            var sensors = hardware.Sensors?.ToList() ?? new List<ISensor>();
            Logger.LogInfo($"Total sensors found: {sensors.Count}");

            for (var i = 0; i < sensors.Count; i++)
            {
                var sensor = sensors[i];
                var unit = GetSensorUnit(sensor);
                var formattedValue = FormatSensorValue(sensor);
                var status = sensor.Value.HasValue ? "VALID" : "INVALID";

                Logger.LogInfo(
                    $"[{i + 1:D3}] {sensor.SensorType} | {sensor.Name} | {formattedValue}{unit} | {status}");
                Logger.LogInfo($"      ID: {sensor.Identifier} | Index: {sensor.Index}");

                if (sensor.Value.HasValue)
                    Logger.LogInfo(
                        $"      Range: {sensor.Min?.ToString("F2") ?? "N/A"} ~ {sensor.Max?.ToString("F2") ?? "N/A"}");
            }

            foreach (var subHardware in hardware.SubHardware ?? Enumerable.Empty<IHardware>())
                PrintAllSensorDetails(subHardware);

            Logger.LogInfo($"=== END ALL SENSORS FOR {hardware.Name} ===");
        }
        catch (Exception ex)
        {
            ex.LogExceptionWithCaller($"Error printing all sensor details for {hardware.Name}");
        }
    }

    /// <summary>
    /// The two counters and the type table are shared through every level of recursion, so the
    /// totals cover children at any depth.
    /// </summary>
    private void CountSensorsRecursive(IHardware hardware, ref int totalSensors, ref int validSensors,
        Dictionary<SensorType, int> sensorTypes)
    {
        // A sensor counts as valid only when it holds a value at the time of counting.
        foreach (var sensor in hardware.Sensors)
        {
            totalSensors++;
            if (sensor.Value.HasValue) validSensors++;

            if (!sensorTypes.ContainsKey(sensor.SensorType))
                sensorTypes[sensor.SensorType] = 0;
            sensorTypes[sensor.SensorType]++;
        }

        foreach (var subHardware in hardware.SubHardware) CountSensorsRecursive(subHardware, ref totalSensors, ref validSensors, sensorTypes);
    }

    #endregion

    #region Configured Sensor Reading

    private void ReadConfiguredSensors(HardwareData data, bool useFahrenheit)
    {
        var sensorSettings = _appSettings.GetSensorSettings();

        if (sensorSettings.TryGetValue("selectedCpuTempSensor", out var cpuTempSensor) &&
            ReadSensorValue(cpuTempSensor) is float cpuTemperature)
            data.CPUTemperature.value = useFahrenheit ? ConvertToFahrenheit(cpuTemperature) : cpuTemperature;

        if (sensorSettings.TryGetValue("selectedCpuUsageSensor", out var cpuUsageSensor) &&
            ReadSensorValue(cpuUsageSensor) is float cpuUsage)
            data.CPUUsage.value = cpuUsage;

        if (sensorSettings.TryGetValue("selectedGpuSensor", out var gpuSensor))
            ReadGpuSensorData(gpuSensor, data, useFahrenheit);

        ReadFanSensors(sensorSettings, data);
    }

    /// <summary>
    /// Looks up the full catalog key and returns the sensor's current value; an empty key, a key
    /// not in the catalog or a sensor with no reading all give null. It does not refresh hardware,
    /// so the value is whatever the last update left.
    /// </summary>
    private float? ReadSensorValue(string sensorKey)
    {
        if (string.IsNullOrEmpty(sensorKey) || !_availableSensors.TryGetValue(sensorKey, out var sensor))
            return null;

        return sensor.Value;
    }

    /// <summary>
    /// Finds a GPU whose name equals the key exactly and case-sensitively, refreshes it and reads
    /// its first temperature sensor and its first Load sensor named with GPU Memory. Unlike
    /// ProcessGPU, fields are written only when a reading exists, so a missing sensor leaves the
    /// old value instead of 0.
    /// </summary>
    private void ReadGpuSensorData(string gpuSensorKey, HardwareData data, bool useFahrenheit)
    {
        try
        {
            var gpuHardware = computer.Hardware.FirstOrDefault(h =>
                (h.HardwareType == HardwareType.GpuNvidia || h.HardwareType == HardwareType.GpuAmd ||
                 h.HardwareType == HardwareType.GpuIntel) && h.Name == gpuSensorKey);

            if (gpuHardware != null)
            {
                gpuHardware.Update();

                // Read GPU temperature
                var tempSensor = gpuHardware.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature);
                if (tempSensor?.Value != null)
                    data.GPUTemperature.value =
                        useFahrenheit ? ConvertToFahrenheit(tempSensor.Value.Value) : tempSensor.Value.Value;

                // Read GPU memory usage
                var memorySensor = gpuHardware.Sensors.FirstOrDefault(s =>
                    s.SensorType == SensorType.Load && s.Name.Contains("GPU Memory"));
                if (memorySensor?.Value != null)
                    data.GPUMemoryUsage.value = memorySensor.Value.Value;

                Logger.LogDebug($"GPU data from configured sensor: Temp={data.GPUTemperature.value}°{(useFahrenheit ? "F" : "C")}, MemUsage={data.GPUMemoryUsage.value}%");
            }
        }
        catch (Exception ex)
        {
            ex.LogExceptionWithCaller("Error reading GPU sensor data");
        }
    }

    /// <summary>
    /// Each fan field is read through the catalog by the stored key; a missing setting, an unknown
    /// key or a sensor with no reading leaves that field unchanged.
    /// </summary>
    private void ReadFanSensors(Dictionary<string, string> sensorSettings, HardwareData data)
    {
        try
        {
            // Read CPU fan sensor
            if (sensorSettings.TryGetValue("selectedCpuFanSensor", out var cpuFanSensor))
            {
                var cpuFanValue = ReadSensorValue(cpuFanSensor);
                if (cpuFanValue.HasValue)
                {
                    data.CPUFanSpeed.value = cpuFanValue.Value;
                    Logger.LogDebug($"CPU Fan from configured sensor: {data.CPUFanSpeed.value} RPM");
                }
            }

            // Read case fan 1 sensor
            if (sensorSettings.TryGetValue("selectedCaseFan1Sensor", out var caseFan1Sensor))
            {
                var caseFan1Value = ReadSensorValue(caseFan1Sensor);
                if (caseFan1Value.HasValue)
                {
                    data.CaseFan1Speed.value = caseFan1Value.Value;
                    Logger.LogDebug($"Case Fan 1 from configured sensor: {data.CaseFan1Speed.value} RPM");
                }
            }

            // Read case fan 2 sensor
            if (sensorSettings.TryGetValue("selectedCaseFan2Sensor", out var caseFan2Sensor))
            {
                var caseFan2Value = ReadSensorValue(caseFan2Sensor);
                if (caseFan2Value.HasValue)
                {
                    data.CaseFan2Speed.value = caseFan2Value.Value;
                    Logger.LogDebug($"Case Fan 2 from configured sensor: {data.CaseFan2Speed.value} RPM");
                }
            }
        }
        catch (Exception ex)
        {
            ex.LogExceptionWithCaller("Error reading fan sensors");
        }
    }

    /// <summary>
    /// Same dispatch as ReadHardwareData but without the SuperIO and Network cases, so top-level
    /// SuperIO fans and network speeds are not read here.
    /// </summary>
    private void ReadDefaultSensors(HardwareData data, bool useFahrenheit)
    {
        // Fallback to default hardware reading
        foreach (var hardware in computer.Hardware)
        {
            hardware.Update();

            switch (hardware.HardwareType)
            {
                case HardwareType.Cpu:
                    ProcessCPU(hardware, data, useFahrenheit);
                    break;
                case HardwareType.GpuNvidia:
                case HardwareType.GpuAmd:
                case HardwareType.GpuIntel:
                    ProcessGPU(hardware, data, useFahrenheit);
                    break;
                case HardwareType.Memory:
                    ProcessRAM(hardware, data);
                    break;
                case HardwareType.Motherboard:
                    ProcessMainboard(hardware, data, useFahrenheit);
                    break;
                case HardwareType.Storage:
                    if (ShouldProcessHDD(hardware))
                    {
                        ProcessHDD(hardware, data, useFahrenheit);
                    }

                    break;
            }
        }
    }

    /// <summary>
    /// For example 25 °C gives 77 and -40 gives -40.
    /// </summary>
    private float ConvertToFahrenheit(float celsius)
    {
        return celsius * 9f / 5f + 32f;
    }

    #endregion

    #region Discover Hardware Sensors
    /// <summary>
    /// Catalog keyed as "hardware_type_name", or "parent_child_type_name" for a child item, holding
    /// the live sensor objects so a lookup sees each sensor's latest updated value.
    /// </summary>
    private Dictionary<string, ISensor> _availableSensors = new();

    /// <summary>
    /// Builds the catalog once per instance and returns at once after a successful pass; the
    /// catalog is cleared first so a retry after a failed pass starts empty.
    /// </summary>
    public void DiscoverAllSensors()
    {
        if (_sensorsDiscovered) return;

        try
        {
            _availableSensors.Clear();

            foreach (var hardware in computer.Hardware)
            {
                hardware.Update();
                var hardwareName = hardware.Name;

                // Process main hardware sensors
                ProcessSensors(hardware.Sensors, hardwareName);

                // Process sub-hardware sensors
                foreach (var subHardware in hardware.SubHardware)
                {
                    subHardware.Update();
                    // A child's sensors get the parent name in front, so a fan on child "Chip" of
                    // "Board" has a key like "Board_Chip_Fan_Fan #1".
                    var subHardwareName = $"{hardwareName}_{subHardware.Name}";
                    ProcessSensors(subHardware.Sensors, subHardwareName);
                }
            }

            // Reached only when every item was processed without an exception.
            _sensorsDiscovered = true;
        }
        catch (Exception ex)
        {
            ex.LogExceptionWithCaller("Error discovering sensors");
        }
    }

    /// <summary>
    /// The first sensor seen for a key is kept; a later sensor with the same hardware name, type
    /// and name is dropped, so two top-level items with identical names share one set of keys.
    /// </summary>
    private void ProcessSensors(IEnumerable<ISensor> sensors, string hardwareName)
    {
        foreach (var sensor in sensors)
        {
            var key = $"{hardwareName}_{sensor.SensorType}_{sensor.Name}";

            if (!_availableSensors.ContainsKey(key))
                _availableSensors[key] = sensor;
        }
    }

    /// <summary>
    /// If Load throws, the assignment never happens and the previous settings stay in use; every
    /// exception is swallowed, so callers never see a failure from here.
    /// </summary>
    public void ReloadConfiguration()
    {
        try
        {
            _appSettings = ServiceAppSettings.Load();
            
            // Re-discover sensors if not already done
            if (!_sensorsDiscovered)
            {
                DiscoverAllSensors();
            }
            
            // Validate and update sensor configuration
            ValidateAndUpdateSensorConfiguration();
        }
        catch (Exception)
        {
            // 不抛出异常，避免影响UI响应
        }
    }

    /// <summary>
    /// Each stored setting maps a setting name to a sensor key, or for the GPU, network and disk
    /// settings to a hardware name; one still in the catalog or the hardware list is kept, and a
    /// missing one is replaced by a fallback, or left as loaded when no fallback exists. Fallbacks
    /// are merged after the loop and written back into the settings, and any exception ends the
    /// check silently.
    /// </summary>
    private void ValidateAndUpdateSensorConfiguration()
    {
        try
        {
            var currentSettings = _appSettings.GetSensorSettings();
            var updatedSettings = new Dictionary<string, string>();
            var fallbackSettings = new Dictionary<string, string>();

            // 检查每个传感器设置是否仍然有效
            foreach (var setting in currentSettings)
            {
                var sensorType = setting.Key;
                var sensorKey = setting.Value;

                if (_availableSensors.ContainsKey(sensorKey) || computer.Hardware.Any(h => h.Name == sensorKey))
                {
                    updatedSettings[sensorType] = sensorKey;
                }
                else
                {
                    var fallbackSensor = FindFallbackSensor(sensorType);

                    if (fallbackSensor != null)
                    {
                        fallbackSettings[sensorType] = fallbackSensor;
                    }
                }
            }

            foreach (var update in fallbackSettings) updatedSettings[update.Key] = update.Value;

            foreach (var property in typeof(ServiceAppSettings).GetProperties())
                if (property.GetCustomAttribute<JsonPropertyNameAttribute>() is { } json &&
                    updatedSettings.TryGetValue(json.Name, out var value))
                    property.SetValue(_appSettings, value);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Maps a setting name to a catalog key. The CPU, pump and both case fan settings all fall back
    /// to the same first Fan sensor, so they end up sharing one key. Unknown setting names and any
    /// exception give null.
    /// </summary>
    private string? FindFallbackSensor(string sensorType)
    {
        try
        {
            switch (sensorType)
            {
                // These two settings hold hardware names, so the fallback is a hardware name too.
                case "selectedNetworkInterface":
                    return FindFirstSensorByHardwareType("Network");

                case "selectedGpuSensor":
                    return FindFirstSensorByHardwareType("Gpu");

                case "selectedCpuTempSensor":
                    return FindFirstSensorByTypeAndName("Temperature", "Package", "Core Max");

                case "selectedCpuVoltageSensor":
                    return FindFirstSensorByTypeAndName("Voltage", "CPU Core");

                case "selectedCpuUsageSensor":
                    return FindFirstSensorByTypeAndName("Load", "CPU Total", "Total");

                case "selectedCpuFanSensor":
                case "selectedPumpFanSensor":
                    return FindFirstSensorByType("Fan");

                case "selectedCaseFan1Sensor":
                    return FindFirstSensorByType("Fan");

                case "selectedCaseFan2Sensor":
                    return FindFirstSensorByType("Fan");

                default:
                    return null;
            }
        }
        catch (Exception ex)
        {
            ex.LogExceptionWithCaller($"Error finding fallback sensor for {sensorType}");
            return null;
        }
    }

    /// <summary>
    /// Returns the first key in the dictionary's enumeration order whose type segment matches, such
    /// as "_Fan_"; with no match, the default pair's key is null.
    /// </summary>
    private string? FindFirstSensorByType(string sensorType)
    {
        return _availableSensors.FirstOrDefault(kvp => kvp.Key.Contains($"_{sensorType}_")).Key;
    }

    private string? FindFirstSensorByHardwareType(string hardwareType)
    {
        // Compares the start of each hardware's type, such as GpuNvidia, ignoring case, and gives
        // that hardware's name.
        return computer.Hardware.FirstOrDefault(h => h.HardwareType.ToString().StartsWith(hardwareType, StringComparison.OrdinalIgnoreCase))?.Name;
    }

    /// <summary>
    /// Keywords are tried in the order given, each across the whole catalog and anywhere in the
    /// key, ignoring case: for the CPU temperature a Package sensor is preferred, then Core Max,
    /// then the first temperature sensor of any name.
    /// </summary>
    private string? FindFirstSensorByTypeAndName(string sensorType, params string[] nameKeywords)
    {
        foreach (var keyword in nameKeywords)
        {
            var match = _availableSensors.FirstOrDefault(kvp => 
                kvp.Key.Contains($"_{sensorType}_") && 
                kvp.Key.Contains(keyword, StringComparison.OrdinalIgnoreCase));
            
            if (!string.IsNullOrEmpty(match.Key))
                return match.Key;
        }

        // 如果没有找到匹配关键词的，返回第一个该类型的传感器
        return FindFirstSensorByType(sensorType);
    }

    /// <summary>
    /// Errors while closing are logged rather than thrown; the catalog and discovery flag are left
    /// as they were.
    /// </summary>
    public void Close()
    {
        try
        {
            Logger.LogInfo("Closing hardware monitoring system");
            computer.Close();
            Logger.LogInfo("Hardware monitoring system closed successfully");
        }
        catch (Exception ex)
        {
            ex.LogExceptionWithCaller("Error closing hardware monitoring system");
        }
    }

    #endregion
}
