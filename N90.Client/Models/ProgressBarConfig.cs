/*
 * Maps each progress-bar kind to a fixed config holding its range, unit suffix, decimal places,
 * colour and temperature flag, and turns a raw reading into either a bar fill or a label. The
 * static constructor fills one shared table once, and every public method reads it through
 * GetConfig, so all lookups fall back the same way. CalculateProgressPercentage clamps the reading
 * to the config range and scales it to 0–100. FormatDisplayValue can convert temperatures to
 * Fahrenheit and appends the unit. Both take the raw reading, so the bar fill never depends on the
 * Fahrenheit choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace N90.Client.Models
{
    /// <summary>
    /// 进度条配置类
    /// 用于管理不同类型数据的进度条显示配置
    /// </summary>
    public class ProgressBarConfig
    {
        /// <summary>
        /// 数据类型
        /// </summary>
        public ProgressBarDataType DataType { get; set; }

        /// <summary>
        /// 最大值（用于进度计算）
        /// </summary>
        public double MaxValue { get; set; }

        /// <summary>
        /// 最小值（用于进度计算）
        /// </summary>
        public double MinValue { get; set; } = 0;

        /// <summary>
        /// 单位（显示用）
        /// </summary>
        public string Unit { get; set; } = "";

        /// <summary>
        /// 是否为温度数据（需要自动转换单位）
        /// </summary>
        public bool IsTemperature { get; set; }

        /// <summary>
        /// 小数位数（显示用）
        /// </summary>
        public int DecimalPlaces { get; set; } = 0;

        /// <summary>
        /// 进度条颜色
        /// </summary>
        public string ProgressColor { get; set; } = "#B8B8B8";
    }

    /// <summary>
    /// Every member has an entry in the table below; a member added without an entry falls through
    /// to the fallback config in GetConfig.
    /// </summary>
    public enum ProgressBarDataType
    {
        CPUTemperature,
        CPUClock,
        CPUFan,
        GPUTemperature,
        GPUClock,
        GPUFan,
        RAMUsage,
        CDriveUsage,
        DDriveUsage,
        EDriveUsage
    }

    public static class ProgressBarConfigManager
    {
        /// <summary>
        /// Written only by the static constructor, and each entry's DataType matches its key.
        /// </summary>
        private static readonly Dictionary<ProgressBarDataType, ProgressBarConfig> _configs;

        static ProgressBarConfigManager()
        {
            // All ranges start at 0; temperatures, RAM and drives run to 100, while clocks and
            // fans have their own maxima, for example 5000 for CPUClock and 4000 for GPUFan.
            _configs = new Dictionary<ProgressBarDataType, ProgressBarConfig>
            {
                [ProgressBarDataType.CPUTemperature] = new ProgressBarConfig
                {
                    DataType = ProgressBarDataType.CPUTemperature,
                    MaxValue = 100,
                    MinValue = 0,
                    Unit = "°",
                    IsTemperature = true,
                    DecimalPlaces = 0,
                    ProgressColor = "#FF6B6B"
                },
                [ProgressBarDataType.CPUClock] = new ProgressBarConfig
                {
                    DataType = ProgressBarDataType.CPUClock,
                    MaxValue = 5000,
                    MinValue = 0,
                    Unit = "M",
                    IsTemperature = false,
                    DecimalPlaces = 0,
                    ProgressColor = "#4ECDC4"
                },
                [ProgressBarDataType.CPUFan] = new ProgressBarConfig
                {
                    DataType = ProgressBarDataType.CPUFan,
                    MaxValue = 3000,
                    MinValue = 0,
                    Unit = "R",
                    IsTemperature = false,
                    DecimalPlaces = 0,
                    ProgressColor = "#45B7D1"
                },
                [ProgressBarDataType.GPUTemperature] = new ProgressBarConfig
                {
                    DataType = ProgressBarDataType.GPUTemperature,
                    MaxValue = 100,
                    MinValue = 0,
                    Unit = "°",
                    IsTemperature = true,
                    DecimalPlaces = 0,
                    ProgressColor = "#FF6B6B"
                },
                [ProgressBarDataType.GPUClock] = new ProgressBarConfig
                {
                    DataType = ProgressBarDataType.GPUClock,
                    MaxValue = 3000,
                    MinValue = 0,
                    Unit = "M",
                    IsTemperature = false,
                    DecimalPlaces = 0,
                    ProgressColor = "#4ECDC4"
                },
                [ProgressBarDataType.GPUFan] = new ProgressBarConfig
                {
                    DataType = ProgressBarDataType.GPUFan,
                    MaxValue = 4000,
                    MinValue = 0,
                    Unit = "R",
                    IsTemperature = false,
                    DecimalPlaces = 0,
                    ProgressColor = "#45B7D1"
                },
                [ProgressBarDataType.RAMUsage] = new ProgressBarConfig
                {
                    DataType = ProgressBarDataType.RAMUsage,
                    MaxValue = 100,
                    MinValue = 0,
                    Unit = "%",
                    IsTemperature = false,
                    DecimalPlaces = 0,
                    ProgressColor = "#96CEB4"
                },
                [ProgressBarDataType.CDriveUsage] = new ProgressBarConfig
                {
                    DataType = ProgressBarDataType.CDriveUsage,
                    MaxValue = 100,
                    MinValue = 0,
                    Unit = "%",
                    IsTemperature = false,
                    DecimalPlaces = 0,
                    ProgressColor = "#FECA57"
                },
                [ProgressBarDataType.DDriveUsage] = new ProgressBarConfig
                {
                    DataType = ProgressBarDataType.DDriveUsage,
                    MaxValue = 100,
                    MinValue = 0,
                    Unit = "%",
                    IsTemperature = false,
                    DecimalPlaces = 0,
                    ProgressColor = "#FECA57"
                },
                [ProgressBarDataType.EDriveUsage] = new ProgressBarConfig
                {
                    DataType = ProgressBarDataType.EDriveUsage,
                    MaxValue = 100,
                    MinValue = 0,
                    Unit = "%",
                    IsTemperature = false,
                    DecimalPlaces = 0,
                    ProgressColor = "#FECA57"
                }
            };
        }

        /// <summary>
        /// A value with no entry, such as an integer cast to the enum, gets a new config with that
        /// type's own defaults, never null.
        /// </summary>
        public static ProgressBarConfig GetConfig(ProgressBarDataType dataType)
        {
            return _configs.TryGetValue(dataType, out var config) ? config : new ProgressBarConfig();
        }

        public static double CalculateProgressPercentage(ProgressBarDataType dataType, double currentValue)
        {
            var config = GetConfig(dataType);
            var range = config.MaxValue - config.MinValue;
            
            // No table entry has a zero or negative range, so this guard only matters for a
            // fallback config; it returns 0 instead of dividing by zero.
            if (range <= 0)
                return 0;

            // Out-of-range readings pin the bar to an end: a CPUClock of 6000 clamps to 5000 and
            // gives 100, while 2500 gives 2500 / 5000 × 100 = 50. A NaN reading passes through
            // Math.Min and Math.Max and yields NaN.
            var clampedValue = Math.Max(config.MinValue, Math.Min(config.MaxValue, currentValue));
            var percentage = ((clampedValue - config.MinValue) / range) * 100;
            
            return percentage;
        }

        public static string FormatDisplayValue(ProgressBarDataType dataType, double currentValue, bool useFahrenheit = false)
        {
            var config = GetConfig(dataType);
            
            // Clock and fan readings stay as they are even when useFahrenheit is true; a
            // temperature of 50 becomes 50 × 9 / 5 + 32 = 122 and shows as "122°".
            if (config.IsTemperature && useFahrenheit)
            {
                currentValue = (currentValue * 9.0 / 5.0) + 32.0;
            }
            
            // Zero or negative DecimalPlaces both give F0, and every entry uses 0, so a reading of
            // 3499.6 shows as "3500M". ToString without a provider formats with the current
            // culture.
            var format = config.DecimalPlaces > 0 ? $"F{config.DecimalPlaces}" : "F0";
            return currentValue.ToString(format) + config.Unit;
        }

        public static Dictionary<ProgressBarDataType, ProgressBarConfig> GetAllConfigs()
        {
            // Adding or removing entries in the returned dictionary leaves the shared table
            // unchanged; the config values are not rebuilt here.
            return new Dictionary<ProgressBarDataType, ProgressBarConfig>(_configs);
        }
    }
}
