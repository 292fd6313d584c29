/*
 * Shows a live hardware dashboard by pushing snapshots from the shared SystemInfoDataService into
 * progress bars, ring gauges and text fields. The constructor subscribes to DataUpdated, starts
 * one-second updates and draws the current snapshot at once, so the page is filled before the
 * first tick arrives. Each update is marshalled to the UI thread and passed through
 * UpdateSystemInfoDisplay, which is the only method that writes to the controls. Each temperature,
 * clock, fan and drive bar formats its own raw value. The page itself computes the RAM split
 * widths, the power and voltage text and the localized network speed text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using N90.Client.Services;
using N90.Client.Models;
using N90.Client.Modules;
using N90.Client.Views.Components;
using N90.Shared.Services;

namespace N90.Client.Views.Pages
{
    /// <summary>
    /// SystemInformationPage.xaml 的交互逻辑
    /// </summary>
    public partial class SystemInformationPage : Page
    {
        /// <summary>
        /// This instance belongs to the page only; FormatTemperature and FormatTemperatureShort
        /// read its UseFahrenheit flag after the constructor has applied the stored setting.
        /// </summary>
        private readonly TemperatureUnitService _temperatureUnitService;
        /// <summary>
        /// This is the process-wide singleton, so starting and stopping updates here affects every
        /// subscriber of the same service.
        /// </summary>
        private readonly SystemInfoDataService _systemInfoDataService;

        public SystemInformationPage()
        {
            InitializeComponent();

            // 初始化温度单位服务
            _temperatureUnitService = new TemperatureUnitService();

            // 加载并应用温度单位设置
            _temperatureUnitService.ApplyTemperatureUnitSetting();

            // 初始化系统信息数据服务
            _systemInfoDataService = SystemInfoDataService.Instance;

            // 订阅数据更新事件
            // MainWindow creates this page once and keeps it, so there is one subscriber and one
            // update timer for the app's life; the event holds the page, so the finalizer does not
            // run before then.
            _systemInfoDataService.DataUpdated += OnSystemInfoDataUpdated;

            // 开始数据更新（每秒更新一次）
            _systemInfoDataService.StartDataUpdates(1000);

            // 初始化数据显示
            var currentData = _systemInfoDataService.GetCurrentData();
            // Draws the cached snapshot synchronously, so the controls show data before the first
            // timer tick raises DataUpdated.
            UpdateSystemInfoDisplay(currentData);
        }

        /// <summary>
        /// 系统信息数据更新事件处理
        /// </summary>
        /// <param name="data">更新的系统信息数据</param>
        private void OnSystemInfoDataUpdated(SystemInfoData data)
        {
            // 在UI线程中更新显示
            Dispatcher.Invoke(() =>
            {
                // Dispatcher.Invoke blocks the service's raising thread until the UI has finished
                // drawing, so a slow redraw delays the next update.
                UpdateSystemInfoDisplay(data);
            });
        }

        /// <summary>
        /// 更新系统信息显示
        /// </summary>
        /// <param name="data">系统信息数据</param>
        private void UpdateSystemInfoDisplay(SystemInfoData data)
        {
            // Any exception thrown here ends the rest of this pass, and the controls after the
            // failing one keep the values from the previous pass.
            try
            {
                // 更新CPU相关数据
                CpuTempProgressBar.SetValue(data.CPUTemperature);
                // Only raw numbers are passed in; each DynamicProgressBar scales and formats the
                // value according to its own DataType.
                CpuClockProgressBar.SetValue(data.CPUClock);
                CpuFanProgressBar.SetValue(data.CPUFanSpeed);

                // 更新GPU相关数据
                GpuTempProgressBar.SetValue(data.GPUTemperature);
                GpuClockProgressBar.SetValue(data.GPUClock);
                GpuFanProgressBar.SetValue(data.GPUFanSpeed);

                // 更新系统相关数据
                SystemCDriveProgressBar.SetValue(data.CDriveUsage);
                SystemDDriveProgressBar.SetValue(data.DDriveUsage);
                SystemEDriveProgressBar.SetValue(data.EDriveUsage);

                // 更新使用率环形进度条
                CpuRingProgress.SetValue(Math.Min(100, Math.Max(0, data.CPUUsage)));
                // The usage values are clamped to 0–100 before they reach the rings: 104.3 becomes
                // 100 and -2 becomes 0.
                GpuRingProgress.SetValue(Math.Min(100, Math.Max(0, data.GPUUsage)));

                // 更新RAM相关数据
                RamRingProgress.SetValue(data.RAMUsage);
                // The "F2" format rounds to two decimals, so 7.456 is shown as "7.46G".
                RamAvailableValue.Text = $"{data.RAMAvailable:F2}G";
                RamUsedValue.Text = $"{data.RAMUsed:F2}G";

                // 可用/已用进度条的宽度（按固定宽度计算）
                double totalRam = data.RAMAvailable + data.RAMUsed;
                // Skipping the case of zero total avoids a division by zero; both bars then keep
                // their last widths.
                if (totalRam > 0)
                {
                    // 进度条有效渲染区域宽度：380px
                    double maxWidth = 380.0;
                    double availableRatio = data.RAMAvailable / totalRam;
                    double usedRatio = data.RAMUsed / totalRam;
                    // For example, 8 GB available and 24 GB used gives ratios of 0.25 and 0.75,
                    // which become 95px and 285px. The 1px minimum keeps a sliver visible when one
                    // side is 0.
                    RamAvailableProgressBar.Width = Math.Max(1.0, maxWidth * availableRatio);
                    RamUsedProgressBar.Width = Math.Max(1.0, maxWidth * usedRatio);
                }
                
                // 更新硬件负载数据
                CpuPackageValue.Text = $"{data.CPUPower:F1}W";
                // Power values are shown with one decimal and voltages with two, for example
                // "1.23V".
                CpuVoltageValue.Text = $"{data.CPUVoltage:F2}V";
                GpuPackageValue.Text = $"{data.GPUPower:F1}W";
                GpuVoltageValue.Text = $"{data.GPUVoltage:F2}V";
                
                // 更新网络带宽数据
                UploadSpeedValue.Text = string.Format(
                    LanguageHelper.GetString("UploadSpeedValueFormat"),
                    data.UploadSpeed);
                // The format string comes from the language resources, and the raw speed is placed
                // into it without being passed through FormatNetworkSpeed.
                DownloadSpeedValue.Text = string.Format(
                    LanguageHelper.GetString("DownloadSpeedValueFormat"),
                    data.DownloadSpeed);
            }
            catch (Exception)
            {
                // 静默处理UI更新错误
            }
        }

        /// <summary>
        /// 刷新系统信息数据
        /// </summary>
        public async void RefreshData()
        {
            // Because the method is async void, callers cannot await it, and an exception after
            // the await is raised on the UI synchronization context.
            await _systemInfoDataService.RefreshDataAsync();
        }

        /// <summary>
        /// 格式化温度值
        /// </summary>
        /// <param name="celsius">摄氏度数值</param>
        /// <returns>格式化的温度字符串</returns>
        private string FormatTemperature(float celsius)
        {
            // For example, 45.7°C becomes 114.26°F and is shown as "114°F". Truncation moves
            // toward zero, so -3.5 is shown as "-3".
            if (_temperatureUnitService.UseFahrenheit)
            {
                // 转换为华氏度：°F = °C × 9/5 + 32
                float fahrenheit = celsius * 9.0f / 5.0f + 32.0f;
                return $"{Math.Truncate(fahrenheit)}°F";
            }
            else
            {
                // 显示摄氏度，截断到整数
                return $"{Math.Truncate(celsius)}°C";
            }
        }

        /// <summary>
        /// 格式化温度值（简短版本）
        /// </summary>
        /// <param name="celsius">摄氏度数值</param>
        /// <returns>格式化的温度字符串（无单位）</returns>
        private string FormatTemperatureShort(float celsius)
        {
            // The arithmetic matches FormatTemperature, but only the degree sign is appended, so
            // the two units cannot be told apart in the text.
            if (_temperatureUnitService.UseFahrenheit)
            {
                // 转换为华氏度：°F = °C × 9/5 + 32
                float fahrenheit = celsius * 9.0f / 5.0f + 32.0f;
                return $"{Math.Truncate(fahrenheit)}°";
            }
            else
            {
                // 显示摄氏度，截断到整数
                return $"{Math.Truncate(celsius)}°";
            }
        }

        /// <summary>
        /// 温度单位改变时的处理
        /// </summary>
        private void OnTemperatureUnitChanged()
        {
            // 获取当前数据并重新显示
            var currentData = _systemInfoDataService.GetCurrentData();
            // Redraws from the cached snapshot instead of waiting for the next tick.
            UpdateSystemInfoDisplay(currentData);
        }
        
        /// <summary>
        /// 格式化网络速度值
        /// </summary>
        /// <param name="speedKBps">KB/s数值</param>
        /// <returns>格式化的网速字符串（保留一位小数，截断不四舍五入）</returns>
        private string FormatNetworkSpeed(double speedKBps)
        {
            // At 1024 KB/s and above, the value switches to MB/s: 1536 becomes "1.5 MB/s", and
            // 1023.99 stays as "1023.9 KB/s".
            if (speedKBps >= 1024)
            {
                double mbSpeed = speedKBps / 1024.0;
                // 保留一位小数，截断不四舍五入
                double truncated = Math.Truncate(mbSpeed * 10) / 10.0;
                // Truncating before applying "F1" stops the format from rounding up, so 2.99 is
                // shown as "2.9" and not "3.0".
                return $"{truncated:F1} MB/s";
            }
            else
            {
                // 保留一位小数，截断不四舍五入
                double truncated = Math.Truncate(speedKBps * 10) / 10.0;
                return $"{truncated:F1} KB/s";
            }
        }

        /// <summary>
        /// 析构时停止数据更新
        /// </summary>
        ~SystemInformationPage()
        {
            // The finalizer runs on the GC finalizer thread at an unspecified time. The
            // null-conditional operator covers a constructor that threw before the field was
            // assigned.
            _systemInfoDataService?.StopDataUpdates();
        }
    }
}
